/*
 * Turns an IVideoSourceProvider's current status into display strings and flags. FromProvider sets
 * each value once and the private setters keep it fixed, so a later status change needs a new
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.VideoSource;

namespace App.Views
{
	internal sealed class ProviderStatusInfo
	{
		public static ProviderStatusInfo FromProvider(IVideoSourceProvider provider)
		{
			var info = new ProviderStatusInfo();

			info.Name = provider.Name;
			info.Status = provider.Status.GetDescription();

			// Error and NotInstalled block; Installing and Checking do not, and only Disabled
			// clears IsInstallable. NotInstalled gives blocked, installable, requires
			// installation, not failed.
			info.IsBlocked = new ProviderStatus[] { ProviderStatus.Error, ProviderStatus.NotInstalled }.Contains(provider.Status);
			info.IsInstallable = provider.Status != ProviderStatus.Disabled;

			info.RequiresInstallation = new ProviderStatus[] { ProviderStatus.Installing, ProviderStatus.NotInstalled, ProviderStatus.Checking }.Contains(provider.Status);
			info.IsFailed = provider.Status == ProviderStatus.Error;
			// Otherwise the installation fields stay null, so both Has properties report false.
			if (info.RequiresInstallation)
			{
				info.InstallationMessage = provider.StatusMessage;
				info.InstallationItems = provider.InstallationItems;
				info.DownloadLink = provider.DownloadLink;
			}

			// Error is outside the installation set, so StatusMessage lands in ErrorMessage or
			// InstallationMessage, never both.
			if (info.IsFailed)
				info.ErrorMessage = provider.StatusMessage;

			return info;
		}
	  #region Properties

		public string Name
		{
			get;
			private set;
		}

		public string Status
		{
			get;
			private set;
		}

		public bool IsBlocked
		{
			get;
			private set;
		}

		public bool IsInstallable
		{
			get;
			private set;
		}

		public bool RequiresInstallation
		{
			get;
			private set;
		}

		public string InstallationMessage
		{
			get;
			private set;
		}

		public IEnumerable<string> InstallationItems
		{
			get;
			private set;
		}

		public bool HasInstallationItems
		{
			get
			{
				// Null and empty both give false.
				if (this.InstallationItems == null)
					return false;
				return this.InstallationItems.Any();
			}
		}

		public string DownloadLink
		{
			get;
			private set;
		}

		public bool HasDownloadLink
		{
			get
			{
				return !string.IsNullOrEmpty(this.DownloadLink);
			}
		}

		public bool IsFailed
		{
			get;
			private set;
		}

		public string ErrorMessage
		{
			get;
			private set;
		}

		#endregion
	}
}
