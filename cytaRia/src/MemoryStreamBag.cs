using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace cytaRia
{
    /// <summary>
    /// Lends binary writers over memory streams that are reused after release.
    /// </summary>
    public static class MemoryStreamBag
    {
        /// <summary>
        /// The encoding of the lent writers; readers of their bytes use it too.
        /// </summary>
        public static readonly Encoding DefaultEncoding = new UTF8Encoding(false);

        static readonly ConcurrentBag<MemoryStream> streams = new ConcurrentBag<MemoryStream>();

        public static BinaryWriter AquireWriter()
        {
            MemoryStream stream;
            if (!streams.TryTake(out stream))
            {
                stream = new MemoryStream();
            }
            return new BinaryWriter(stream, DefaultEncoding, true);
        }

        /// <summary>
        /// Returns the bytes written and takes the writer's stream back; the writer must not be
        /// used afterwards.
        /// </summary>
        public static byte[] Release(BinaryWriter writer)
        {
            writer.Flush();
            var stream = (MemoryStream)writer.BaseStream;
            byte[] bytes = stream.ToArray();
            writer.Dispose();
            stream.SetLength(0);
            streams.Add(stream);
            return bytes;
        }
    }
}
