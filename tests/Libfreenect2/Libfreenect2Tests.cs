using cymeRo.Base.VideoSource;
using cymeRo.Libfreenect2;
using Xunit;

namespace cymeRo.Tests.Libfreenect2
{
    /// <summary>
    /// Bundle slot 9: libfreenect2's native calls are gone, so its provider reports it unavailable.
    /// </summary>
    public class Libfreenect2Tests
    {
        [Fact]
        public void ProviderReportsLibfreenect2NotAvailableAndGivesNoEnumerator()
        {
            IVideoSourceProvider provider = Libfreenect2VideoSourceProvider.Instance;

            Assert.Equal(ProviderAvailability.NotInstalled, provider.CheckAvailability(out string message));
            Assert.Equal("libfreenect2 not available", message);
            Assert.Null(provider.TryGetEnumerator());
        }
    }
}
