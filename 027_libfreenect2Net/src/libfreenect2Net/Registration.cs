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
		/// Both frames are passed through to the native registration call.
		/// </summary>
		public unsafe void UndistortDepth(Frame depth, Frame undistorted)
		{
			Module1.aec(Instance, depth, undistorted);
		}
	}
}
