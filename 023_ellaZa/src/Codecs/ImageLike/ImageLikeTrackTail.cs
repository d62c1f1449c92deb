/*
 * Holds per-track timing statistics for image-like tracks, made of three StatisticalValue measures
 * and two integer gap counters, and converts them to and from bytes. ToBinary and FromBinary must
 * keep the same order: the three statistics, then the two ints, then the optional fields block.
 * Equality and hash codes cover every stored field plus the optional fields.
 */
using System.IO;
using System.Linq;
using cytaRia;
using zalleLixDepthSensorCalibration;

using zalleLixMath;
using ellaZa.Format;

namespace ellaZa.Codecs.ImageLike
{
	public sealed class ImageLikeTrackTail
	{
		private static readonly OptionalFieldsDescriptor<ImageLikeTrackTail> optionalFields;

		private StatisticalValue frameSyncLengthInSeconds;
		private StatisticalValue framesPerSecond;
		private StatisticalValue frameGapsPerSecond;
		private int longestFrameGap;
		private int totalFrameGaps;

		static ImageLikeTrackTail()
		{
			optionalFields = new OptionalFieldsDescriptor<ImageLikeTrackTail>();
		}

		public StatisticalValue FrameSyncLengthInSeconds 
		{ 
			get 
			{ 
				return this.frameSyncLengthInSeconds; 
			} 
			set 
			{ 
				this.frameSyncLengthInSeconds = value; 
			} 
		}

		public StatisticalValue FramesPerSecond 
		{ 
			get 
			{ 
				return this.framesPerSecond; 
			} 
			set 
			{ 
				this.framesPerSecond = value; 
				 
			} 
		}

		public StatisticalValue FrameGapsPerSecond 
		{ 
			get 
			{ 
				return this.frameGapsPerSecond; 
			} 
			set 
			{ 
				this.frameGapsPerSecond = value; 
				 
			} 
		}

		public int LongestFrameGap 
		{ 
			get 
			{ 
				return this.longestFrameGap; 
			} 
			set 
			{ 
				this.longestFrameGap = value; 
			} 
		}

		public int TotalFrameGaps 
		{ 
			get 
			{ 
				return this.totalFrameGaps; 
			} 
			set 
			{ 
				this.totalFrameGaps = value; 
			} 
		}

		public byte[] ToBinary()
		{
			using (var stream = new MemoryStream ())
			{
				using (var writer = new BinaryWriter (stream))
				{
					// This order must match the read order in FromBinary exactly, because these
					// five values carry no tags on the wire.
					writer.Write (this.frameSyncLengthInSeconds);
					writer.Write (this.framesPerSecond);
					writer.Write (this.frameGapsPerSecond);
					writer.Write (this.longestFrameGap);
					writer.Write (this.totalFrameGaps);

					// The optional fields follow the fixed fields, and their list ends with a zero
					// id.
					optionalFields.WriteFieldsOf (this, writer);
				}

				return stream.ToArray ();
			}
		}

		public void FromBinary(byte[] data)
		{
			using (var stream = new MemoryStream (data))
			{
				using (var reader = new BinaryReader (stream))
				{
					this.frameSyncLengthInSeconds = reader.ReadStatisticalValue ();
					this.framesPerSecond = reader.ReadStatisticalValue ();
					this.frameGapsPerSecond = reader.ReadStatisticalValue ();
					this.longestFrameGap = reader.ReadInt32 ();
					this.totalFrameGaps = reader.ReadInt32 ();

					// Data that ends right after totalFrameGaps is accepted, because ReadFieldsOf
					// treats end of stream as the end of the list.
					optionalFields.ReadFieldsOf (this, reader);
				}
			}
		}

		public override bool Equals(object obj)
		{
			// Only another ImageLikeTrackTail can be equal; null or any other type returns false.
			var other = obj as ImageLikeTrackTail;
			if (object.ReferenceEquals (other, null))
				return false;

			return this.frameSyncLengthInSeconds == other.frameSyncLengthInSeconds &&
						this.framesPerSecond == other.framesPerSecond &&
						this.frameGapsPerSecond == other.frameGapsPerSecond &&
						this.longestFrameGap == other.longestFrameGap &&
						this.totalFrameGaps == other.totalFrameGaps &&
						optionalFields.FieldsValuesAreEqual (this, other);
		}

		public override int GetHashCode()
		{
			// Each part is combined with XOR. The counters are used directly as their own hash
			// values.
			return this.frameSyncLengthInSeconds.GetHashCode () ^ 
						this.framesPerSecond.GetHashCode () ^
						this.frameGapsPerSecond.GetHashCode () ^
						this.longestFrameGap ^
						this.totalFrameGaps ^
						optionalFields.GetHashCodeOfFieldsValues (this);
		}
	}
}
