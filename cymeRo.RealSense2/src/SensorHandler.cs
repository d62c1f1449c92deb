/*
 * Wraps one RealSense device: at construction it finds the depth and color sensors, reads their
 * options and keeps a filtered list of stream profiles for each. EnumerateVideoModes and
 * GetDefaultVideoMode turn those profiles into VideoMode values by pairing each depth profile with
 * a color profile of the same frame rate. The call order is Open(videoMode), then
 * Start(callbacks), then Stop and Close. Open builds a pipeline Config and a CoordinateMapper.
 * Start launches the pipeline and a background thread that passes frames to the callbacks until
 * Stop clears isRunning. Fields shared with that thread are guarded by sync.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Intel.RealSense;
using Format = Intel.RealSense.Format;

using zalleLixMath;
using cymeRo.Base.VideoSource;
using cytaRia;

namespace cymeRo.RealSense2
{
	/// <summary>
	/// Owns the Pipeline it creates and disposes it in Dispose.
	/// </summary>
	internal class SensorHandler : IDisposable
	{
		public const Format DEPTH_FORMAT = Format.Z16;
		public const Format COLOR_FORMAT = Format.Yuyv;

		/// <summary>
		/// Stays the shared empty dictionary when the device has no depth sensor or the constructor
		/// fails before reaching it.
		/// </summary>
		public IReadOnlyDictionary<Option, RSOption> DepthOptions { get; } = emptyOptions;
		public IReadOnlyDictionary<Option, RSOption> ColorOptions { get; } = emptyOptions;
		private static readonly IReadOnlyDictionary<Option, RSOption> emptyOptions =
			new System.Collections.ObjectModel.ReadOnlyDictionary<Option, RSOption>(new Dictionary<Option, RSOption>(0));

		private readonly TraceWriter trace;
		private readonly KnownDeviceModel model;
		private readonly Pipeline pipeline;
		/// <summary>
		/// Guards config, coordMapper, pipelineProfile and thread, which Open, Close, Start, Stop
		/// and GetCoordinateMapper touch from different threads.
		/// </summary>
		private readonly object sync = new object();
		private readonly string serialNumber;

		private readonly Sensor depthSensor = null;
		private readonly Sensor colorSensor = null;

		private readonly VideoStreamProfile[] depthStreamProfiles;
		private readonly VideoStreamProfile[] colorStreamProfiles;

		private Config config;
		private PipelineProfile pipelineProfile;
		private Thread thread;
		/// <summary>
		/// Volatile because WorkingLoop reads it on its own thread, and Stop clears it to end that
		/// loop.
		/// </summary>
		private volatile bool isRunning = false;

		private CoordinateMapper coordMapper;



		public SensorHandler(Context context, Device device, TraceWriter trace)
		{
			this.trace = trace;
			Trace.WriteLine("Device info");
			device.Info.WriteAllToTrace();

			// Created outside the try so Dispose can always dispose it, even when reading sensor
			// info fails.
			pipeline = new Pipeline(context);

			try
			{
				serialNumber = device.Info[CameraInfo.SerialNumber];
				model = device.GetKnownDeviceModel();

				// DEPTH 
				depthSensor = device.Sensors.FirstOrDefault(s => s.Is(Extension.DepthSensor));
				if (depthSensor != null)
				{
					DepthOptions = CreateOptionsForSensor(depthSensor);

					depthStreamProfiles = GetSuitableVideoStreamProfiles(depthSensor, Intel.RealSense.Stream.Depth, DEPTH_FORMAT, model);
					trace.Information($"Found {depthStreamProfiles.Length} suitable depth stream profiles");
				}

				// COLOR 
				colorSensor = device.Sensors.FirstOrDefault(s => s.Is(Extension.ColorSensor));
				if (colorSensor != null)
				{
					ColorOptions = CreateOptionsForSensor(colorSensor);

					colorStreamProfiles = GetSuitableVideoStreamProfiles(colorSensor, Intel.RealSense.Stream.Color, COLOR_FORMAT, model);
					trace.Information($"Found {colorStreamProfiles.Length} suitable color stream profiles");
				}
			}
			catch (Exception e)
			{
				trace.Warning(e, "Error obtaining info about sensors");
			}
		}

		public void Dispose()
		{
			Stop();
			Close();
			// Stop and Close run first so the working thread ends and the pipeline profile is
			// released before the pipeline itself is disposed.
			pipeline.Dispose();
		}

		public bool HasDepth => depthSensor != null;
		public bool HasColor => colorSensor != null;

		/// <summary>Returns all available video modes.</summary>
		/// <remarks>For each depth mode a mode with color is presented first when a matching color mode exists,
		/// followed by the depth-only mode.
		/// </remarks>
		public IEnumerable<VideoMode> EnumerateVideoModes()
		{
			// With no depth profiles this yields nothing, because every mode is built from a depth
			// profile.
			foreach (VideoStreamProfile depthProfile in depthStreamProfiles ?? Enumerable.Empty<VideoStreamProfile>())
			{
				// Each depth profile yields one or two modes: the one with color only when a color
				// profile matches the frame rate.
				VideoMode m = GetVideoModeFromDepthProfile(depthProfile, withColorIfPossible: true);
				if (m != null)
				{
					yield return m;
				}
				yield return GetVideoModeFromDepthProfile(depthProfile, withColorIfPossible: false);
			}
		}

		/// <summary>Returns default video mode: the default depth profile (or the first one) with color if possible,
		/// otherwise the same depth profile without color.</summary>
		public VideoMode GetDefaultVideoMode()
		{
			// Null means the device offers no usable depth mode.
			if (depthStreamProfiles == null || depthStreamProfiles.Length == 0)
			{
				return null;
			}

			// Try to find default depth profile
			VideoStreamProfile vgaDepthProfile = depthStreamProfiles.FirstOrDefault(dsp => dsp.IsDefault);
			if (vgaDepthProfile == null)
			{
				// When there is not default use the first one.
				vgaDepthProfile = depthStreamProfiles.First();
			}

			// Try video mode with color
			return GetVideoModeFromDepthProfile(vgaDepthProfile, withColorIfPossible: true) ??
				GetVideoModeFromDepthProfile(vgaDepthProfile, withColorIfPossible: false);
		}

		/// <param name="withColorIfPossible">false = return video mode only with depth image;
		/// true = try to create video mode with depth and color image</param>
		private VideoMode GetVideoModeFromDepthProfile(VideoStreamProfile depthProfile, bool withColorIfPossible)
		{
			// The frame rate of the mode is always taken from the depth profile; the color profile
			// was chosen to have the same rate.
			var depthDesc = new ChannelDescriptor(Utils.ToVideoFormat(DEPTH_FORMAT), new VideoResolution(depthProfile.Width, depthProfile.Height));
			if (!withColorIfPossible)
			{
				return new VideoMode(depthProfile.Framerate, depthDesc, null, null);
			}

			VideoStreamProfile colorProfile = GetColorStreamProfileForDepth(depthProfile);
			if (colorProfile != null)
			{
				var colorDesc = new ChannelDescriptor(Utils.ToVideoFormat(COLOR_FORMAT), new VideoResolution(colorProfile.Width, colorProfile.Height));
				return new VideoMode(depthProfile.Framerate, depthDesc, colorDesc, null);
			}
			else
			{
				// Null tells callers that no color profile pairs with this depth profile, so they
				// can fall back to depth only.
				return null;
			}
		}

		private VideoStreamProfile GetColorStreamProfileForDepth(VideoStreamProfile depthProfile)
		{
			if (colorStreamProfiles == null)
			{
				return null;
			}

			// Get with same fps and same resolution
			List<VideoStreamProfile> suitableProfiles = colorStreamProfiles.Where(p => p.Framerate == depthProfile.Framerate).ToList();
			if (suitableProfiles.Count == 0)
			{
				return null;
			}

			VideoStreamProfile vgaColorProfile = suitableProfiles.Find(p => p.Width == depthProfile.Width && p.Height == depthProfile.Height);
			if (vgaColorProfile == null)
			{
				// Try to find similar resolution
				VideoResolution depthResolution = new VideoResolution(depthProfile.Width, depthProfile.Height);
				List<VideoResolution> colorResolutions = suitableProfiles.Select(p => new VideoResolution(p.Width, p.Height)).ToList();
				// Example: depth 640x480 (307200 pixels) with color 1280x720 and 640x360 at the
				// same rate has no 4:3 candidate, so the search over all picks 640x360, whose
				// difference is 76800 against 614400.
				VideoResolution closestResolution =
					colorResolutions.Where(cr => VideoResolution.HaveSameAspectRatio(depthResolution, cr)).
						OrderBy(cr => Math.Abs(cr.TotalPixels - depthResolution.TotalPixels)).FirstOrDefault();
				// A Zero result is treated as finding no candidate with the same aspect ratio.
				if (closestResolution == VideoResolution.Zero)
				{
					// Try all
					closestResolution =
						colorResolutions.OrderBy(cr => Math.Abs(cr.TotalPixels - depthResolution.TotalPixels)).FirstOrDefault();
				}

				if (closestResolution != VideoResolution.Zero)
				{
					// Cannot fail, because closestResolution was taken from the sizes of
					// suitableProfiles.
					vgaColorProfile = suitableProfiles.First(p => p.Width == closestResolution.Width && p.Height == closestResolution.Height);
				}
			}

			return vgaColorProfile;
		}

		private static VideoStreamProfile[] GetSuitableVideoStreamProfiles(Sensor sensor, Intel.RealSense.Stream streamType, Format format, KnownDeviceModel deviceModel)
		{
			const int suitableFPS = 30;
			int idealMaxResolution = VideoResolution.VGA.TotalPixels / 2;
			int suitableMaxResolution = VideoResolution.HD1080.TotalPixels / 4;

			if (deviceModel == KnownDeviceModel.L515)
			{
				// Raises the cap for L515 to half of the HD1080 pixel count instead of a quarter.
				suitableMaxResolution *= 2;
			}

			// Three passes at 30 fps, each looser than the last: first with the suitable pixel
			// cap, then with no cap, then also with the ideal value at 0. The first non-empty
			// result is kept.
			VideoStreamProfile[] profiles =
				Utils.FilterVideoStreamProfiles(sensor, streamType, format, suitableFPS, idealMaxResolution, suitableMaxResolution);
			if (profiles.Length == 0)
			{
				profiles = Utils.FilterVideoStreamProfiles(sensor, streamType, format, suitableFPS, idealMaxResolution, int.MaxValue);
				if (profiles.Length == 0)
				{
					profiles = Utils.FilterVideoStreamProfiles(sensor, streamType, format, suitableFPS, 0, int.MaxValue);
				}
			}

			if (deviceModel == KnownDeviceModel.L515)
			{
				// Remove mode 1024x480 cause there is no case for it
				profiles = profiles.Where(p => !(p.Width == 1024 && p.Height == 480)).ToArray();

				// COLOR sensor profiles filtering for L515 (skip 640 width modes when others exist)
				if (streamType == Intel.RealSense.Stream.Color)
				{
					// Width 640 is removed only if another width is left. For example, 640x480 and
					// 1280x720 leave only 1280x720, while only 640-wide profiles are all kept.
					if (profiles.Any(p => p.Width != 640))
					{
						profiles = profiles.Where(p => p.Width != 640).ToArray();
					}
				}
			}

			return profiles;
		}

		public Vector2d? GetFovInDegrees(ChannelDescriptor channelDesc)
		{
			VideoStreamProfile[] profiles = channelDesc.IsDepth ? depthStreamProfiles : colorStreamProfiles;
			// Matches on resolution only, so the first profile of that size is used whatever its
			// frame rate. The result is null when the profile array is null or no size matches.
			VideoStreamProfile profile = profiles?.FirstOrDefault(p => p.Width == channelDesc.Resolution.Width && p.Height == channelDesc.Resolution.Height);
			return profile?.GetIntrinsics().GetFovInDegrees();
		}

		private static IReadOnlyDictionary<Option, RSOption> CreateOptionsForSensor(Sensor sensor)
		{
			IOptionsContainer options = sensor.Options;
			// Builds an entry for every Option value the sensor supports, except AmbientLight and
			// SensorMode.
			return Enum.GetValues(typeof(Option)).Cast<Option>().
				Where(opt => opt != Option.AmbientLight && opt != Option.SensorMode && options.Supports(opt)).
				ToDictionary(opt => opt, opt => RSOption.CreateForSensor(sensor, opt));
		}

		/// <remarks>Thread-safe.</remarks>
		public CoordinateMapper GetCoordinateMapper()
		{
			lock (sync)
			{
				// Null before a successful Open and after Close.
				return coordMapper;
			}
		}

		/// <summary>Opens sensors suitable for the passed video mode.
		/// When there is a problem it just returns false.</summary>
		/// <remarks>Call it after all options are set.</remarks>
		/// <exception cref="System.ArgumentOutOfRangeException">Pass video mode without corresponding sensor pipeline.</exception>
		public bool Open(VideoMode videoMode)
		{
			// Both profiles must match the requested frame rate and resolution exactly. A color
			// channel in the mode that has no matching profile causes the throw below, not a false
			// return.
			VideoStreamProfile depthProfile = depthStreamProfiles?.FirstOrDefault(
				p => p.Framerate == videoMode.FramesPerSecond && p.Width == videoMode.PrimaryChannelDescriptor.Resolution.Width &&
					p.Height == videoMode.PrimaryChannelDescriptor.Resolution.Height);
			VideoStreamProfile colorProfile = videoMode.HasSecondaryChannel ? 
				colorStreamProfiles?.FirstOrDefault(p => p.Framerate == videoMode.FramesPerSecond && p.Width == videoMode.SecondaryChannelDescriptor.Resolution.Width && 
					p.Height == videoMode.SecondaryChannelDescriptor.Resolution.Height) : null;
			if (depthProfile == null || (videoMode.HasSecondaryChannel && colorProfile == null))
			{
				throw new ArgumentOutOfRangeException(nameof(videoMode), "There is no corresponding stream profile");
			}

			try
			{
				// Only the configuration is prepared here; streaming begins in Start, which uses
				// the stored config.
				var cfg = new Config();
				cfg.EnableDevice(serialNumber);
				cfg.DisableAllStreams();

				if (colorProfile != null) // we should open color stream before depth stream
				{
					cfg.EnableStream(Intel.RealSense.Stream.Color, colorProfile.Width, colorProfile.Height, colorProfile.Format, colorProfile.Framerate);
				}
				cfg.EnableStream(Intel.RealSense.Stream.Depth, depthProfile.Width, depthProfile.Height, depthProfile.Format, depthProfile.Framerate);

				lock (sync)
				{
					config = cfg;
					// The mapper is created from the chosen profiles, so it matches the open
					// streams until Close clears it.
					coordMapper = new CoordinateMapper(depthProfile, colorProfile);
				}

				return true;
			}
			catch (Exception e)
			{
				trace.Warning(e, "Error opening sensors");
				return false;
			}
		}

		public void Close()
		{
			try
			{
				lock (sync)
				{
					coordMapper = null;
					pipelineProfile?.Dispose();
					pipelineProfile = null;
					// Clearing config means Start fails until Open is called again.
					config = null;
				}
			}
			catch (Exception e)
			{
				trace.Warning(e, "Error closing sensors");
			}
		}

		/// <param name="preset">preset of camera
		///		0 - Custom
		///		1 - Default
		///		2 - Hand
		///		3 - High Accuracy
		///		4 - High Density
		///		5 - Medium Density
		///</param>
		public bool Start(Action<DepthFrame> depthCallback, Action<VideoFrame> colorCallback, int preset = -1)
		{
			try
			{
				Config cfg;
				lock (sync)
				{
					// Read under the lock but used outside it.
					cfg = config; // There is not a case when it is replaced on opened and working pipeline
				}
				if (cfg == null)
				{
					// Caught by the catch below, so the caller gets false and a logged warning
					// rather than an exception.
					throw new InvalidOperationException("Before starting sensors should be open with Open method.");
				}

				PipelineProfile profile = pipeline.Start(cfg);

				// Set preset to depth sensor
				if(model != KnownDeviceModel.L515)
				{
					try
					{
						Sensor depthSensor = profile.Device.Sensors.FirstOrDefault(s => s.Is(Extension.DepthSensor));
						if (depthSensor != null && preset >= 0)
						{
							IOption presetOption = depthSensor.Options[Option.VisualPreset];
							if (!presetOption.ReadOnly)
							{
								presetOption.Value = preset;
							}
						}
					}
					catch (Exception e2)
					{
						trace.Warning(e2, "Cannot set preset on sensor start");
					}
				}


				// With a single stream there are no color frames to deliver
				if (profile.Streams.Count == 1)
				{
					// The loop uses a null color callback as the signal to skip color frames.
					colorCallback = null;
				}

				lock (sync)
				{
					pipelineProfile = profile;
					thread = new Thread(WorkingLoop) { IsBackground = true };
				}

				// Set before the thread starts, so the loop's first check of isRunning does not
				// end it at once.
				isRunning = true;
				thread.Start(new WorkingLoopParameters(pipeline, depthCallback, colorCallback));

				return true;
			}
			catch (Exception e)
			{
				trace.Warning(e, "Error starting sensors");
				return false;
			}
		}

		/// <summary>Stops sensors. Safety: could be called several times.</summary>
		public void Stop()
		{
			try
			{
				// Cleared first so the loop exits within about one 100 ms wait, before the join
				// below.
				isRunning = false;

				PipelineProfile profile;
				Thread working;
				lock (sync)
				{
					// Fields are swapped out under the lock, so a second call finds nulls and only
					// stops the pipeline again.
					profile = pipelineProfile;
					pipelineProfile = null;
					working = thread;
					thread = null;
				}
				if (working != null) // can be that sensor was closed before we stop it
				{
					// Waits up to 500 ms for the loop before the pipeline is stopped under it.
					ThreadHelper.JoinOrAbort(working, 500);
				}

				pipeline?.Stop();
				// Disposed after pipeline.Stop, so the profile outlives the stream that uses it.
				profile?.SafeDispose();
			}
			catch (Exception e)
			{
				trace.Warning(e, "Error stopping sensors");
			}
		}

		private static void OnDepthFrameArrived(DepthFrame frame, Action<DepthFrame> depthCallback)
		{
			if (frame == null)
			{
				return;
			}

			using (var f = frame.As<DepthFrame>())
			{
				if (depthCallback == null) { return; }
				depthCallback.Invoke(f);
			}
		}

		private static void OnColorFrameArrived(Frame frame, Action<VideoFrame> colorCallback)
		{
			if (frame == null)
			{
				return;
			}

			using (frame)
			using (var f = frame.As<VideoFrame>())
			{
				if (colorCallback == null) { return; }
				colorCallback.Invoke(f);
			}
		}

		/// <summary>
		/// Carries the pipeline and callbacks into WorkingLoop through the single object argument
		/// of Thread.Start.
		/// </summary>
		private sealed class WorkingLoopParameters
		{
			public WorkingLoopParameters(Pipeline pipeline, Action<DepthFrame> depthCallback, Action<VideoFrame> colorCallback)
			{
				Pipeline = pipeline;
				DepthCallback = depthCallback;
				ColorCallback = colorCallback;
			}

			public Pipeline Pipeline { get; }
			public Action<DepthFrame> DepthCallback { get; }
			public Action<VideoFrame> ColorCallback { get; }
		}

		private void WorkingLoop(object state)
		{
			WorkingLoopParameters wlp = (WorkingLoopParameters)state;
			// Fixed for the life of the thread; color frames are read only when a color callback
			// was given.
			bool bitsToRead = wlp.ColorCallback != null;
			bool reportedError = false;
			// MaxValue works as "nothing seen yet", so the first frame of each kind is passed on.
			ulong lastDepthFrameNumber = ulong.MaxValue;
			ulong lastColorFrameNumber = ulong.MaxValue;
			while (isRunning)
			{
				try
				{
					// The 100 ms timeout lets the loop check isRunning regularly even when no
					// frames arrive.
					if (wlp.Pipeline.TryWaitForFrames(out FrameSet frames, 100))
					{
						using (frames)
						{
							if (bitsToRead)
							{
								using (VideoFrame cf = frames.ColorFrame)
								{
									// Skips a frame whose number equals the last one delivered, so
									// each frame reaches the callback once.
									if (cf != null && lastColorFrameNumber != cf.Number)
									{
										wlp.ColorCallback(cf);
										lastColorFrameNumber = cf.Number;
									}
								}
							}

							// The color frame is handled before the depth frame of the same set.
							using (DepthFrame df = frames.DepthFrame)
							{
								if (df != null && lastDepthFrameNumber != df.Number)
								{
									wlp.DepthCallback(df);
									lastDepthFrameNumber = df.Number;
								}
							}
						}

						// Reset only after a successful wait, so a new run of errors is logged
						// again.
						reportedError = false;
					}
				}
				catch (Exception e)
				{
					// Logs the first error of a run and stays silent until frames arrive again.
					if (!reportedError)
					{
						trace.Warning(e, "Error during getting of new frame from RealSense sensor.");
						reportedError = true;
					}
				}
			}
		}
	}
}
