/*
 * Caches one video source enumerator per provider, created on demand after an availability check.
 * A creation failure is stored and turns later positive availability results into Error with its
 * message, while TryGetEnumerator still retries; a success clears it. Subclasses supply the check,
 * the creation and descriptive data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace cymeRo.Base.VideoSource
{
	public abstract class VideoSourceProviderBase : IVideoSourceProvider
	{
		private readonly object syncObj = new object();

		private IVideoSourceEnumerator enumerator;

		/// <summary>
		/// Exception thrown during the last enumerator creation attempt if didn't succeed or null if succeeded (or wasn't attempted).
		/// </summary>
		private Exception lastInitException;

		public abstract string Name { get; }
		public abstract IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; }

		public virtual bool RequiresWebCamEnumerator { get { return false; } }

		protected abstract ProviderAvailability CheckAvailabilityImpl(out string message);

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected abstract IVideoSourceEnumerator CreateEnumerator(
			IWebCamVideoSourceEnumerator webCamEnumerator);

		public virtual IReadOnlyList<string> InstallationItems { get; } = Array.AsReadOnly(new string[0]);

		public virtual string DownloadLink { get { return null; } }

		public ProviderAvailability CheckAvailability(out string message)
		{
			try
			{
				var availability = CheckAvailabilityImpl(out message);

				if (availability == ProviderAvailability.Installed || availability == ProviderAvailability.NoInstallationRequired)
				{
					lock (syncObj)
					{
						if (lastInitException != null)
						{
							message = lastInitException.Message;
							availability = ProviderAvailability.Error;
						}
					}
				}

				return availability;
			}
			catch (Exception exc)
			{
				// Any exception from the subclass check is also reported as Error with its
				// message.
				message = exc.Message;
				return ProviderAvailability.Error;
			}
		}

		public IVideoSourceEnumerator TryGetEnumerator(IWebCamVideoSourceEnumerator webCamEnumeratorOrNull = null)
		{
			if (RequiresWebCamEnumerator && webCamEnumeratorOrNull == null)
				throw new ArgumentNullException("webCamEnumeratorOrNull");

			lock (syncObj)
			{
				if (enumerator != null)
				{
					if (!enumerator.IsDisposed)
						return enumerator;
					enumerator = null;
				}

				string message;
				// CheckAvailability locks syncObj again; Monitor locks are reentrant, so this
				// nested call on the same thread does not block.
				var availability = CheckAvailability(out message);
				if (availability != ProviderAvailability.Installed && availability != ProviderAvailability.NoInstallationRequired)
				{
					// An Error result leads to a retry only when a creation failure is recorded;
					// any other unusable result returns null without trying.
					if (availability != ProviderAvailability.Error || lastInitException == null)
						return null;
				}

				try
				{
					enumerator = CreateEnumerator(webCamEnumeratorOrNull);
					lastInitException = null;
					return enumerator;
				}
				catch (Exception exc)
				{
					lastInitException = exc;
					return null;
				}
			}
		}

		protected static int CompareVersions(string left, string right, int segments = -1)
		{
			// An empty or null version sorts after any non-empty one, and two empty ones are
			// equal.
			if (string.IsNullOrEmpty(left))
				return string.IsNullOrEmpty(right) ? 0 : 1;
			if (string.IsNullOrEmpty(right))
				return -1;

			// Each segment is left-padded to five digits so text order follows number order: 1.2
			// against 1.10 compares 00001.00002 with 00001.00010 and gives a negative result; with
			// segments 2, 1.2.3 equals 1.2.9.
			return NormalizeVersion(left, segments).CompareTo(NormalizeVersion(right, segments));
		}

		private static string NormalizeVersion(string version, int segments)
		{
			IEnumerable<string> segmentArr = version.Split('.');
			if (segments > 0)
				segmentArr = segmentArr.Take(segments);
			segmentArr = segmentArr.Select(s => s.PadLeft(5, '0'));
			return string.Join(".", segmentArr.ToArray());
		}
	}
}
