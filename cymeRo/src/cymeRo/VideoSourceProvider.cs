/*
 * Builds one process-wide set of camera and sensor providers and collects the video sources they
 * report. The first GetInstance call registers a handler for the application's Exit event through
 * the host's dispatcher, then the lazy instance runs the provider factories in order. Each
 * provider that gets created receives a status entry, but only those reporting OK or AccessDenied
 * are kept for enumeration; the rest are disposed at once. EnumerateVideoSources asks every kept
 * provider for sources, and the exit handler disposes those providers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

using cytaRia;

using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.KinectSdk;
using cymeRo.PsEye;
using cymeRo.RealSense;
using cymeRo.WebCam;
using cymeRo.Xtion;

using Views;

namespace cymeRo
{
	internal sealed class VideoSourceProvider
	{
		#region Static Fields

		private static readonly TraceWriter log = new TraceWriter(typeof(VideoSourceProvider));

		/// <summary>
		/// A factory that throws or yields null is skipped by AddProvider. The second factory finds
		/// its provider through reflection, so a missing assembly, type or property surfaces as an
		/// exception that is logged there.
		/// </summary>
		private static readonly IEnumerable<Func<IVideoSourceProvider>> providerFactories = new Func<IVideoSourceProvider>[]
		{
			() => PsEyeVideoSourceProvider.Instance,
			() => Assembly.Load("cymeRo.PsMove").GetType("cymeRo.PsMove.PsMoveSensorProvider").GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null) as IVideoSourceProvider,
			() => KinectVideoSourceProvider.Instance,
			() => XtionVideoSourceProvider.Instance,
			() => WebCamVideoSourceProvider.Instance,
			() => RealSenseVideoSourceProvider.Instance,
		};

		private static readonly Lazy<VideoSourceProvider> instance = new Lazy<VideoSourceProvider>(() => new VideoSourceProvider());

		#endregion

		#region Instance Fields

		private readonly List<ProviderStatusItem> cameraTypes = new List<ProviderStatusItem>();
		private readonly IList<IVideoSourceProvider> providers = new List<IVideoSourceProvider>();

		#endregion

		#region Constructors

		private VideoSourceProvider()
		{
			foreach (var factory in providerFactories)
			{
				AddProvider(factory);
			}
		}

		#endregion

		#region Static Methods

		public static VideoSourceProvider GetInstance()
		{
			// The exit hook is set up before the instance exists, and only when a host service can
			// be found; the subscription runs on the host's dispatcher.
			if (!instance.IsValueCreated)
			{
				ShutdownHookRegistrar registrar = new ShutdownHookRegistrar();
				registrar.Host = ServiceLocator.GetService<ApplicationHost>();
				if (registrar.Host != null)
				{
					registrar.Host.GetDispatcher().Invoke(new Action(registrar.RegisterExitHandler));
				}
			}

			return instance.Value;
		}

		#endregion

		#region Instance Properties

		public IEnumerable<ProviderStatusItem> CameraTypes => cameraTypes;

		#endregion

		#region Instance Methods

		private void AddProvider(Func<IVideoSourceProvider> factory)
		{
			Exception exception = null;

			IVideoSourceProvider provider = null;
			try 
			{
				provider = factory();
			} 
			catch (Exception e) 
			{
				exception = e;
				log.Warning(exception, "Провайдер не может быть создан");
			}

			if (provider != null)
			{
				// Every created provider gets a status entry, including one that is disposed just
				// below.
				cameraTypes.Add(ProviderStatusItem.FromProvider(provider));

				log.Information("Найден источник видео: {0}, Статус: {1}, Сообщение: {2}", provider.Name, provider.Status, provider.StatusMessage);

				// AccessDenied providers are kept alongside OK ones; any other status disposes the
				// provider and leaves it out of enumeration.
				if (provider.Status == ProviderStatus.OK || provider.Status == ProviderStatus.AccessDenied)
					providers.Add(provider);
				else
					provider.Dispose();
			}
		}

		public IEnumerable<IVideoSource> EnumerateVideoSources()
		{
			List<IVideoSource> sensors = new List<IVideoSource>();

			foreach (IVideoSourceProvider enumProvider in providers)
			{
				try
				{
					// A provider that throws is logged and skipped, so the others still
					// contribute; each call returns a new list.
					sensors.AddRange(enumProvider.Enumerate());
				}
				catch (Exception exception)
				{
					log.Warning(exception, "EnumerateCameras");
				}
			}

			return sensors;
		}

		public void DisposeProviders()
		{
			foreach (IVideoSourceProvider provider in providers)
				provider.Dispose();
		}

		#endregion

		#region Nested Types

		private sealed class ShutdownHookRegistrar
		{
			public ApplicationHost Host;

			public void RegisterExitHandler()
			{
				Application application = Host.GetApplication();
				application.Exit += OnApplicationExit;
			}

			private static void OnApplicationExit(object sender, ExitEventArgs e)
			{
				// Disposes the kept providers when the application exits.
				GetInstance().DisposeProviders();
			}
		}

		#endregion
	}
}
