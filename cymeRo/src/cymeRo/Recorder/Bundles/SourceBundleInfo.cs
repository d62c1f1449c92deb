/*
 * Wraps one video bundle, one gyro manager and one sound switcher behind a single object and
 * passes each call on to one of them. Only the rendering-rate step touches two of them: it derives
 * one frame rate from the selected video mode and applies it to both video and gyro. Starting and
 * source changes on the video bundle run on the thread pool through returned tasks.
 */
using cytaRia;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;
using cymeRo.Recorder.Rendering;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zalleLixDepthSensorCalibration;
using zensaNix.VideoPanel;

namespace cymeRo.Recorder.Bundles {
	internal sealed class SourceBundleInfo {
		private static readonly TraceWriter trc = new TraceWriter(typeof(SourceBundleInfo));

		private readonly VideoSourceBundle videoBundle;
		private readonly GyroSourceManager gyroBundle;
		private readonly SoundSourceSwitcher soundBundle;


		public SourceBundleInfo(VideoSourceBundle vb, GyroSourceManager gb, SoundSourceSwitcher sb) {
			this.videoBundle = vb;
			this.gyroBundle = gb;
			this.soundBundle = sb;
		}
		/// <summary>
		/// Adds up the pixel counts of every mode in the selected compound mode, including
		/// secondary channels, to size the streaming load. For example, two 640x480 primary
		/// channels give 614400 pixels, which is not above 1000000, so Best yields 30 FPS.
		/// </summary>
		public void ApplyRenderingRate(RenderingRate rate) {
			var dataLoadLevel = VideoMode.Sum(m => {
				var res = m.PrimaryChannelDescriptor.Resolution.TotalPixels;
				if (m.HasSecondaryChannel)
					res += m.SecondaryChannelDescriptor.Resolution.TotalPixels;
				return res;
			});
			// Any rate other than Best or Good gives 0, and that 0 is passed to both the video
			// bundle and the gyro sample rate.
			int targetStreamingFPS =
				rate == RenderingRate.Best ? (dataLoadLevel > 1000000 ? 20 : 30) :
				rate == RenderingRate.Good ? (dataLoadLevel > 1000000 ? 10 : 15) :
				0;
			videoBundle.SetFrameRate(targetStreamingFPS);
			gyroBundle.SetSampleRate(targetStreamingFPS);

			trc.Information("Consumer FPS: {0}", targetStreamingFPS);
		}

		public IEnumerable<IVideoSource> GetVideoSources() {
			return videoBundle.GetSources();
		}
		public IEnumerable<VideoRotation> GetVideoRotations() {
			return videoBundle.GetOrientations();
		}

		public CompoundVideoMode VideoMode {
			get { return videoBundle.GetSelectedMode(); }
		}
		public VideoRotation VideoOrientation {
			get { return videoBundle.VideoOrientation; }
		}

		public IEnumerable<VideoPanelScreen> GetVideoPanelScreens() {
			return videoBundle.GetScreens();
		}
		public IVideoSource GetVideoSource(VideoPanelScreen screen) {
			return videoBundle.FindSourceByScreen(screen);
		}
		public IEnumerable<IVideoSourceStatistics> GetVideoSourceStatistics() {
			// The Select is lazy, so each enumeration reads the current Statistics of the bundle's
			// items.
			return videoBundle.Items.Select(i => i.Statistics);
		}

		/// <summary>
		/// Only video statistics are reset here; the gyro and sound members are left as they are.
		/// </summary>
		public void Dispose() {
			videoBundle.ResetStatistics();
		}
		public void SetSources(IEnumerable<TrackingState> allAvailableSources) {
			// A null list clears the backgrounds instead of passing an empty set to
			// SetBackgrounds.
			if (allAvailableSources == null) {
				videoBundle.ClearBackgrounds();
				return;
			}

			videoBundle.SetBackgrounds(allAvailableSources);
		}
		public Task StartAsync(IEnumerable<IVideoSource> activeSources) {
			// The call runs on a thread pool thread; if ApplyActiveSources throws, the returned
			// task faults instead of the caller.
			return Task.Run(() => videoBundle.ApplyActiveSources(activeSources));
		}
		public Task StartCapture() {
			return Task.Run(() => {
				videoBundle.StopAll();
			});
		}

		public IEnumerable<IGyroSource> GetGyroSources() {
			return gyroBundle.GetSources();
		}

		public ISoundSource GetSoundSource() {
			return soundBundle.GetStreamingSource();
		}

		public SoundMode GetSoundMode() {
			return soundBundle.GetMode();
		}
	}
}
