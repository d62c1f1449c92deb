/*
 * Declares P/Invoke bindings to the realsense2 native library for starting a sensor's frame stream
 * with a managed callback and reading an option's description, with native errors surfaced through
 * the Intel.RealSense error marshaler.
 */
using Intel.RealSense;
using System;
using System.Runtime.InteropServices;

namespace cymeRo.RealSense2
{
  #region Native Methods
  static class NativeApi
  {
    const string DLL_NAME = "realsense2";

    /// <summary>
    /// The caller must keep the on_frame delegate referenced while the sensor streams, or the
    /// garbage collector may reclaim it under the native pointer.
    /// </summary>
    [DllImport(/*dllname*/DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    static public extern void rs2_start(
      IntPtr/*rs2_sensor* */              sensor,
      [MarshalAs(UnmanagedType.FunctionPtr)] frame_callback on_frame,
      IntPtr                              user,
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Intel.RealSense.Helpers+ErrorMarshaler, Intel.RealSense, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")]
      out System.Object                   error);

    /// <summary>
    /// Raw import returning a native C string pointer, kept private so callers use the
    /// string-converting wrapper below.
    /// </summary>
    [DllImport(/*dllname*/DLL_NAME, EntryPoint = "rs2_get_option_description", CallingConvention = CallingConvention.Cdecl)]
    extern static IntPtr /*const char* */ _rs2_get_option_description(
      IntPtr /* const rs2_sensor* */      sensor,
      Option      option,
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Intel.RealSense.Helpers+ErrorMarshaler, Intel.RealSense, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")]
      out object                    error);

    static public string rs2_get_option_description(
    IntPtr /* const rs2_sensor* */      sensor,
    Option      option,
    out object                    error)
    {
      // Copies the ANSI C string into a managed string; a null pointer gives null.
      return Marshal.PtrToStringAnsi(_rs2_get_option_description(sensor, option, out error));
    }
  }
  #endregion
}
