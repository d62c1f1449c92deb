using System;

/// <summary>
/// Stand-in for the native half of this C++/CLI assembly: the module functions through which the
/// decompiled wrapper calls libfreenect2 (adk: Freenect2::enumerateDevices, adn/ado: openDevice and
/// openDefaultDevice, aea: ~Registration, aec: Registration::undistortDepth). Their native bodies are
/// gone, so each reports that libfreenect2 is not available, as a machine without the library does.
/// </summary>
internal static unsafe class Module1
{
	private static Exception NotAvailable()
	{
		return new DllNotFoundException("libfreenect2 not available");
	}

	internal static libfreenect2.Freenect2* NewFreenect2() => throw NotAvailable();

	internal static void DeleteFreenect2(libfreenect2.Freenect2* instance) => throw NotAvailable();

	internal static int adk(libfreenect2.Freenect2* instance) => throw NotAvailable();

	/// <summary>
	/// No processor can be chosen but the default, so no pipeline is made and the native library
	/// picks its own.
	/// </summary>
	internal static libfreenect2.PacketPipeline* GetPacketPipeline(libfreenect2Net.ColorProcessor colorProcessor, libfreenect2Net.DepthProcessor depthProcessor) => null;

	internal static libfreenect2.Freenect2Device* adn(libfreenect2.Freenect2* instance, int deviceIndex) => throw NotAvailable();

	internal static libfreenect2.Freenect2Device* adn(libfreenect2.Freenect2* instance, int deviceIndex, libfreenect2.PacketPipeline* pipeline) => throw NotAvailable();

	internal static libfreenect2.Freenect2Device* ado(libfreenect2.Freenect2* instance) => throw NotAvailable();

	internal static libfreenect2.Freenect2Device* ado(libfreenect2.Freenect2* instance, libfreenect2.PacketPipeline* pipeline) => throw NotAvailable();

	internal static void DeleteDevice(libfreenect2.Freenect2Device* instance) => throw NotAvailable();

	internal static void DeleteFrame(libfreenect2.Frame* instance) => throw NotAvailable();

	internal static void aea(libfreenect2.Registration* instance) => throw NotAvailable();

	internal static void aec(libfreenect2.Registration* instance, libfreenect2Net.Frame depth, libfreenect2Net.Frame undistorted) => throw NotAvailable();

	internal static void delete(void* pointer, ulong size) => throw NotAvailable();
}
