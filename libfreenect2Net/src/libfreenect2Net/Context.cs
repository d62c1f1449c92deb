/*
 * Context wraps a native context created at construction and opens devices from it. Each open call
 * first asks for a packet pipeline built from the optional processors, then uses the overload with
 * or without a pipeline depending on whether one was returned. It then converts the native device
 * pointer to a shared Device wrapper.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using libfreenect2Net.Internals;

namespace libfreenect2Net
{
	public partial class Context : NativeContextBase
	{
		public static readonly int ColorFrameWidth = 1920;
		public static readonly int ColorFrameHeight = 1080;

		public static readonly int DepthFrameWidth = 512;
		public static readonly int DepthFrameHeight = 424;

		/// <summary>
		/// The base constructor throws ArgumentNullException if the native factory returns null.
		/// </summary>
		public unsafe Context()
			: base(Module1.NewFreenect2())
		{
		}

		public unsafe int EnumerateDevices()
		{
			return Module1.adk(Instance);
		}

		public unsafe Device OpenDevice(int deviceIndex, [Optional] ColorProcessor colorProcessor, [Optional] DepthProcessor depthProcessor)
		{
			var processor = Module1.GetPacketPipeline(colorProcessor, depthProcessor);

			// A null pipeline selects the overload without one, leaving the choice of pipeline to
			// the native side.
			libfreenect2.Freenect2Device* device = (processor == null) ? Module1.adn(Instance, deviceIndex) : Module1.adn(Instance, deviceIndex, processor);

			// A null pointer becomes null; otherwise the same Device wrapper is returned for a
			// pointer already wrapped.
			return (Device)device;
		}

		public unsafe Device OpenDefaultDevice([Optional] ColorProcessor colorProcessor, [Optional] DepthProcessor depthProcessor)
		{
			var processor = Module1.GetPacketPipeline(colorProcessor, depthProcessor);
			
			// Same pipeline choice as OpenDevice, without an index.
			libfreenect2.Freenect2Device* device = (processor == null) ? Module1.ado(Instance) : Module1.ado(Instance, processor);

			return (Device)device;
		}
	}
}
