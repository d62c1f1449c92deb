/*
 * Contract for one camera-area converter: feed background frames first, then encode each frame and
 * expose its header, tail and bytes.
 */
using ellaZa.Format;

namespace ellaZa.Migration
{
    internal interface IItemConverter
    {
        TrackKind TrackKind { get; }

        ItemHeader EncodedHeader { get; }

        ItemTail EncodedTail { get; }

        byte[] EncodedFrameData { get; }

        int EncodeFrame(byte[] frameData);

        void AccumulateBackground(byte[] frameData);
    }
}
