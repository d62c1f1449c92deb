using System;
using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using libfreenect2Net;

namespace cymeRo.Libfreenect2
{
    /// <summary>
    /// Enumerates the devices libfreenect2 finds, one video source per device index.
    /// </summary>
    internal sealed class Libfreenect2VideoSourceEnumerator : IVideoSourceEnumerator
    {
        private readonly object syncRoot = new object();

        private readonly Context context = new Context();

        private readonly IDictionary<int, Libfreenect2VideoSource> sourcesByIndex = new Dictionary<int, Libfreenect2VideoSource>();

        private volatile bool isDisposed;

        public bool IsDisposed
        {
            get { return this.isDisposed; }
        }

        public IEnumerable<IVideoSource> Enumerate()
        {
            lock (this.syncRoot)
            {
                if (this.isDisposed)
                    throw new ObjectDisposedException(GetType().Name);

                var result = new List<IVideoSource>();
                for (int i = 0, count = this.context.EnumerateDevices(); i < count; i++)
                {
                    Libfreenect2VideoSource source;
                    if (!this.sourcesByIndex.TryGetValue(i, out source))
                        this.sourcesByIndex[i] = source = new Libfreenect2VideoSource(this.context, i);
                    result.Add(source);
                }

                return result;
            }
        }

        public void Dispose()
        {
            lock (this.syncRoot)
            {
                foreach (var source in this.sourcesByIndex.Values)
                    source.Deinit();
                this.sourcesByIndex.Clear();

                this.context.Dispose();

                this.isDisposed = true;
            }
        }
    }
}
