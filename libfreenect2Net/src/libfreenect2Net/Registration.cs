using libfreenect2Net.Internals;

namespace libfreenect2Net
{
	public partial class Registration : NativeRegistrationBase
	{
		private unsafe Registration(libfreenect2.Registration* instance)
			: base(instance)
		{
		}

		/// <summary>
		/// The registration of a device's two cameras, as libfreenect2::Registration(depth_p, rgb_p).
		/// </summary>
		public unsafe Registration(IrCameraParams depth, ColorCameraParams color)
			: this(Module1.NewRegistration(depth, color))
		{
		}

		/// <summary>
		/// The colour pixel that the point of an undistorted depth frame at (dx, dy), dz millimetres
		/// away, is seen at.
		/// </summary>
		public unsafe void Apply(int dx, int dy, float dz, out float cx, out float cy)
		{
			Module1.RegistrationApply(Instance, dx, dy, dz, out cx, out cy);
		}

		/// <summary>
		/// Both frames are passed through to the native registration call.
		/// </summary>
		public unsafe void UndistortDepth(Frame depth, Frame undistorted)
		{
			Module1.aec(Instance, depth, undistorted);
		}
	}
}
