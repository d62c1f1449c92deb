/*
 * Base for converters that turn raw frame bytes into encoded items. A derived class fills the
 * shared Extracted buffer from each frame; the base feeds that buffer either to a background
 * accumulator or to an encoder. Accumulation must happen before anything touches the encoder. The
 * first access to the encoder, whether through EncodeFrame or a header, tail or track-kind
 * property, takes the accumulated background, drops the accumulator and builds the encoder once.
 * An accumulator created after that point is never passed to an encoder.
 */
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Compression;
using ellaZa.Contracts;
using ellaZa.Format;

namespace ellaZa.Migration
{
    internal abstract class ItemConverterBase : IItemConverter
    {
        private readonly Rect sourceRect;
        private readonly int stride;
        /// <summary>
        /// Sized by the derived class and overwritten by every extraction.
        /// </summary>
        private readonly byte[] extracted;
        /// <summary>
        /// Allocated lazily with the same length as extracted, and kept once created.
        /// </summary>
        private byte[] encoded;
        private readonly CompressionOptions compression;

        protected Rect SourceRect
        {
            get { return sourceRect; }
        }

        protected int Stride
        {
            get { return stride; }
        }

        protected byte[] Extracted
        {
            get { return extracted; }
        }

        /// <summary>
        /// Creates the accumulator on first use, whereas the plain property below may be null.
        /// </summary>
        protected IBackgroundAccumulator SafeBackgroundAccumulator
        {
            get
            {
                EnsureBackgroundAccumulatorIsCreated();
                return BackgroundAccumulator;
            }
        }

        protected IBackgroundAccumulator BackgroundAccumulator { get; private set; }

        protected IImageLikeItemEncoder SafeEncoder
        {
            get
            {
                EnsureEncoderIsCreated();
                return Encoder;
            }
        }

        protected IImageLikeItemEncoder Encoder { get; private set; }

        public CompressionOptions Compression
        {
            get { return compression; }
        }

        protected ItemConverterBase(Rect sourceRect, int stride, int bufferSizeInBytes, CompressionOptions compression)
        {
            this.sourceRect = sourceRect;
            this.stride = stride;
            extracted = new byte[bufferSizeInBytes];
            this.compression = compression;
        }

        private void EnsureBackgroundAccumulatorIsCreated()
        {
            if ((BackgroundAccumulator != null))
                return;
            BackgroundAccumulator = CreateBackgroundAccumulator();
        }

        protected abstract IBackgroundAccumulator CreateBackgroundAccumulator();

        private void EnsureEncoderIsCreated()
        {
            if ((Encoder != null))
                return;
            // With no prior accumulation the encoder gets BackgroundData.Empty.
            BackgroundData background = BackgroundData.Empty;
            if ((BackgroundAccumulator != null))
            {
                background = BackgroundAccumulator.GetResult();
                // Cleared so the background is taken only once; the encoder keeps what it was
                // given.
                BackgroundAccumulator = null;
            }
            Encoder = CreateEncoder(background);
            // Keeps an array already handed out by EncodedFrameData, so callers holding it still
            // see encoded output.
            encoded = encoded ?? new byte[extracted.Length];
        }

        protected abstract IImageLikeItemEncoder CreateEncoder(BackgroundData background);

        public TrackKind TrackKind
        {
            get { return SafeEncoder.TrackKind; }
        }

        public ItemHeader EncodedHeader
        {
            get { return SafeEncoder.EncodedHeader; }
        }

        public ItemTail EncodedTail
        {
            get { return SafeEncoder.EncodedTail; }
        }

        public byte[] EncodedFrameData
        {
            // May allocate before the encoder exists; EnsureEncoderIsCreated then reuses the same
            // array.
            get { return encoded ?? (encoded = new byte[extracted.Length]); }
        }

        public virtual int EncodeFrame(byte[] frameData)
        {
            ExtractItemData(frameData);
            // SafeEncoder is evaluated before the arguments, so encoded is already allocated when
            // it is passed. The return value is whatever EncodeItem reports.
            return SafeEncoder.EncodeItem(extracted, extracted.Length, encoded);
        }

        public virtual void AccumulateBackground(byte[] frameData)
        {
            ExtractItemData(frameData);
            // Passes the shared buffer, which the next extraction overwrites.
            SafeBackgroundAccumulator.Add(extracted);
        }

        protected abstract void ExtractItemData(byte[] frameData);
    }
}
