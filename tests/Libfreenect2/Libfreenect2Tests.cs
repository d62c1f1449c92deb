using System;
using System.Linq;
using cymeRo.Base.VideoSource;
using cymeRo.Libfreenect2;
using cymeRo.Recorder;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.Libfreenect2
{
    /// <summary>
    /// Bundle slot 9: libfreenect2's native calls are gone, so its provider reports it unavailable;
    /// and the bundle's (KinectSdkLegacy, Libfreenect2) suppression pair. Alone: a bundle enumerates
    /// and disposes the enumerators the providers share with the other parts' tests.
    /// </summary>
    [Collection(nameof(Libfreenect2Tests))]
    [CollectionDefinition(nameof(Libfreenect2Tests), DisableParallelization = true)]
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

        [Fact]
        public void BundleKeepsTheLegacyKinectSlotAndReleasesLibfreenect2WhenBothAreSwitchedOn()
        {
            // Both switched on, as stored per user under each provider's assembly file name.
            RegistryHelper.StoreValueForCurrentUser("cymeRo.KinectSdkLegacy", true);
            RegistryHelper.StoreValueForCurrentUser("cymeRo.Libfreenect2", true);

            var bundle = (VideoSourceProviderBundle)Activator.CreateInstance(typeof(VideoSourceProviderBundle), true);
            VideoSourceHandle[] handles = bundle.GetProviders().ToArray();
            try
            {
                Assert.Equal("cymeRo.KinectSdkLegacy.KinectSdkLegacyProvider", handles[2].GetSourceType().FullName);
                Assert.Equal(typeof(Libfreenect2VideoSourceProvider), handles[9].GetSourceType());
                Assert.True(handles[2].IsActive && handles[9].IsActive);
                Assert.Equal(ProviderAvailability.NotInstalled, handles[9].GetAvailability());

                bundle.GetActiveSources();

                Assert.True(handles[2].IsActive);
                Assert.False(handles[9].IsActive);
                Assert.Null(handles[9].GetAvailability());
                Assert.False(RegistryHelper.RestoreBooleanValue("cymeRo.Libfreenect2", true));
            }
            finally
            {
                bundle.DisposeAll();
            }
        }
    }
}
