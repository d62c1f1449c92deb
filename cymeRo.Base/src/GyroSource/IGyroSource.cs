using System;
using System.ComponentModel;
using zalleLixMath;

namespace cymeRo.Base.GyroSource
{
	/// <summary>
	/// Interface for accessing a gyroscopic sensor.
	/// </summary>
	public interface IGyroSource : ISourceBase
	{
		/// <summary>
		/// Whether the hardware has a magnetometer.
		/// </summary>
		bool HasMagnetometer { get; }

		/// <summary>
		/// The current status of the gyroscopic sensor.
		/// </summary>
		GyroSourceStatus Status { get; }

		/// <summary>
		/// If <see cref="Status"/> is <see cref="GyroSourceStatus.Error"/>, this field stores the error message.
		/// Otherwise it is null.
		/// </summary>
		string ErrorMessage { get; }

		/// <summary>
		/// Raised when the <see cref="Status"/> is changed.
		/// </summary>
		event EventHandler StatusChanged;

		/// <summary>
		/// When a highly-predictable user command to start/stop tracking happens the underlying device interface can raise this event to notify the
		/// application - e.g. the user may want to send tracking states to external system, etc.
		/// </summary>
		event EventHandler<CancelEventArgs> ToggleStartStop;

		/// <summary>
		/// Returns the keyboard shortcut for manually toggling start/stop of gyrosource
		/// </summary>
		string ToggleStartStopShortcut { get; }

		/// <summary>
		/// Returns with the currently tracked rotation quaternion, whether the sensor has lock on or not.
		/// </summary>
		Quaternion CurrentRotation { get; }

		///<summary>Returns with the currently tracked rotation quaternion and the corresponding sensor timestamp combined into one <see cref="TimeSpan"/> structure</summary>
		///<remarks>Use this method if you want a guaranteed consistency between rotations and corresponding timestamps.
		///Accessing the same values used to be possible via separate accesses to <see cref="CurrentRotation"/> and <see cref="zalleLixCoordinateSystems.CoordinateMapper.DeviceRelativeTimestamp"/>
		///respectively but would create a real danger if a separate thread manipulated the data in-between the two accesses</remarks>
		/// <param name="rotation">The current rotation in quaternion format</param>
		/// <param name="timeStamp">The time difference to the zero time of the sensor</param>
		void GetCurrentRotationAndItsTimeStamp(out Quaternion rotation, out TimeSpan timeStamp);

		#region battery level
		/// <summary>
		/// Cached battery level.
		/// </summary>
		BatteryLevel BatteryLevel { get; }

		/// <summary>
		/// Raised when the battery level is changed.
		/// </summary>
		/// <remarks>
		/// The <see cref="BatteryLevel"/> property is already updated by the time the event is raised.
		/// </remarks>
		event EventHandler BatteryLevelChanged;
		#endregion

		/// <summary>
		/// Tries to reinitialize the sensor after a connection lost
		/// </summary>
		/// <remarks>
		/// Possible operations performed by the method include <c>Dispose()</c>, new <c>Init()</c>, <c>CheckPairing()</c> or STARTing tracking again.
		/// <para/>
		/// Default calibration data in the calling acccess class should be loaded when tryreinit has completed
		/// </remarks>
		/// <returns><value>true</value> if it was possible and ready to resume tracking</returns>
		bool TryReinit();

		/// <summary>
		/// Starts rotation tracking.
		/// </summary>
		/// <returns><c>true</c> if tracking was successfully started; <c>false</c> otherwise.</returns>
		bool StartTracking();

		/// <summary>
		/// Stops rotation tracking.
		/// </summary>
		void StopTracking();

		#region Calibration
		/// <summary>
		/// Tells whether calibration data are loaded. In CalibrationData, an empty array means none
		/// are loaded.
		/// </summary>
		bool IsCalibrated { get; }
		/// <summary>
		/// Calibration data such as gyro X,Y,Z offset, magnetometer X,Y,Z offset and magnetometer X,Y,Z sensitivity.
		/// </summary>
		/// <remarks>An empty byte-array indicates that no calibration data is loaded or returned</remarks>
		byte[] CalibrationData { get; set; }

		/// <summary>
		/// Calibration data max and min values.
		/// </summary>
		string CalibrationInformation { get; }

		/// <summary>
		/// Runs calibration procedure using the provided progress view.
		/// </summary>
		/// <remarks>
		/// The procedure requires the device to be held perfectly still during its run.
		/// </remarks>
		/// <param name="progressView">The progress view to display progress on.</param>
		/// <returns><c>true</c> if calibration was successful; <c>false</c> otherwise.</returns>
		bool RunCalibration(IProgressView progressView);
		#endregion
		/// <summary>
		/// Informs the gyro source about a change in tracking status of a system's tracking module, etc.
		/// </summary>
		void InformAboutHalt();

		/// <summary>
		/// A raw gyro data packet was read in from the device
		/// </summary>
		/// <remarks>The rate of data-packages varies. Per second 600 packages are read via USB and for gyrosources with multiple gyroscopes (head and hands) there will
		/// also be multiple packages per second are produced. To consume the number of packages printed to the console log can be used to check if packages are dropped or
		/// of the frequency of packages is reduced. If a drop is detected for certain, repeatedly displaying a warning in the UI at a reasonable rate (e.g. 0.2 Hz) should be the aim</remarks>
		event EventHandler<RawGyroDataPackageEventArgs> RawGyroDataPackageReceived;

		/// <summary>
		/// Size of each individual raw data package contained within byte arrays of <see cref="RawGyroDataPackageReceived"/>
		/// </summary>
		int RawGyroDataPackageSize { get; }

		/// <summary>
		/// This number of packages per second is produced on average if all is well. This can be used to verify correctness of processing.
		/// </summary>
		/// <remarks>In many cases processing can only reach the recorded time-stamp rate of the device, but if not it will be possible to see after some seconds use.
		/// Also note that the number is not exact since the hardware can only estimate frequency on its internal clock</remarks>
		int ExpectedRawGyroDataPackagesPerSecond { get; }
	}
}
