/*
 * Supplies camera model descriptors for two named RealSense models and a generic fallback, each
 * pointing at an image bundled in this assembly.
 */
namespace cymeRo.RealSense2
{
	using Base.VideoSource;

	static class DeviceModels
	{
		public static readonly VideoDeviceModelInfo
			RealSenseD415 = new VideoDeviceModelInfo(Properties.Resources.ModelNameD415, true, true,
				GetImageResourceName("realsense-d415.jpg")),
			RealSenseD435 = new VideoDeviceModelInfo(Properties.Resources.ModelNameD435, true, true,
				GetImageResourceName("realsense-d435.jpg"));

		public static VideoDeviceModelInfo CreateGeneric(string name, bool supportsColor)
		{
			return new VideoDeviceModelInfo(name, supportsColor, true, GetImageResourceName("realsense-generic.png"));
		}

		private static string GetImageResourceName(string imageFileName)
		{
			// Builds a component path such as
			// /AssemblyName;component/Properties/realsense-d415.jpg, so images resolve inside this
			// assembly's resources.
			return $"/{typeof(DeviceModels).Assembly.GetName().Name};component/Properties/{imageFileName}";
		}
	}
}
