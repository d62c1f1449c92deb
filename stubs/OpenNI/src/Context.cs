// Stand-in for the OpenNI 1.x .NET wrapper (Context, node enumeration, queries, errors): only the members cymeRo.Xtion
// calls. No native OpenNI is loaded. The context reports one simulated ASUS Xtion (the depth-only model: a device
// node and a depth node, no image node) whose depth frames the stand-in generates (see Generators.cs), so the
// part's enumerate/open/stream path runs without a camera.
using System;
using System.Collections.Generic;

namespace OpenNI
{
    public class Context : IDisposable
    {
        /// <summary>
        /// The USB device path of the simulated Xtion (PrimeSense vendor id, the depth-only product id).
        /// </summary>
        private const string SimulatedDevicePath = @"\\?\usb#vid_1d27&pid_0600#simulated";

        /// <summary>
        /// Never raised: the simulated device is never unplugged.
        /// </summary>
        public event EventHandler<ErrorStateEventArgs> ErrorStateChanged;

        public IEnumerable<NodeInfo> EnumerateProductionTrees(NodeType type, Query query)
        {
            return type == NodeType.Image ? new NodeInfo[0] : new[] { new NodeInfo(type, SimulatedDevicePath) };
        }

        /// <summary>
        /// Only depth nodes are offered by the simulated device.
        /// </summary>
        public ProductionNode CreateProductionTree(NodeInfo nodeInfo)
        {
            return new DepthGenerator();
        }

        /// <summary>
        /// Waits for the node's next frame (one frame period) and makes it current.
        /// </summary>
        public void WaitOneUpdateAll(ProductionNode node)
        {
            ((MapGenerator)node).WaitForNextFrame();
        }

        public void Dispose()
        {
        }
    }

    public enum NodeType
    {
        Device = 1,
        Depth = 2,
        Image = 3,
    }

    public class NodeInfo
    {
        private readonly NodeType type;

        internal NodeInfo(NodeType type, string creationInfo)
        {
            this.type = type;
            CreationInfo = creationInfo;
        }

        /// <summary>
        /// For the device node: the device's USB path.
        /// </summary>
        public string CreationInfo { get; private set; }

        /// <summary>
        /// The tree's description, which names the device path it is created on.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: PrimeSense/SensorV2 ({1})", this.type, CreationInfo);
        }
    }

    public class Query : IDisposable
    {
        public void SetVendor(string vendor)
        {
        }

        public void Dispose()
        {
        }
    }

    public class StatusException : Exception
    {
    }

    public class ErrorStateEventArgs : EventArgs
    {
        public string CurrentError { get; private set; }
    }
}
