/*
 * Holds several image-pipeline helpers that do not call each other. BayerFrameConverter demosaics
 * a locked raw frame into a BGR image using a routine picked once from the Bayer pattern.
 * FrameProcessor converts incoming frames, latches the first valid bitmap layout and feeds only
 * matching frames to a pixel context, whose output pair it later encodes. BandTable maps
 * depth-image values to track kinds through fixed inclusive ranges, and PatternSettings carries
 * Bayer pattern and quality metadata with binary round-tripping. FrameMatcher compares packed or
 * planar YUV frames to a reference within tolerances, stamps matching pixel groups with marker
 * values and reports the fraction that matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using zalleLixMath;
using zalleLixSkeletonModels;

internal sealed class BayerFrameConverter : IBitmapSource
{
#pragma warning disable 169
	private readonly int sourceSize;
	private readonly ImageSource destination;
	private readonly int width;
	private readonly int height;
#pragma warning restore 169
	private readonly Action<byte[], byte[]> converter;

	/// <summary>
	/// The routine is chosen here once, so an unsupported pattern fails at construction rather than
	/// on the first frame.
	/// </summary>
	public BayerFrameConverter(IFrameMetadata descriptor, BayerPattern pattern)
	{
		sourceSize = descriptor.GetStride();
		width = descriptor.GetWidth();
		height = descriptor.GetHeight();
		destination = new ImageSource(width, height, (BitmapFormat)34);
		switch (pattern)
		{
			case BayerPattern.Rggb:
				converter = convertFromRggb;
				break;
			case BayerPattern.Grbg:
				converter = convertFromGrbg;
				break;
			default:
				throw new NotSupportedException($@"{nameof(BayerPattern)} is not supported: {pattern}");
		}
	}

	/// <summary>
	/// Each call allocates a new buffer sized by the descriptor's stride, which is the byte count
	/// SetBuffer expects as input.
	/// </summary>
	public IBufferFrame GetBufferFrame() => new SharedFrameBuffer(sourceSize);

	/// <summary>
	/// Reports the format of the output image, and the converters use its bytes per pixel when
	/// writing.
	/// </summary>
	public BitmapFormat SourceFormat => destination.GetBitmapInfo().Format;

	public IBitmapFrame GetBitmapFrame() => destination;

	/// <summary>
	/// Both buffers come from GetBuffer calls and each is paired with an Unlock in a finally block.
	/// The destination is released before the source, so both are released even when conversion
	/// throws.
	/// </summary>
	public void SetBuffer(IBufferFrame sourceAndDestination)
	{
		byte[] arrayOfSource = sourceAndDestination.GetBuffer();
		try
		{
			byte[] arrayOfDestination = destination.GetBuffer();
			try
			{
				converter(arrayOfSource, arrayOfDestination);
			}
			finally
			{
				destination.Unlock();
			}
		}
		finally
		{
			sourceAndDestination.Unlock();
		}
	}

	private void convertFromGrbg(byte[] source, byte[] dest)
	{
		ImageConverters.BayerGrbgToBgr(source, width, height, dest, SourceFormat.BytesPerPixel());
	}

	private void convertFromRggb(byte[] source, byte[] dest)
	{
		ImageConverters.BayerRggbToBgr(source, width, height, dest, SourceFormat.BytesPerPixel());
	}
}


/// <summary>
/// Process fills readingBuffer and the pixel context, and GetConvertedBuffer reuses readingBuffer
/// for encoding, so the two calls share that buffer and should not overlap.
/// </summary>
internal sealed class FrameProcessor : IIndexedImage
{
	private readonly byte[] readingBuffer;
	private readonly IBitmapEncoder encoder;
	private readonly IBitmapConverter converter;
	private readonly FormattedPixelBuffer context;
	private BitmapInfo previousInfo;
	private readonly int readingBufferSize;

	public FrameProcessor(int bufferSize, IBitmapConverter bitmapConverter, IBitmapEncoder bitmapEncoder)
	{
		readingBufferSize = bufferSize;
		readingBuffer = new byte[bufferSize];
		converter = bitmapConverter;
		encoder = bitmapEncoder;
		context = new FormattedPixelBuffer(bufferSize, bitmapConverter.GetTargetFormat());
	}

	private static readonly TraceWriter tracer =
		new TraceWriter($@"{nameof(FrameProcessor)}");

	/// <summary>
	/// Returns the buffer size given at construction, not a frame counter.
	/// </summary>
	public int GetIndex() => readingBufferSize;

	public void Process(byte[] buffer)
	{
		try
		{
			// A frame is accepted only when conversion fills the whole reading buffer and yields a
			// positive size in the converter's target format.
			if (converter.Convert(buffer, 0, buffer.Length, readingBuffer, out BitmapInfo info) == readingBuffer.Length && isValid(info))
			{
				// The first accepted frame fixes the layout that all later frames must match.
				if (!isValid(previousInfo))
				{
					previousInfo = info;
				}
				// Width, height, format and stride must all equal the latched layout, so a
				// resolution change after the first frame is logged and dropped rather than
				// processed.
				if (isSameFormat(previousInfo, info))
				{
					context.Process(readingBuffer);
				}
				else
				{
					tracer.Warning($@"Image info doesn't match context.");
				}
			}
			else
			{
				tracer.Warning($@"Frame cannot be read.");
			}
		}
		catch (Exception e)
		{
			tracer.Warning(e, $@"Frame cannot be read.");
		}
	}

	public ByteArrayPair GetConvertedBuffer()
	{
		ByteArrayPair converted = context.GetConvertedBuffer();
		// Both halves of the pair are encoded with the same latched layout.
		return new ByteArrayPair(getFrameFromBuffer(converted.First), getFrameFromBuffer(converted.Second));
	}

	private byte[] getFrameFromBuffer(byte[] buffer)
	{
		try
		{
			if (isValid(previousInfo))
			{
				// Encodes at quality 100 into the shared reading buffer. Take copies the result
				// out because the next encode overwrites that buffer.
				int sizeOfResult = encoder.Encode(buffer, buffer.Length, previousInfo, 100, readingBuffer);
				return readingBuffer.Take(sizeOfResult).ToArray();
			}
			tracer.Warning($@"Format isn't known.");
		}
		catch (Exception e)
		{
			tracer.Warning(e, $@"Frame read failure.");
		}
		tracer.Information($@"Frame read cancelled.");
		// Reached when no layout has been latched yet or encoding threw, and it yields an empty
		// array rather than null.
		return Array.Empty<byte>();
	}

	private bool isValid(BitmapInfo info)
	{
		// Comparing with the converter's target format ties validity to this processor's
		// converter, so a frame in any other format is rejected.
		return info.Width > 0 && info.Height > 0 && info.Format == converter.GetTargetFormat();
	}

	private static bool isSameFormat(BitmapInfo a, BitmapInfo b)
	{
		return a.Width == b.Width && a.Height == b.Height && a.Format == b.Format && a.Stride == b.Stride;
	}
}

/// <summary>
/// The bands are inclusive and leave gaps, so 0, 200, 300, 400, 500 and anything above 599 belong
/// to no band.
/// </summary>
internal static class BandTable
{
	public static readonly short Band1Low = 1;
	public static readonly short Band1High = 199;

	public static readonly short Band2Low = 201;
	public static readonly short Band2High = 299;

	public static readonly short Band3Low = 301;
	public static readonly short Band3High = 399;

	public static readonly short Band4Low = 401;
	public static readonly short Band4High = 499;

	public static readonly short Band5Low = 501;
	public static readonly short Band5High = 599;

	/// <summary>
	/// Because the bands do not overlap, the order of enumeration does not change which key FindKey
	/// returns. For example, 250 falls only in 201–299 and maps to RgbIrDepth.
	/// </summary>
	private static readonly IDictionary<TrackKind, Band> helpers =
		new Dictionary<TrackKind, Band>
		{
			[TrackKind.RgbDepth] = new Band(Band1Low, Band1High),
			[TrackKind.RgbIrDepth] = new Band(Band2Low, Band2High),
			[TrackKind.RgbIrFarDepth] = new Band(Band5Low, Band5High),
			[TrackKind.IrFarDepth] = new Band(Band4Low, Band4High),
			[TrackKind.IrDepth] = new Band(Band3Low, Band3High),
		};

	/// <summary>
	/// Gets the track kind whose band contains the given value.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Thrown when no band contains the given value.
	/// </exception>
	public static TrackKind FindKey(short depthImageValue)
	{
		foreach (KeyValuePair<TrackKind, Band> kvp in helpers)
		{
			Band helper = kvp.Value;
			if (helper.Contains(depthImageValue))
			{
				return kvp.Key;
			}
		}
		// Values in a gap throw here rather than falling back to a default kind.
		throw new ArgumentOutOfRangeException($@"Depth value {depthImageValue} is not supported IPI video-recorder format.");
	}

	/// <summary>
	/// Tests whether the given value lies in the band of the track kind.
	/// </summary>
	/// <returns>
	/// True if the value lies in that band; False otherwise.
	/// </returns>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Thrown when no band is defined for the given track kind.
	/// </exception>
	public static bool IsInBand(short depthImageValue, TrackKind depthImageFormat)
	{
		IDictionary<TrackKind, Band> h = helpers;
		TrackKind key = depthImageFormat;
		// Track kinds without an entry throw instead of returning false, so the caller can tell a
		// bad kind from an out-of-band value.
		if (!h.TryGetValue(key, out Band helper))
		{
			throw new ArgumentOutOfRangeException($@"Invalid depth image format= {depthImageFormat}.");
		}
		short value = depthImageValue;
		return helper.Contains(value);
	}

	private struct Band
	{
		public readonly short Low;
		public readonly short High;

		public Band(short minValue, short maxValue)
		{
			this.Low = minValue;
			this.High = maxValue;
		}

		/// <summary>
		/// Both ends are inclusive: for the band 1–199, both 1 and 199 pass, and 0 and 200 fail.
		/// </summary>
		public bool Contains(short depthImageValue)
		{
			Band v = this;
			short a = v.Low;
			short b = depthImageValue;
			if (a > b)
			{
				return false;
			}
			return b <= High;
		}
	}
}

internal sealed class PatternSettings : ImageDescriptor, IBayerBitsMetadata, IFrameMetadata
{
	#region Equals, GetHashCode

	private static readonly MemberSerializer<PatternSettings> comparer = new MemberSerializer<PatternSettings>();

	public override bool Equals(object obj)
	{
		// Base equality is checked first, so the Bayer-specific fields are compared only for
		// otherwise equal descriptors.
		if (!base.Equals(obj))
		{
			return false;
		}
		PatternSettings to = obj as PatternSettings;
		if (to == null)
		{
			return false;
		}
		return GetBayerPattern() == to.GetBayerPattern()
			&& GetBitsPerSample() == to.GetBitsPerSample()
			&& comparer.AreEqual(this, to);
	}

	public override int GetHashCode()
	{
		// This combines the same three inputs that Equals compares, so equal objects hash alike.
		return base.GetHashCode()
		       ^ (int)GetBayerPattern() ^ GetBitsPerSample()
		       ^ comparer.ComputeChecksum(this);
	}

	#endregion

	private BayerPattern pattern;
	private int quality = 100;

	public override void CopyFrom(IFrameMetadata source)
	{
		base.CopyFrom(source);
		// The interfaces are checked in a fixed order and the first match wins: a full Bayer
		// source sets pattern and quality, a Bayer frame sets only the pattern, and an optional
		// index sets only the quality. Fields that are not set keep their current values.
		IBayerBitsMetadata bayerBits = source as IBayerBitsMetadata;
		if (bayerBits != null)
		{
			SetPattern(bayerBits.GetBayerPattern());
			SetQuality(bayerBits.GetBitsPerSample());
			return;
		}
		IBayerFrameMetadata bayerFrame = source as IBayerFrameMetadata;
		if (bayerFrame != null)
		{
			SetPattern(bayerFrame.GetBayerPattern());
			return;
		}
		IOptionalIndexMetadata optional = source as IOptionalIndexMetadata;
		if (optional != null && optional.GetOptionalIndex().HasValue)
		{
			SetQuality(optional.GetOptionalIndex().Value);
		}
	}

	public BayerPattern GetBayerPattern()
	{
		return pattern;
	}

	public void SetPattern(BayerPattern value)
	{
		pattern = value;
	}

	public int GetBitsPerSample()
	{
		return quality;
	}

	public void SetQuality(int value)
	{
		quality = value;
	}

	public override int GetStride()
	{
		// Assumes one byte per pixel: a 640×480 frame gives 307200.
		return GetWidth() * GetHeight();
	}

	/// <summary>
	/// The write order is base fields, then pattern as Int32, quality as Int32 and then the
	/// serializer's members. SetPayload reads in exactly this order, so both methods must change
	/// together.
	/// </summary>
	public override byte[] Payload()
	{
		BinaryWriter writer = MemoryStreamBag.AquireWriter();
		WriteTo(writer);
		writer.Write((int)GetBayerPattern());
		writer.Write(GetBitsPerSample());
		comparer.Serialize(this, writer);
		return MemoryStreamBag.Release(writer);
	}

	public override void SetPayload(byte[] bytes)
	{
		if (bytes == null)
		{
			throw new CorruptDataException();
		}
		using (MemoryStream stream = new MemoryStream(bytes))
		using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			ReadFrom(reader);
			SetPattern((BayerPattern)reader.ReadInt32());
			SetQuality(reader.ReadInt32());
			comparer.Deserialize(this, reader);
		}
	}

	public override IFrameMetadata GetOriginal()
	{
		// With no rotation this returns the instance itself, not a copy, so callers that change
		// the result change this object too.
		if (GetRotation() == default(VideoRotation))
		{
			return this;
		}
		PatternSettings result = new PatternSettings();
		result.CopyFrom(this);
		result.SetRotation(default(VideoRotation));
		(int, int) size = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(GetRotation(), result.GetWidth(), result.GetHeight());
		result.SetWidth(size.Item1);
		result.SetHeight(size.Item2);
		(double?, double?) planes = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(GetRotation(), result.GetMinDepth(), result.GetMaxDepth());
		result.SetNearPlane(planes.Item1);
		result.SetFarPlane(planes.Item2);
		return result;
	}
}

internal sealed partial class FrameMatcher : IImageDataHolder
{
	/// <summary>
	/// Channel differences up to these values, inclusive, still count as a match. For a reference
	/// luma of 100, a source of 115 passes and 116 fails.
	/// </summary>
	private const int LumaTolerance = 15;
	private const int ChromaTolerance = 10;
	/// <summary>
	/// These are the values written over every matched group so that matches show in the output
	/// frame.
	/// </summary>
	private const byte MarkLuma0 = 165;
	private const byte MarkLuma1 = 166;
	private const byte MarkU = 43;
	private const byte MarkV = 20;

	private readonly ByteArrayPair data;
	private readonly int width;
	private readonly int height;
	private readonly YuvFormat format;

	public FrameMatcher(ByteArrayPair data, int width, int height, YuvFormat format)
	{
		this.data = data;
		this.width = width;
		this.height = height;
		this.format = format;
	}

	public ByteArrayPair GetData() => data;

	/// <summary>
	/// The computed ratio is discarded here, and only the marking of the destination remains.
	/// </summary>
	public void MatchRatio(byte[] source, int length, byte[] reference)
	{
		double ratio;
		MatchRatio(source, length, reference, out ratio);
	}

	/// <summary>
	/// Each four-byte group holds two pixels as Y0, U, Y1, V, and rows are assumed contiguous with
	/// no padding. With an odd width, the last column is ignored.
	/// </summary>
	private unsafe void comparePacked(byte* source, byte* destination, byte* reference, out double ratio)
	{
		int pairsPerRow = width >> 1;
		byte* src = source;
		byte* dst = destination;
		byte* refPixel = reference;
		int matches = 0;
		for (int row = height; row > 0; row--)
		{
			for (int pair = pairsPerRow; pair > 0; pair--)
			{
				byte y0 = src[0];
				byte u = src[1];
				byte y1 = src[2];
				byte v = src[3];
				if (Math.Abs(refPixel[0] - y0) <= LumaTolerance
				    && Math.Abs(refPixel[1] - u) <= ChromaTolerance
				    && Math.Abs(refPixel[2] - y1) <= LumaTolerance
				    && Math.Abs(refPixel[3] - v) <= ChromaTolerance)
				{
					// A group matches only if all four channels are within tolerance. Unmatched
					// groups are copied only when the destination is a separate buffer, because in
					// place they already hold the source bytes.
					matches++;
					dst[0] = MarkLuma0;
					dst[1] = MarkU;
					dst[2] = MarkLuma1;
					dst[3] = MarkV;
				}
				else if (destination != source)
				{
					dst[0] = y0;
					dst[1] = u;
					dst[2] = y1;
					dst[3] = v;
				}
				src += 4;
				dst += 4;
				refPixel += 4;
			}
		}
		// The ratio is matched groups over total groups: for 640×480 there are 320×480 = 153600
		// groups, so 76800 matches gives 0.5.
		ratio = (double)matches / (width / 2 * height);
	}

	/// <summary>
	/// Expects a Y plane of width×height bytes followed by U and V planes of a quarter that size
	/// each. Every step handles a 2×2 luma block that shares one U and one V sample.
	/// </summary>
	private unsafe void comparePlanar(byte* source, byte* destination, byte* reference, out double ratio)
	{
		int pairsPerRow = width >> 1;
		int lumaSize = width * height;
		// For 640×480, the luma size is 307200 and the chroma size is 76800, so U starts at byte
		// 307200 and V at 384000.
		int chromaSize = lumaSize >> 2;

		byte* srcRow0 = source;
		byte* srcRow1 = source + width;
		byte* srcU = source + lumaSize;
		byte* srcV = srcU + chromaSize;

		byte* dstRow0 = destination;
		byte* dstRow1 = destination + width;
		byte* dstU = destination + lumaSize;
		byte* dstV = dstU + chromaSize;

		byte* refRow0 = reference;
		byte* refRow1 = reference + width;
		byte* refU = reference + lumaSize;
		byte* refV = refU + chromaSize;

		int matches = 0;
		for (int rowPair = height >> 1; rowPair > 0; rowPair--)
		{
			for (int pair = pairsPerRow; pair > 0; pair--)
			{
				byte u = *srcU++;
				byte v = *srcV++;
				byte topLeft = *srcRow0++;
				byte topRight = *srcRow0++;
				byte bottomLeft = *srcRow1++;
				byte bottomRight = *srcRow1++;

				int diffTopLeft = Math.Abs(*refRow0++ - topLeft);
				int diffTopRight = Math.Abs(*refRow0++ - topRight);
				int diffBottomLeft = Math.Abs(*refRow1++ - bottomLeft);
				int diffBottomRight = Math.Abs(*refRow1++ - bottomRight);
				int diffU = Math.Abs(*refU++ - u);
				int diffV = Math.Abs(*refV++ - v);

				// All four luma samples and both chroma samples must be within tolerance for the
				// block to count and be stamped.
				if (diffTopLeft <= LumaTolerance && diffTopRight <= LumaTolerance
				    && diffBottomLeft <= LumaTolerance && diffBottomRight <= LumaTolerance
				    && diffU <= ChromaTolerance && diffV <= ChromaTolerance)
				{
					matches++;
					dstRow0[0] = MarkLuma0;
					dstRow0[1] = MarkLuma1;
					dstRow1[0] = MarkLuma0;
					dstRow1[1] = MarkLuma1;
					*dstU = MarkU;
					*dstV = MarkV;
				}
				else if (destination != source)
				{
					dstRow0[0] = topLeft;
					dstRow0[1] = topRight;
					dstRow1[0] = bottomLeft;
					dstRow1[1] = bottomRight;
					*dstU = u;
					*dstV = v;
				}
				dstRow0 += 2;
				dstRow1 += 2;
				dstU++;
				dstV++;
			}
			// After a row pair, the row pointers sit one row ahead, so adding width skips the row
			// the other pointer already consumed. For example, pointers that start on rows 0 and 1
			// move on to rows 2 and 3.
			refRow0 += width;
			refRow1 += width;
			dstRow0 += width;
			dstRow1 += width;
			srcRow0 += width;
			srcRow1 += width;
		}
		// The count is divided by the number of 2×2 blocks, which is 320×240 = 76800 for a 640×480
		// frame.
		ratio = (double)matches / (width / 2 * (height / 2));
	}
}
