namespace cymeRo.Base.VideoSource
{
	/// <summary>
	/// Represents a depth video source.
	/// </summary>
	public interface IDepthSensor : IVideoSource
	{
		/// <summary>
		/// A flag that indicates whether the background (if present) should be sampled only when the depth sensor is streaming alone and cannot be sampled together with other depth sensors.
		/// </summary>
		bool RequiresSoloBackgroundEvaluation { get; }

		/// <summary>
		/// The depth-to-camera-space lookup table for the current mode (or <c>null</c> if <see cref="VideoSourceStatus"/> is not <see cref="VideoSourceStatus.Streaming"/>).
		/// </summary>
		zalleLixDepthSensorCalibration.IDepthToCameraSpaceTable DepthToCameraSpaceTable { get; }

		/// <summary>
		/// The depth-to-color approximating lookup table for the current mode (or <c>null</c> if <see cref="VideoSourceStatus"/> is not <see cref="VideoSourceStatus.Streaming"/>).
		/// </summary>
		zalleLixDepthSensorCalibration.IDepthToColorApproximation DepthToColorApproximation { get; }

		/// <summary>
		/// Updates the coordinate mapping structures that depend on the sensor's depth-to-color mapping.
		/// </summary>
		/// <remarks>
		/// Call this method after the camera calibration data has been updated or <see cref="IVideoSource.StatusChanged"/> event has been raised.
		/// </remarks>
		/// <seealso cref="IVideoSource.ColorCalibrationData"/>
		/// <seealso cref="IVideoSource.DepthCalibrationData"/>
		void UpdateCoordinateMapping();
	}
}
