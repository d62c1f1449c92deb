/*
 * Builds one shared registry of gyro hardware providers and hands out their gyro sources. The
 * first GetInstance call runs each registered factory in array order, keeps the non-null providers
 * and logs any that throw. If an ApplicationHost service exists, the instance also queues a
 * handler that disposes it when the WPF application exits. The registry's queries then read the
 * kept provider list.
 */
using cytaRia;
using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base.GyroSource;
using cymeRo.PsMove;
using cymeRo.WiiMotionPlus;
using System.Windows;
namespace cymeRo
{
	internal sealed class GyroSourceProvider : IDisposable
	{
		private GyroSourceProvider()
		{
			foreach (var gyroSourceProvider in GyroSourceProvider.Providers)
			{
				this.InitializeProvider(gyroSourceProvider);
			}
		}

		static GyroSourceProvider()
		{
			// Lazy with isThreadSafe true runs InitializeInstance once even under concurrent first
			// calls. It only runs after this static constructor has finished, so Providers and
			// TraceWriter are already set by then.
			GyroSourceProvider.Lazy = new Lazy<GyroSourceProvider>(GyroSourceProvider.InitializeInstance, true);
			GyroSourceProvider.ProviderRegistration[] array = new GyroSourceProvider.ProviderRegistration[2];
			array[0] = new GyroSourceProvider.ProviderRegistration
			{
				Name = "cymeRo.WiiMotionPlus.WiiGyroSourceProvider",
				Factory = (() => PsGyroSourceProvider.Instance)
			};
			array[1] = new GyroSourceProvider.ProviderRegistration
			{
				Name = "cymeRo.PsMove.PsGyroSourceProvider",
				Factory = (() => WiiGyroSourceProvider.Instance)
			};
			GyroSourceProvider.Providers = array;
			GyroSourceProvider.TraceWriter = new TraceWriter(typeof(GyroSourceProvider));
		}

		public static GyroSourceProvider GetInstance()
		{
			return GyroSourceProvider.Lazy.Value;
		}

		private static GyroSourceProvider InitializeInstance()
		{
			GyroSourceProvider gyroSourceProvider = new GyroSourceProvider();
			ApplicationHost applicationHost = ServiceLocator.GetService<ApplicationHost>();
			if (applicationHost != null)
			{
				// The Exit subscription is queued through BeginInvoke, so it runs later on the
				// application's thread rather than inside this call.
				applicationHost.Application.BeginInvoke(new Action(delegate()
				{
					applicationHost.WpfApplication.Exit += delegate(object __, ExitEventArgs _)
					{
						gyroSourceProvider.Dispose();
					};
				}), new object[0]);
			}
			return gyroSourceProvider;
		}

		public void Dispose()
		{
			// Each provider must implement IDisposable, or the cast throws.
			using (List<IGyroSourceProvider>.Enumerator enumerator = this._providers.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					((IDisposable)enumerator.Current).Dispose();
				}
			}
			// Clearing the list makes a second Dispose do nothing and leaves both queries empty
			// afterwards.
			this._providers.Clear();
		}

		public IEnumerable<IGyroSource> EnumerateGyroSources()
		{
			List<IGyroSource> gyroSources = new List<IGyroSource>();
			using (List<IGyroSourceProvider>.Enumerator enumerator = this._providers.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					IGyroSourceProvider gyroSourceProvider = enumerator.Current;
					// A provider that throws is logged and skipped, so the other providers'
					// sources are still returned.
					try
					{
						gyroSources.AddRange(gyroSourceProvider.Enumerate());
					}
					catch (Exception ex)
					{
						GyroSourceProvider.TraceWriter.Warning(ex, "Unable to get gyro sources from {0}", new object[]
						{
							gyroSourceProvider.GetType().Name
						});
					}
				}
			}
			return gyroSources.AsReadOnly();
		}

		public IEnumerable<IGyroSourceProvider> GetPairingProviders()
		{
			// The query is deferred and reads the live list each time it is enumerated.
			return from p in this._providers
			where p.SupportsPairing
			select p;
		}

		private void InitializeProvider(GyroSourceProvider.ProviderRegistration provider)
		{
			try
			{
				IGyroSourceProvider gyroSourceProvider = provider.Factory();
				// A factory that returns null is skipped without a log entry.
				if (gyroSourceProvider != null)
				{
					this._providers.Add(gyroSourceProvider);
				}
			}
			catch (Exception ex)
			{
				GyroSourceProvider.TraceWriter.Warning(ex, "{0} instance failed", new object[]
				{
					provider.Name
				});
			}
		}

		private static readonly Lazy<GyroSourceProvider> Lazy;

		private static readonly GyroSourceProvider.ProviderRegistration[] Providers;

		private static readonly TraceWriter TraceWriter;

		private readonly List<IGyroSourceProvider> _providers = new List<IGyroSourceProvider>();

		private sealed class ProviderRegistration
		{
			public string Name;

			public Func<IGyroSourceProvider> Factory;
		}
	}
}
