/*
 * Holds only which view kind a gyro device's screen shows.
 */
namespace cymeRo.Recorder
{
	public class GyroScreenSettings
	{
		public Rendering.GyroViewKind View { get; set; }
	}
}
