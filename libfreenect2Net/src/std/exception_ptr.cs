/*
 * Opaque holder of a native exception pointer whose copy and destroy operations go to native
 * helpers through raw pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass]
	internal struct exception_ptr
	{
		private long _data;

		[SpecialName]
		public static unsafe void CopyPointer(exception_ptr* destination, exception_ptr* source)
		{
			// Both arguments must point at exception_ptr storage; the helper fills in the
			// destination from the source.
			Module1.__ExceptionPtrCopy((void*)destination, (void*)source);
		}

		[SpecialName]
		public static unsafe void DestroyPointer(exception_ptr* pointer)
		{
			Module1.__ExceptionPtrDestroy((void*)pointer);
		}
	}
}
