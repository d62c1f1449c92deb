/*
 * Display options for a video screen: whether it is mirrored, and its layout.
 */
namespace cymeRo.Recorder
{
	public class VideoScreenSettings
	{
		public bool Mirror { get; set; }

		public VideoScreenLayout Layout { get; set; }
	}
}
