/*
 * Plain settings record for one gyro device, with no logic; every property is a freely settable
 * auto-property.
 */
using System;
using cymeRo.Base;

namespace cymeRo.Recorder
{
	public class GyroDeviceSettings
	{
		public string DevicePath { get; set; }

		public string ModelName { get; set; }

		public bool IsEnabled { get; set; }

		public int Index { get; set; }

		public byte[] CalibrationData { get; set; }

		public GyroScreenSettings Screen { get; set; }
	}
}
