using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Base.VideoSource;
using OpenNI;

namespace cymeRo.Xtion
{
    /// <summary>
    /// Enumerates the devices OpenNI finds, one video source per device path.
    /// </summary>
    internal sealed class XtionVideoSourceEnumerator : IVideoSourceEnumerator
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(XtionVideoSourceEnumerator));

        private readonly object syncRoot = new object();

        private readonly Context context = new Context();

        /// <summary>
        /// A source is kept for its device path while the enumerator lives; a source in error
        /// recovers by itself on its next Init.
        /// </summary>
        private readonly IDictionary<string, XtionVideoSource> sourcesByDevicePath = new Dictionary<string, XtionVideoSource>();

        private volatile bool isDisposed;

        /// <summary>
        /// The query the enumerator and every source find the device's nodes with: PrimeSense's.
        /// </summary>
        public static Query CreateQuery()
        {
            var query = new Query();
            query.SetVendor("PrimeSense");
            return query;
        }

        public bool IsDisposed
        {
            get { return this.isDisposed; }
        }

        public IEnumerable<IVideoSource> Enumerate()
        {
            lock (this.syncRoot)
            {
                if (this.isDisposed)
                    throw new ObjectDisposedException(trace.Name);

                var result = new List<IVideoSource>();
                using (var query = CreateQuery())
                {
                    // The device node's creation info is its USB device path.
                    foreach (NodeInfo deviceNodeInfo in this.context.EnumerateProductionTrees(NodeType.Device, query))
                    {
                        XtionVideoSource source;
                        if (!this.sourcesByDevicePath.TryGetValue(deviceNodeInfo.CreationInfo, out source))
                        {
                            source = new XtionVideoSource(deviceNodeInfo.CreationInfo);
                            this.sourcesByDevicePath[deviceNodeInfo.CreationInfo] = source;
                        }

                        result.Add(source);
                    }
                }

                return result;
            }
        }

        public void Dispose()
        {
            lock (this.syncRoot)
            {
                foreach (var source in this.sourcesByDevicePath.Values)
                    source.Dispose();
                this.sourcesByDevicePath.Clear();

                this.context.Dispose();

                this.isDisposed = true;
            }
        }
    }
}
