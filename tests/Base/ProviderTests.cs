using System;
using System.Collections.Generic;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class ProviderTests
    {
        sealed class Provider : VideoSourceProviderBase
        {
            public ProviderAvailability Availability;
            public Exception NextFailure;
            public bool NeedsWebCam;
            public int Created;
            public override string Name => "test";
            public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices => new VideoDeviceModelInfo[0];
            public override bool RequiresWebCamEnumerator => NeedsWebCam;

            protected override ProviderAvailability CheckAvailabilityImpl(out string message)
            {
                message = string.Empty;
                return Availability;
            }

            protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
            {
                Created++;
                var failure = NextFailure;
                NextFailure = null;
                if (failure != null)
                    throw failure;
                return new Enumerator();
            }
        }

        sealed class Enumerator : IVideoSourceEnumerator
        {
            public bool IsDisposed { get; private set; }
            public void Dispose() => IsDisposed = true;
            public IEnumerable<IVideoSource> Enumerate() => new IVideoSource[0];
        }

        [Fact]
        public void ProviderCachesTheEnumeratorAndRemembersACreationFailure()
        {
            var provider = new Provider { Availability = ProviderAvailability.NotInstalled };
            Assert.Null(provider.TryGetEnumerator());
            Assert.Equal(0, provider.Created);

            provider.Availability = ProviderAvailability.NoInstallationRequired;
            provider.NextFailure = new InvalidOperationException("no device");
            Assert.Null(provider.TryGetEnumerator());
            Assert.Equal(ProviderAvailability.Error, provider.CheckAvailability(out var message));
            Assert.Equal("no device", message);

            var enumerator = provider.TryGetEnumerator();
            Assert.NotNull(enumerator);
            Assert.Equal(ProviderAvailability.NoInstallationRequired, provider.CheckAvailability(out _));
            Assert.Same(enumerator, provider.TryGetEnumerator());
            enumerator.Dispose();
            Assert.NotSame(enumerator, provider.TryGetEnumerator());
            Assert.Equal(3, provider.Created);

            provider.NeedsWebCam = true;
            Assert.Throws<ArgumentNullException>(() => provider.TryGetEnumerator());
        }

        [Fact]
        public void StatusPairShowsWarningsOnlyOutsideTheErrorStatus()
        {
            var owner = new object();
            var pair = new StatusAndErrorMessagePair<VideoSourceStatus>(owner, VideoSourceStatus.Error);
            var raised = 0;
            pair.Changed += (sender, e) => { Assert.Same(owner, sender); raised++; };

            pair.SetNonErrorStatus(VideoSourceStatus.Streaming);
            pair.SetWarning("slow");
            Assert.Equal("slow", pair.ErrorMessage);
            pair.SetError("unplugged");
            pair.SetWarning("slower");
            Assert.Equal(VideoSourceStatus.Error, pair.Status);
            Assert.Equal("unplugged", pair.ErrorMessage);
            pair.SetNonErrorStatus(VideoSourceStatus.Ready);
            Assert.Equal("slower", pair.ErrorMessage);
            pair.ClearWarning();
            Assert.Null(pair.ErrorMessage);
            Assert.Equal(5, raised);
        }
    }
}
