/*
 * Stores per-item capture statistics: three StatisticalValue rates and four counts for bad frames
 * and frame gaps. ToBinary writes the seven values in a fixed order and then the optional fields.
 * FromBinary reads them back in that same order, so the two methods must change together. Equals
 * compares all seven values plus the optional fields, and GetHashCode XORs the same values, so
 * equal tails get equal hashes.
 */
using System.IO;
using zalleLixMath;

namespace ellaZa.Codecs.ImageLike
{
    public sealed class ImageLikeItemTail : IImageLikeItemTailReadonly
    {
        private StatisticalValue framesPerSecond;
        private StatisticalValue badFramesPerSecond;
        private StatisticalValue frameGapsPerSecond;
        private int longestBadFramesSegment;
        private int longestFrameGap;
        private int totalBadFrames;
        private int totalFrameGaps;

        /// <summary>
        /// Shared by all tails; this class registers no fields on it.
        /// </summary>
        private static readonly OptionalFieldsDescriptor<ImageLikeItemTail> optionalFields =
            new OptionalFieldsDescriptor<ImageLikeItemTail>();

        /// <summary>
        /// The properties store values as given, with no range checks; negative counts are
        /// accepted.
        /// </summary>
        public StatisticalValue FramesPerSecond
        {
            get
            {
                return framesPerSecond;
            }
            set
            {
                framesPerSecond = value;
            }
        }

        public StatisticalValue BadFramesPerSecond
        {
            get
            {
                return badFramesPerSecond;
            }
            set
            {
                badFramesPerSecond = value;
            }
        }

        public StatisticalValue FrameGapsPerSecond
        {
            get
            {
                return frameGapsPerSecond;
            }
            set
            {
                frameGapsPerSecond = value;
            }
        }

        public int LongestBadFramesSegment
        {
            get
            {
                return longestBadFramesSegment;
            }
            set
            {
                longestBadFramesSegment = value;
            }
        }

        /// <summary>
        /// Backed by longestFrameGap, the field the serializer and equality use.
        /// </summary>
        public int LongestFramesGap
        {
            get
            {
                return longestFrameGap;
            }
            set
            {
                longestFrameGap = value;
            }
        }

        public int TotalBadFrames
        {
            get
            {
                return totalBadFrames;
            }
            set
            {
                totalBadFrames = value;
            }
        }

        public int TotalFrameGaps
        {
            get
            {
                return (totalFrameGaps);
            }
            set
            {
                totalFrameGaps = value;
            }
        }

        internal byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // The three rates come first; FromBinary reads them with ReadStatisticalValue
                    // in this order.
                    bw.Write(framesPerSecond);
                    bw.Write(badFramesPerSecond);
                    bw.Write(frameGapsPerSecond);
                    // Four 4-byte counts follow, 16 bytes, before any optional fields.
                    bw.Write(longestBadFramesSegment);
                    bw.Write(longestFrameGap);
                    bw.Write(totalBadFrames);
                    bw.Write(totalFrameGaps);

                    optionalFields.WriteFieldsOf(this, bw);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Data must not be null: MemoryStream rejects it, and the decoders call this only with
        /// non-empty data. Data too short for the fixed part fails once a read runs past the end.
        /// </summary>
        internal void FromBinary(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var br = new BinaryReader(ms))
            {
                framesPerSecond = br.ReadStatisticalValue();
                badFramesPerSecond = br.ReadStatisticalValue();
                frameGapsPerSecond = br.ReadStatisticalValue();
                longestBadFramesSegment = br.ReadInt32();
                longestFrameGap = br.ReadInt32();
                totalBadFrames = br.ReadInt32();
                totalFrameGaps = br.ReadInt32();
                optionalFields.ReadFieldsOf(this, br);
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ImageLikeItemTail;
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            // Every fixed field written by ToBinary takes part, followed by the optional fields.
            return
                this.framesPerSecond == other.framesPerSecond &&
                this.badFramesPerSecond == other.badFramesPerSecond &&
                this.frameGapsPerSecond == other.frameGapsPerSecond &&
                this.longestBadFramesSegment == other.longestBadFramesSegment &&
                this.longestFrameGap == other.longestFrameGap &&
                this.totalBadFrames == other.totalBadFrames &&
                this.totalFrameGaps == other.totalFrameGaps &&
                optionalFields.FieldsValuesAreEqual(this, other);
        }

        public override int GetHashCode()
        {
            // XOR lets equal counts cancel: totalBadFrames 5 and totalFrameGaps 5 contribute 0
            // together, so unequal tails may share a hash.
            return framesPerSecond.GetHashCode() ^
                badFramesPerSecond.GetHashCode() ^
                frameGapsPerSecond.GetHashCode() ^
                longestBadFramesSegment ^
                longestFrameGap ^
                totalBadFrames ^
                totalFrameGaps ^
                optionalFields.GetHashCodeOfFieldsValues(this);
        }
    }
}
