using System;

namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    /// Accelerator/gyroscope filtering and integration for estimating device orientation.
    /// </summary>
    public interface IImuFilter
    {
        /// <summary>
        /// Updates the filter with new measurements date.
        /// </summary>
        /// <returns>
        /// True if new estimation is calculated, false if filter wants more data before estimation.
        /// </returns>
        /// <param name="moment">Time of measurements.</param>
        /// <param name="accel">Accelerator measurements.</param>
        /// <param name="gyro">Gyroscope measurements.</param>
        bool Update(TimeSpan moment, Xyz<double> accel, Xyz<double> gyro);

        /// <summary>
        /// Gets or sets current orientation.
        /// </summary>
        Wxyz<double> CurrentRotation { get; set; }
    }
}
