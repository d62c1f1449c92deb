/*
 * Finds depth-capable, rear-facing capture devices through a PXCM SDK session and hands them out
 * as IVideoSource objects from a lazily created singleton. The constructor checks the OS, then the
 * driver and SDK versions read from the registry, and then opens the session. Status and
 * StatusMessage record the first check that failed. Enumerate returns an empty list unless the
 * session exists and Status is Ok. Each Enumerate call runs under a lock, rebuilds the device
 * list, reuses still-valid source objects from the previous call, disposes the ones that are gone,
 * and flags a lone source when similar devices are attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;

using cytaRia;

using cymeRo.Base;
using cymeRo.Base.VideoSource;

namespace cymeRo.RealSense
{
	public sealed class RealSenseVideoSourceProvider : IVideoSourceProvider, IDisposable
	{
		#region Singleton
		/// <summary>
		/// Every caller gets the same provider, and the first access runs the constructor with its
		/// registry checks and session creation.
		/// </summary>
		public static RealSenseVideoSourceProvider Instance
		{
			get
			{
				return RealSenseVideoSourceProvider.instanceInitializer.Value;
			}
		}

		/// <summary>
		/// isThreadSafe: true means concurrent first accesses still build only one instance.
		/// </summary>
		private static readonly Lazy< RealSenseVideoSourceProvider > instanceInitializer =
			new Lazy< RealSenseVideoSourceProvider >( () =>
			{
				var result = new RealSenseVideoSourceProvider();

				RealSenseVideoSourceProvider.trace.Information( "Created singleton instance." );

				return result;
			}, isThreadSafe: true );
		/// <summary>
		/// The lambda above uses trace even though trace is declared later. The lambda only runs on
		/// the first Instance access, and by then all static initializers have finished.
		/// </summary>
		private static readonly TraceWriter trace = new TraceWriter( typeof( RealSenseVideoSourceProvider ) );
		#endregion // Singleton

		/// <summary>
		/// Serialises Enumerate, so lastSourcesList is read and rewritten by one thread at a time.
		/// </summary>
		private readonly object syncRoot = new Object();
		/// <summary>
		/// Null when any constructor check or the session creation failed; being readonly, it is
		/// set only in the constructor.
		/// </summary>
		private readonly PXCMSession session;
		/// <summary>
		/// Filter for EnumerateImplementations, so only sensor video-capture implementations are
		/// listed.
		/// </summary>
		private readonly PXCMSession.ImplDesc implDescTemplate = new PXCMSession.ImplDesc
		{
			group = PXCMSession.ImplGroup.IMPL_GROUP_SENSOR,
			subgroup = PXCMSession.ImplSubgroup.IMPL_SUBGROUP_VIDEO_CAPTURE,
		};
		/// <summary>
		/// Holds the sources returned by the previous Enumerate. A later call can hand back the
		/// same object for a device it sees again, and this list decides which vanished sources get
		/// disposed.
		/// </summary>
		private readonly IList< RealSenseVideoSource > lastSourcesList = new List< RealSenseVideoSource >();

		/// <summary>
		/// The checks run in order, and only the first failing one sets Status; a session is
		/// created only when all of them pass. Any exception, including the one CheckPXCMStatus
		/// throws for a failed SetCoordinateSystem, ends in CannotUseSdk with the exception message
		/// in StatusMessage.
		/// </summary>
		private RealSenseVideoSourceProvider()
		{
			var driverVersion = RealSenseVideoSourceProvider.GetDeviceDriverVersion();
			var sdkVersion = RealSenseVideoSourceProvider.GetSdkVersion();
			if( !Environment.OSVersion.IsWindows8OrHigher() && !Environment.Is64BitOperatingSystem )
			{
				this.Status = ProviderStatus.NotSupported;
				this.StatusMessage = Properties.Resources.NotSupportedForThisOsVersion;
			}
			else if( string.IsNullOrEmpty( driverVersion ) || string.IsNullOrEmpty( sdkVersion ) )
			{
				this.Status = ProviderStatus.DriverOrSdkIsNotInstalled;
				this.StatusMessage = Properties.Resources.HowToSupport;
			}
			else if( CompareVersions( driverVersion, Properties.Resources.DriverVersion ) < 0 )
			{
				this.Status = ProviderStatus.DriverIsNotUpToDate;
				this.StatusMessage = string.Format( Properties.Resources.WrongVersionOfDriver, Properties.Resources.DriverVersion, driverVersion );
			}
			else if( CompareVersions( sdkVersion, Properties.Resources.SdkVersion ) < 0 )
			{
				this.Status = ProviderStatus.DriverIsNotUpToDate;
				this.StatusMessage = string.Format( Properties.Resources.WrongVersionOfSdk, Properties.Resources.SdkVersion, sdkVersion );
			}
			else
			{
				try
				{
					this.session = PXCMSession.CreateInstance();
					if( this.session != null )
					{
						var setCoordinateSystemStatus = this.session.SetCoordinateSystem( PXCMSession.CoordinateSystem.COORDINATE_SYSTEM_REAR_DEFAULT | PXCMSession.CoordinateSystem.COORDINATE_SYSTEM_FRONT_DEFAULT );
						this.CheckPXCMStatus( throwException: true, status: setCoordinateSystemStatus, funcName: "session.SetCoordinateSystem" );

						this.Status = ProviderStatus.Ok;
						this.StatusMessage = string.Empty;
					}
					else
					{
						RealSenseVideoSourceProvider.trace.Warning( "PXCMSession.CreateInstance() return null" );

						this.Status = ProviderStatus.CannotUseSdk;
						this.StatusMessage = Properties.Resources.CanNotCreateSession;
					}
				}
				catch( Exception x )
				{
					RealSenseVideoSourceProvider.trace.Warning( x, "Exception during PXCMSession.CreateInstance()" );

					this.Status = ProviderStatus.CannotUseSdk;
					this.StatusMessage = string.Format( Properties.Resources.ErrorInCreateSession, x.Message );
				}
			}
		}

		/// <summary>
		/// Registry.GetValue yields null when the key is absent, and the as cast yields null for a
		/// non-string value. The method can therefore return null as well as empty, which is why
		/// callers test with IsNullOrEmpty.
		/// </summary>
		private static string GetDeviceDriverVersion()
		{
			try
			{
				return Registry.GetValue( Registry.LocalMachine + "\\SOFTWARE\\Intel\\RSSDK\\Components\\dcmservice_R200", "Version", defaultValue: string.Empty ) as string;
			}
			catch( Exception x )
			{
				RealSenseVideoSourceProvider.trace.Warning( x, "At " + nameof( GetDeviceDriverVersion ) + "()" );

				return string.Empty;
			}
		}

		private static string GetSdkVersion()
		{
			try
			{
				return Registry.GetValue( Registry.LocalMachine + "\\SOFTWARE\\Intel\\RSSDK\\v7", "Version", defaultValue: string.Empty ) as string;
			}
			catch( Exception x )
			{
				RealSenseVideoSourceProvider.trace.Warning( x, "At " + nameof( GetSdkVersion ) + "()" );

				return string.Empty;
			}
		}

		/// <summary>
		/// A negative result means left sorts before right once both are normalised; two empty
		/// strings give 0.
		/// </summary>
		private static int CompareVersions( string left, string right )
		{
			if( string.IsNullOrEmpty( left ) )
			{
				if( !string.IsNullOrEmpty( right ) )
				{
					return 1;
				}

				return 0;
			}
			else if( string.IsNullOrEmpty( right ) )
			{
				return -1;
			}

			return RealSenseVideoSourceProvider.NormalizeVersion( left ).CompareTo( RealSenseVideoSourceProvider.NormalizeVersion( right ) );
		}

		private static string NormalizeVersion( string version )
		{
			const string separator = ".";
			const int itemLength = 5;
			const char padChar = '0';

			var to3 = version.Split( '.' ).Take( 3 );
			var to3WithPad = to3.Select( s => s.PadLeft( itemLength, padChar ) );

			var result = string.Join( separator, to3WithPad.ToArray() );

			return result;
		}

		/// <summary>
		/// Returns a new list on each call. Sources from an earlier result that are missing from
		/// the new one are disposed in UpdateLastSourcesList. When the session is unusable, the
		/// result is empty and every earlier source is disposed.
		/// </summary>
		public IEnumerable< IVideoSource > Enumerate()
		{
			lock( this.syncRoot )
			{
				var result = ( this.session != null && this.Status == ProviderStatus.Ok ) ? this.EnumerateRealSenseRearSources() : new List< RealSenseVideoSource >();

				this.SetMultupleDevicesAreConnectedToThisPC( result );
				this.UpdateLastSourcesList( result );

				return result;
			}
		}

		/// <summary>
		/// Walks from implementations to captures to devices. It keeps rear-facing devices that
		/// pass the depth-stream test and have at least one good profile. Capture and device
		/// objects are disposed after each iteration, while the source keeps the session, implDesc,
		/// devInfo and profiles.
		/// </summary>
		private IList< RealSenseVideoSource > EnumerateRealSenseRearSources()
		{
			var result = new List< RealSenseVideoSource >();

			foreach( var implDesc in this.session.EnumerateImplementations( this.implDescTemplate ) )
			{
				// A using statement accepts null and just skips disposal, so the null check inside
				// is enough.
				using( var capture = this.TryCreateCapture( implDesc ) )
				{
					if( capture == null )
					{
						RealSenseVideoSourceProvider.trace.Warning( "Cannot create capture object for implementation {0}", implDesc.Format() );

						continue;
					}

					foreach( var devInfo in capture.EnumerateDevices() )
					{
						if( ( devInfo.streams & PXCMCapture.StreamType.STREAM_TYPE_DEPTH ) == PXCMCapture.StreamType.STREAM_TYPE_ANY )
						{
							RealSenseVideoSourceProvider.trace.Information( "Device {0} is skipped because streams = {1}", devInfo.Format(), devInfo.streams );

							continue;
						}

						if( devInfo.orientation != PXCMCapture.DeviceOrientation.DEVICE_ORIENTATION_REAR_FACING )
						{
							RealSenseVideoSourceProvider.trace.Information( "Device {0} is skipped because orientation = {1}", devInfo.Format(), devInfo.orientation );

							continue;
						}

						using( var device = capture.CreateDevice( devInfo.didx ) )
						{
							if( device == null )
							{
								RealSenseVideoSourceProvider.trace.Information( "Cannot create device object for device {0}", devInfo.Format() );

								continue;
							}

							// Depth-only and color-plus-depth profiles are merged, and null
							// entries and profiles failing IsDepthProfileGood are dropped.
							var profiles = device.EnumerateProfiles( PXCMCapture.StreamType.STREAM_TYPE_DEPTH )
								.Concat( device.EnumerateProfiles( PXCMCapture.StreamType.STREAM_TYPE_COLOR | PXCMCapture.StreamType.STREAM_TYPE_DEPTH ) )
								.Where( p => p != null && p.depth.IsDepthProfileGood() )
								.ToList()
							;

							if( !profiles.Any() )
							{
								RealSenseVideoSourceProvider.trace.Information( "Device {0} is skipped because it has no suitable profiles", devInfo.Format() );

								continue;
							}

							// Reusing the earlier object keeps its identity, so
							// UpdateLastSourcesList neither disposes nor re-adds it. An Invalid
							// one is replaced, and the old object is then disposed because it is
							// no longer in the list.
							var source = this.lastSourcesList.FirstOrDefault( vs => vs.DeviceInfo.IsSame( devInfo ) );

							if( source == null || source.Status == VideoSourceStatus.Invalid )
							{
								source = new RealSenseVideoSource( this.session, implDesc, devInfo, profiles );
							}

							result.Add( source );
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Acts only when exactly one source was found; with zero or several, each source keeps
		/// whatever flag it already had.
		/// </summary>
		private void SetMultupleDevicesAreConnectedToThisPC( IList< RealSenseVideoSource > sources )
		{
			if( sources.Count != 1 )
			{
				return;
			}

			var source = sources.Single();
			source.SetMultupleDevicesAreConnectedToThisPC( this.IsThereOtherSimilarDevice( source ) );
		}

		/// <summary>
		/// For each capture implementation, counts the generic-model devices whose ID contains the
		/// source's VID_, PID_ and MI_ pieces. A count above one means the source's own entry plus
		/// at least one more. Counts are not summed across implementations.
		/// </summary>
		private bool IsThereOtherSimilarDevice( RealSenseVideoSource source )
		{
			foreach( var implDesc in this.session.EnumerateImplementations( this.implDescTemplate ) )
			{
				using( var capture = this.TryCreateCapture( implDesc ) )
				{
					if( capture == null )
					{
						continue;
					}

					var similarRearSourceCount = capture.EnumerateDevices().Where( d => d.model == PXCMCapture.DeviceModel.DEVICE_MODEL_GENERIC && RealSenseVideoSourceProvider.DoesDeviceIdFit( d.did, source.DeviceInfo.did ) ).Count();

					if( similarRearSourceCount > 1 )
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The removal loop runs backwards so that RemoveAt never shifts entries that have not been
		/// visited yet.
		/// </summary>
		private void UpdateLastSourcesList( IList< RealSenseVideoSource > list )
		{
			// Remove and Dispose sources that are not from list

			for( var idx = this.lastSourcesList.Count - 1; idx >= 0; idx-- )
			{
				var src = this.lastSourcesList[ idx ];

				if( !list.Contains( src ) )
				{
					src.Dispose();

					this.lastSourcesList.RemoveAt( idx );
				}
			}

			// Add sources from list that were not existed

			for( var idx = 0; idx < list.Count; idx++ )
			{
				var src = list[ idx ];

				if( !this.lastSourcesList.Contains( src ) )
				{
					this.lastSourcesList.Add( src );
				}
			}
		}

		/// <summary>
		/// Only pattern pieces starting with one of these prefixes, ignoring case, are checked by
		/// DoesDeviceIdFit.
		/// </summary>
		private static readonly string[] deviceIdItemPrefixes = new string[]
		{
			"VID_",
			"PID_",
			"MI_",
		};

		/// <summary>
		/// Splits pattern on '&amp;' and '\'. For example, "A\VID_x&amp;PID_y&amp;MI_z\B" gives
		/// five pieces, and VID_x, PID_y and MI_z must each occur in deviceId as a case-insensitive
		/// substring. With no prefixed piece, All over an empty sequence returns true.
		/// </summary>
		private static bool DoesDeviceIdFit( string deviceId, string pattern )
		{
			var pieces = pattern.Split( '&', '\\' );

			bool IsDeviceIdItem( string item ) => deviceIdItemPrefixes.Any( prefix => item.StartsWith( prefix, StringComparison.InvariantCultureIgnoreCase ) );
			bool IsPieceInside( string item ) => deviceId.IndexOf( item, StringComparison.InvariantCultureIgnoreCase ) >= 0;

			return pieces.Where( IsDeviceIdItem ).All( IsPieceInside );
		}

		/// <summary>
		/// Returns null instead of throwing when CreateImpl reports an error, and the status is
		/// logged in either case.
		/// </summary>
		private PXCMCapture TryCreateCapture( PXCMSession.ImplDesc implDesc )
		{
			PXCMCapture capture;
			var createImplStatus = this.session.CreateImpl< PXCMCapture >( implDesc, out capture );
			this.CheckPXCMStatus( throwException: false, status: createImplStatus, funcName: "session.CreateImpl<PXCMCapture>" );

			if( createImplStatus.IsError() )
			{
				capture = null;
			}

			return capture;
		}

		/// <summary>
		/// An error is logged and, when throwException is set, raised as a SystemException; a
		/// warning is only logged.
		/// </summary>
		private void CheckPXCMStatus( bool throwException, pxcmStatus status, string funcName )
		{
			if( status.IsError() )
			{
				RealSenseVideoSourceProvider.trace.Error( "{0} returns {1}", funcName, status );

				if( throwException )
				{
					throw new SystemException( string.Format( "{0} returns {1}", funcName, status ) );
				}
			}

			if( status.IsWarning() )
			{
				RealSenseVideoSourceProvider.trace.Warning( "{0} returns {1}", funcName, status );
			}
		}


		public String Name
		{
			get
			{
				return Properties.Resources.ProviderName;
			}
		}

		public ReadOnlyCollection< String > InstallationItems
		{
			get
			{
				// Builds a new empty collection on each read, so no installation items are listed.
				return new ReadOnlyCollection< string >( new string[ 0 ] );
			}
		}

		public String DownloadLink
		{
			get
			{
				return Properties.Resources.DownloadLink;
			}
		}

		/// <summary>
		/// Set only in the constructor through the private setter.
		/// </summary>
		public ProviderStatus Status
		{
			get;
			private set;
		}

		public String StatusMessage
		{
			get;
			private set;
		}

		#region IDisposable Support

		/// <summary>
		/// Releases the session when one was created.
		/// </summary>
		public void Dispose()
		{
			if( this.session != null )
			{
				this.session.Dispose();
			}
		}

		#endregion // IDisposable Support
	}
}
