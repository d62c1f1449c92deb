using System;
using System.Runtime.InteropServices;
using System.Threading;
using libfreenect2Net;

/// <summary>
/// Stand-in for the native half of this C++/CLI assembly: the module functions through which the
/// decompiled wrapper calls libfreenect2 (adk: Freenect2::enumerateDevices, adn/ado: openDevice and
/// openDefaultDevice, aea: ~Registration, aec: Registration::undistortDepth, and the device, frame,
/// listener and registration calls of the wrapper's members). Their native bodies are gone; in their
/// place one Kinect v2 is simulated, as the Kinect SDK's stand-in simulates one: enumeration lists it,
/// opening opens it (opening it again gives the same device), and once started it hands its listeners,
/// every 33 ms, a colour frame (1920x1080 BGRX: eight bars moving 8 pixels a frame), an IR frame and a
/// depth frame (512x424 float; depth in millimetres, 500 to 4499, rising across the width and moving
/// 40 mm a frame), computed from the frame number and pixel position. Its cameras are ideal pinholes
/// (no lens distortion, so undistorting a depth frame copies it), the colour camera 52 mm to the side
/// of the depth camera. Native objects live in unmanaged memory; a listener adapter or registration
/// keeps its managed part through a GCHandle.
/// </summary>
internal static unsafe class Module1
{
	private const int FrameIntervalMs = 33;

	private const float ColorCameraOffsetMm = 52;

	private static readonly IrCameraParams IrParams = new IrCameraParams { Fx = 365.5f, Fy = 365.5f, Cx = 256f, Cy = 212f };

	private static readonly ColorCameraParams ColorParams = new ColorCameraParams { Fx = 1081.37f, Fy = 1081.37f, Cx = 959.5f, Cy = 539.5f };

	/// <summary>
	/// White, yellow, cyan, green, magenta, red, blue, black: BGRX pixels read as one little-endian
	/// number, 0xXXRRGGBB.
	/// </summary>
	private static readonly uint[] Bars = { 0xFFEBEBEB, 0xFFEBEB10, 0xFF10EBEB, 0xFF10EB10, 0xFFEB10EB, 0xFFEB1010, 0xFF1010EB, 0xFF101010 };

	private static readonly object syncRoot = new object();

	private static libfreenect2.Freenect2Device* device;

	private static FrameListenerAdapter* colorListener;

	private static FrameListenerAdapter* irAndDepthListener;

	private static Thread frameThread;

	private static uint frameNumber;

	internal static libfreenect2.Freenect2* NewFreenect2() => (libfreenect2.Freenect2*)Marshal.AllocHGlobal(sizeof(libfreenect2.Freenect2));

	internal static void DeleteFreenect2(libfreenect2.Freenect2* instance) => Marshal.FreeHGlobal((IntPtr)instance);

	/// <summary>
	/// The one simulated Kinect v2.
	/// </summary>
	internal static int adk(libfreenect2.Freenect2* instance) => 1;

	/// <summary>
	/// No processor can be chosen but the default, so no pipeline is made and the native library
	/// picks its own.
	/// </summary>
	internal static libfreenect2.PacketPipeline* GetPacketPipeline(libfreenect2Net.ColorProcessor colorProcessor, libfreenect2Net.DepthProcessor depthProcessor) => null;

	/// <summary>
	/// An index out of range gives no device; the open device is given again, as libfreenect2 does.
	/// </summary>
	internal static libfreenect2.Freenect2Device* adn(libfreenect2.Freenect2* instance, int deviceIndex)
	{
		if (deviceIndex != 0)
		{
			return null;
		}

		lock (syncRoot)
		{
			if (device == null)
			{
				device = (libfreenect2.Freenect2Device*)Marshal.AllocHGlobal(sizeof(libfreenect2.Freenect2Device));
			}

			return device;
		}
	}

	internal static libfreenect2.Freenect2Device* adn(libfreenect2.Freenect2* instance, int deviceIndex, libfreenect2.PacketPipeline* pipeline) => adn(instance, deviceIndex);

	internal static libfreenect2.Freenect2Device* ado(libfreenect2.Freenect2* instance) => adn(instance, 0);

	internal static libfreenect2.Freenect2Device* ado(libfreenect2.Freenect2* instance, libfreenect2.PacketPipeline* pipeline) => adn(instance, 0);

	/// <summary>
	/// As the native destructor, closes the device first.
	/// </summary>
	internal static void DeleteDevice(libfreenect2.Freenect2Device* instance)
	{
		Close(instance);
		lock (syncRoot)
		{
			if (device == instance)
			{
				device = null;
			}
		}

		Marshal.FreeHGlobal((IntPtr)instance);
	}

	internal static bool Start(libfreenect2.Freenect2Device* instance)
	{
		lock (syncRoot)
		{
			if (instance != device || frameThread != null)
			{
				return false;
			}

			frameThread = new Thread(FrameLoop) { IsBackground = true, Name = "Simulated Kinect v2 frames" };
			frameThread.Start();
			return true;
		}
	}

	/// <summary>
	/// Waits for the frame thread to end, unless a listener stops the device from that thread.
	/// </summary>
	internal static bool Stop(libfreenect2.Freenect2Device* instance)
	{
		Thread thread;
		lock (syncRoot)
		{
			thread = frameThread;
			if (instance != device || thread == null)
			{
				return false;
			}

			frameThread = null;
		}

		if (thread != Thread.CurrentThread)
		{
			thread.Join();
		}

		return true;
	}

	internal static bool Close(libfreenect2.Freenect2Device* instance)
	{
		Stop(instance);
		return true;
	}

	internal static IrCameraParams GetIrCameraParams(libfreenect2.Freenect2Device* instance) => IrParams;

	internal static ColorCameraParams GetColorCameraParams(libfreenect2.Freenect2Device* instance) => ColorParams;

	internal static void SetColorFrameListener(libfreenect2.Freenect2Device* instance, FrameListenerAdapter* listener)
	{
		lock (syncRoot)
		{
			colorListener = listener;
		}
	}

	internal static void SetIrAndDepthFrameListener(libfreenect2.Freenect2Device* instance, FrameListenerAdapter* listener)
	{
		lock (syncRoot)
		{
			irAndDepthListener = listener;
		}
	}

	internal static FrameListenerAdapter* NewFrameListenerAdapter(Action<FrameType, libfreenect2Net.Frame> listener)
	{
		var adapter = (FrameListenerAdapter*)Marshal.AllocHGlobal(sizeof(FrameListenerAdapter));
		adapter->Listener = GCHandle.ToIntPtr(GCHandle.Alloc(listener));
		return adapter;
	}

	internal static void DeleteFrameListenerAdapter(FrameListenerAdapter* adapter)
	{
		if (adapter != null)
		{
			GCHandle.FromIntPtr(adapter->Listener).Free();
			Marshal.FreeHGlobal((IntPtr)adapter);
		}
	}

	/// <summary>
	/// FrameListenerAdapter::onNewFrame: the managed listener takes the frame and owns it.
	/// </summary>
	private static void OnNewFrame(FrameListenerAdapter* adapter, FrameType type, libfreenect2.Frame* frame)
	{
		((Action<FrameType, libfreenect2Net.Frame>)GCHandle.FromIntPtr(adapter->Listener).Target)(type, (libfreenect2Net.Frame)frame);
	}

	internal static libfreenect2.Frame* NewFrame(int width, int height, int bytesPerPixel)
	{
		var frame = (libfreenect2.Frame*)Marshal.AllocHGlobal(sizeof(libfreenect2.Frame));
		*frame = new libfreenect2.Frame
		{
			width = (nuint)width,
			height = (nuint)height,
			bytes_per_pixel = (nuint)bytesPerPixel,
			data = (byte*)Marshal.AllocHGlobal(width * height * bytesPerPixel)
		};
		return frame;
	}

	internal static void DeleteFrame(libfreenect2.Frame* instance)
	{
		Marshal.FreeHGlobal((IntPtr)instance->data);
		Marshal.FreeHGlobal((IntPtr)instance);
	}

	/// <summary>
	/// One frame of each kind per interval to the listeners set, till the device is stopped.
	/// </summary>
	private static void FrameLoop()
	{
		while (true)
		{
			Thread.Sleep(FrameIntervalMs);
			uint n;
			FrameListenerAdapter* color, irAndDepth;
			lock (syncRoot)
			{
				if (frameThread != Thread.CurrentThread)
				{
					return;
				}

				n = ++frameNumber;
				color = colorListener;
				irAndDepth = irAndDepthListener;
			}

			if (color != null)
			{
				OnNewFrame(color, FrameType.Color, NewSimulatedFrame(Context.ColorFrameWidth, Context.ColorFrameHeight, libfreenect2.Frame.Format.BGRX, n,
					x => Bars[(int)((x + n * 8L) % Context.ColorFrameWidth * 8 / Context.ColorFrameWidth)]));
			}

			if (irAndDepth != null)
			{
				OnNewFrame(irAndDepth, FrameType.Ir, NewSimulatedFrame(Context.DepthFrameWidth, Context.DepthFrameHeight, libfreenect2.Frame.Format.Float, n,
					x => Bits(65535f * 500 / Depth(x, n))));
				OnNewFrame(irAndDepth, FrameType.Depth, NewSimulatedFrame(Context.DepthFrameWidth, Context.DepthFrameHeight, libfreenect2.Frame.Format.Float, n,
					x => Bits(Depth(x, n))));
			}
		}
	}

	private static int Depth(int x, uint frame) => 500 + (int)((x * 4000L / Context.DepthFrameWidth + frame * 40L) % 4000);

	private static uint Bits(float value) => *(uint*)&value;

	/// <summary>
	/// A frame of 4-byte pixels whose every row is the given pixels of its columns.
	/// </summary>
	private static libfreenect2.Frame* NewSimulatedFrame(int width, int height, libfreenect2.Frame.Format format, uint n, Func<int, uint> pixel)
	{
		libfreenect2.Frame* frame = NewFrame(width, height, 4);
		frame->format = format;
		frame->sequence = n;
		frame->timestamp = n * FrameIntervalMs * 10;
		var row = (uint*)frame->data;
		for (int x = 0; x < width; x++)
		{
			row[x] = pixel(x);
		}

		for (int y = 1; y < height; y++)
		{
			Buffer.MemoryCopy(row, row + y * width, width * 4, width * 4);
		}

		return frame;
	}

	internal static libfreenect2.Registration* NewRegistration(IrCameraParams depth, ColorCameraParams color)
	{
		var registration = (libfreenect2.Registration*)Marshal.AllocHGlobal(sizeof(libfreenect2.Registration));
		*(IntPtr*)registration = GCHandle.ToIntPtr(GCHandle.Alloc(Tuple.Create(depth, color)));
		return registration;
	}

	internal static void aea(libfreenect2.Registration* instance) => GCHandle.FromIntPtr(*(IntPtr*)instance).Free();

	internal static void delete(void* pointer, ulong size) => Marshal.FreeHGlobal((IntPtr)pointer);

	/// <summary>
	/// The depth camera's ray through the pixel centre, dz millimetres out, seen by the colour camera
	/// beside it.
	/// </summary>
	internal static void RegistrationApply(libfreenect2.Registration* instance, int dx, int dy, float dz, out float cx, out float cy)
	{
		var cameras = (Tuple<IrCameraParams, ColorCameraParams>)GCHandle.FromIntPtr(*(IntPtr*)instance).Target;
		IrCameraParams depth = cameras.Item1;
		ColorCameraParams color = cameras.Item2;
		float x = (dx + 0.5f - depth.Cx) / depth.Fx * dz, y = (dy + 0.5f - depth.Cy) / depth.Fy * dz;
		cx = color.Cx + color.Fx * (x + ColorCameraOffsetMm) / dz;
		cy = color.Cy + color.Fy * y / dz;
	}

	/// <summary>
	/// Without lens distortion the undistorted depth frame is the depth frame.
	/// </summary>
	internal static void aec(libfreenect2.Registration* instance, libfreenect2Net.Frame depth, libfreenect2Net.Frame undistorted)
	{
		long size = (long)depth.Width * depth.Height * sizeof(float);
		Buffer.MemoryCopy((void*)depth.Data, (void*)undistorted.Data, size, size);
	}
}
