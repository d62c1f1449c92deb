using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixMath;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bayer;
using ellaZa.Codecs.ImageLike.Color.Bitmap;
using ellaZa.Codecs.ImageLike.Color.BayerJpeg;
using ellaZa.Codecs.ImageLike.Color.Yuv;
using ellaZa.Codecs.ImageLike.Color.Jpeg;
using ellaZa.Codecs.ImageLike.Depth;
using ellaZa.Format;
using ellaZa.Properties;

namespace ellaZa.Player
{
    internal partial class VideoChannelFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoChannelFactory" /> class.
        /// </summary>
        public VideoChannelFactory(IJpegDecompressorFactory jpegDecompressorFactory)
        {
            // Maps each stream type id to its channel creator. Several ids share one creator
            // because they decode the same way. Ids must be unique, or the initializer throws
            // ArgumentException.
            creators = new Dictionary<short, Func<int, int, IItemHeaderReadonly, IDataReadonly, VideoChannel>>
                           {
                               {299, CreateDepthChannel},
                               {298, CreateDepthChannel},
                               {294, CreateDepthChannel},
                               {293, CreateDepthChannel},
                               {155, CreateBitmapChannel},
                               {154, CreateBitmapChannel},
                               {153, CreateBitmapChannel},
                               {177, CreateBayerChannel},
                               {176, CreateBayerChannel},
                               {173, CreateBayerChannel},
                               {88, CreateYuvChannel},
                               {187, CreateYuvChannel},
                               {183, CreateYuvChannel},
                           };

            // JPEG-based types are registered only when a decompressor factory is given. Without
            // one, ids 171 and 166 count as unsupported rather than failing later while decoding.
            if (jpegDecompressorFactory != null)
            {
                // The lambda captures the factory, so it fits the common four-argument creator
                // signature.
                creators.Add(171, (track, item, head, tail) => CreateBayerJpegChannel(track, item, head, tail, jpegDecompressorFactory));
                creators.Add(166, (track, item, head, tail) => CreateJpegChannel(track, item, head, tail, jpegDecompressorFactory));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the item specified by the item type identifier is supported.
        /// </summary>
        public bool IsSupportedItemType(short itemTypeId)
        {
            // Keys.Contains on a dictionary key collection is a hash lookup, giving the same
            // answer that CreateChannel's TryGetValue uses.
            return creators.Keys.Contains(itemTypeId);
        }

        /// <summary>
        /// Creates a channel decoding the item defined by the specified header and forming the channel's data.
        /// </summary>
        /// <param name="trackIndex">Zero-based index of the track containing the item.</param>
        /// <param name="itemIndex">Zero-based index of the item.</param>
        /// <param name="header">Header of the item.</param>
        /// <param name="tail">Tail of the item.</param>
        /// <returns>
        /// Video channel.
        /// </returns>
        public VideoChannel CreateChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail)
        {
            Func<int, int, IItemHeaderReadonly, IDataReadonly, VideoChannel> creator;
            // An unknown type id throws NotSupportedException, which carries the id. Callers can
            // test first with IsSupportedItemType to avoid the exception.
            if (!creators.TryGetValue(header.TypeId, out creator))
            {
                throw new NotSupportedException(string.Format(Resources.ItemTypeNotSupported, header.TypeId));
            }
            return creator(trackIndex, itemIndex, header, tail);
        }

        /// <summary>
        /// Dictionary with creators. Each creator can create <see cref="VideoChannel"/> for certain item type identifier.
        /// </summary>
        private readonly Dictionary<short, Func<int, int, IItemHeaderReadonly, IDataReadonly, VideoChannel>> creators;
    }
}
