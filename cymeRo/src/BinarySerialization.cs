/*
 * Writes and reads a frame buffer header and a channel's sensor calibration in a fixed binary
 * layout, as extension methods on BinaryWriter and BinaryReader. Each Read mirrors its Write field
 * by field in the same order, so changing one side means changing the other. Read methods fill
 * objects and arrays the caller already allocated, and each count prefix must equal the existing
 * array length, otherwise IncompatibleMessageException is thrown. Absent values are marked with a
 * leading bool flag or a -1 sentinel, and EnsureAvailable rejects oversized counts on seekable
 * streams before anything is allocated.
 */
using zalleLixDepthSensorCalibration;
using zalleLixMath;
using zalleLixSkeletonModels;
using System;
using System.IO;
using System.Linq;
using System.Net;

internal static class BinarySerialization
{
    /// <summary>
    /// The frame capacity goes first so that ReadHeader can check it before reading anything else.
    /// </summary>
    public static void WriteHeader(this BinaryWriter writer, FrameBuffer3 message)
    {
        writer.Write(message.GetFrameCapacity());
        writer.Write(message.IsValid());
        writer.Write(message.Timestamps);
        writer.Write(message.FrameTags);
        writer.Write(message.Payloads);
    }

    public static void ReadHeader(this BinaryReader reader, FrameBuffer3 message)
    {
        // The reader does not resize the message, so a header written for a different capacity is
        // rejected before any of its fields are read.
        if (reader.ReadInt32() != message.GetFrameCapacity())
        {
            throw new IncompatibleMessageException();
        }
        message.SetValid(reader.ReadBoolean());
        reader.Read(message.Timestamps);
        reader.Read(message.FrameTags);
        reader.Read(message.Payloads);
    }

    public static void WriteSensorCalibration(this BinaryWriter writer, ChannelSettings message)
    {
        writer.Write(message.GetSensorCount());
        writer.Write(message.GetFramesPerPacket());
        writer.Write(message.HasColor);
        writer.Write(message.FramesPerSecond);
        writer.Write(message.GetMaxDepthPoints());
        writer.Write(message.GetMaxSkeletonSize());
        // Null subchannel or overlay arrays are written as empty arrays, which keeps the array
        // writers from having to handle null.
        writer.Write(message.GetSubchannels() ?? new CaptureConfiguration[0]);
        writer.Write(message.GetOverlays() ?? new CalibrationState[0]);
        // A missing endpoint or address is written as an empty string and port 0, and
        // ReadSensorCalibration turns that pair back into a null endpoint.
        writer.Write(message.GetEndpoint()?.Address?.ToString() ?? string.Empty);
        writer.Write(message.GetEndpoint()?.Port ?? 0);
    }

    /// <summary>
    /// The sensor count is also the number of subchannels and overlays, so it must be positive
    /// before those arrays are allocated from it.
    /// </summary>
    public static void ReadSensorCalibration(this BinaryReader reader, ChannelSettings message)
    {
        message.SetSensorCount(reader.ReadInt32());
        if (message.GetSensorCount() <= default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.SetFramesPerPacket(reader.ReadInt32());
        // Frames per packet, max depth points and max skeleton size may be zero but not negative;
        // only the sensor count must be positive.
        if (message.GetFramesPerPacket() < default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.HasColor = reader.ReadBoolean();
        message.FramesPerSecond = reader.ReadDouble();
        message.SetMaxDepthPoints(reader.ReadInt32());
        if (message.GetMaxDepthPoints() < default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.SetMaxSkeletonSize(reader.ReadInt32());
        if (message.GetMaxSkeletonSize() < default(int))
        {
            throw new IncompatibleMessageException();
        }
        // On a seekable stream, a count larger than the remaining byte count fails here before the
        // array is allocated; this holds because each element takes at least one byte.
        EnsureAvailable(reader, message.GetSensorCount());
        message.SetSubchannels(new CaptureConfiguration[message.GetSensorCount()]);
        reader.Read(message.GetSubchannels());
        // Overlays are kept only when HasColor is set; otherwise the written overlays are read and
        // discarded.
        if (message.HasColor)
        {
            // The overlay array is sized by the sensor count, so the written overlay count must
            // equal it, or the array reader throws.
            EnsureAvailable(reader, message.GetSensorCount());
            message.SetOverlays(new CalibrationState[message.GetSensorCount()]);
            reader.Read(message.GetOverlays());
        }
        else
        {
            // The loop takes the written count itself instead of the sensor count, so the stream
            // ends up just past the overlays; a count of zero or less reads nothing.
            for (int i = reader.ReadInt32(); i > default(int); --i)
            {
                reader.Read(new CalibrationState());
            }
        }
        var ipAddressString = reader.ReadString();
        var port = reader.ReadInt32();
        IPAddress ipAddress = null;
        if (!string.IsNullOrEmpty(ipAddressString))
        {
            // An address that does not parse leaves ipAddress null.
            IPAddress.TryParse(ipAddressString, out ipAddress);
        }
        // An endpoint is set only when the address parsed and the port is positive; for example,
        // the empty string and port 0 written for a missing endpoint give null.
        message.SetEndpoint(ipAddress != null && port > 0 ? new IPEndPoint(ipAddress, port) : null);
    }

    private static void Write(this BinaryWriter writer, CalibrationState[] array)
    {
        // A null or empty array is written as the single count 0, with no elements after it.
        if (array == null || array.Length == 0)
        {
            writer.Write(default(int));
            return;
        }
        writer.Write(array.Length);
        for (int i = default; i < array.Length; ++i)
        {
            writer.Write(array[i]);
        }
    }

    private static void Read(this BinaryReader reader, CalibrationState[] array)
    {
        // Each element is created fresh before it is read, so anything already in the array is
        // replaced.
        if (reader.ReadInt32() != array.Length)
        {
            throw new IncompatibleMessageException();
        }
        for (int i = default; i < array.Length; ++i)
        {
            array[i] = new CalibrationState();
            reader.Read(array[i]);
        }
    }

    private static void Write(this BinaryWriter writer, CalibrationState message)
    {
        // Rotation is stored as its int value and cast back to VideoRotation on read, with no
        // range check.
        writer.Write((int) message.GetRotation());
        writer.Write(message.GetWidth());
        writer.Write(message.GetHeight());
        // A missing field of view is written as -1; on read, any negative value becomes null again.
        writer.Write(message.GetHorizontalFieldOfView() ?? -1);
        writer.Write(message.GetVerticalFieldOfView() ?? -1);
        // The approximation carries its own presence flag, so a null one takes a single byte.
        writer.Write(message.GetApproximation());
    }

    private static void Read(this BinaryReader reader, CalibrationState message)
    {
        message.SetRotation((VideoRotation) reader.ReadInt32());
        message.SetWidth(reader.ReadInt32());
        // Width and height must both be positive; fields of view are not checked beyond turning a
        // negative value into null.
        if (message.GetWidth() <= default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.SetHeight(reader.ReadInt32());
        if (message.GetHeight() <= default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.SetHorizontalFieldOfView(reader.ReadDouble());
        if (message.GetHorizontalFieldOfView() < default(double)) message.SetHorizontalFieldOfView(null);
        message.SetVerticalFieldOfView(reader.ReadDouble());
        if (message.GetVerticalFieldOfView() < default(double)) message.SetVerticalFieldOfView(null);
        message.SetApproximation(reader.ReadDepthToColorApproximation());
    }

    private static void Write(this BinaryWriter writer, CaptureConfiguration[] array)
    {
        // The array must not be null here; WriteSensorCalibration substitutes an empty array
        // before calling.
        writer.Write(array.Length);
        for (int i = default; i < array.Length; ++i)
        {
            writer.Write(array[i]);
        }
    }

    private static void Read(this BinaryReader reader, CaptureConfiguration[] array)
    {
        if (reader.ReadInt32() != array.Length)
        {
            throw new IncompatibleMessageException();
        }
        for (int i = default; i < array.Length; ++i)
        {
            array[i] = new CaptureConfiguration();
            reader.Read(array[i]);
        }
    }

    /// <summary>
    /// Fields of view use the same -1 sentinel, and ModelName is written as an empty string when
    /// null, so it reads back as empty, not null.
    /// </summary>
    private static void Write(this BinaryWriter writer, CaptureConfiguration message)
    {
        writer.Write((int) message.GetRotation());
        writer.Write(message.GetWidth());
        writer.Write(message.GetHeight());
        writer.Write(message.GetHorizontalFieldOfView() ?? -1);
        writer.Write(message.GetVerticalFieldOfView() ?? -1);
        writer.Write(message.ModelName ?? string.Empty);
        writer.Write(message.GetGroundPlane());
        writer.Write(message.GetSkeletonModel());
        writer.Write(message.GetCalibration());
    }

    private static void Read(this BinaryReader reader, CaptureConfiguration message)
    {
        message.SetRotation((VideoRotation) reader.ReadInt32());
        message.SetWidth(reader.ReadInt32());
        if (message.GetWidth() <= default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.SetHeight(reader.ReadInt32());
        if (message.GetHeight() <= default(int))
        {
            throw new IncompatibleMessageException();
        }
        message.SetHorizontalFieldOfView(reader.ReadDouble());
        if (message.GetHorizontalFieldOfView() < default(double)) message.SetHorizontalFieldOfView(null);
        message.SetVerticalFieldOfView(reader.ReadDouble());
        if (message.GetVerticalFieldOfView() < default(double)) message.SetVerticalFieldOfView(null);
        message.ModelName = reader.ReadString();
        message.SetGroundPlane(reader.ReadPlane());
        message.SetSkeletonModel(reader.ReadSkeletonModel());
        // The table is sized from the width and height read just before it, so those two fields
        // must stay ahead of it; for example 640 by 480 gives 307200 entries, or 2457600 bytes.
        message.SetCalibration(reader.ReadDepthToCameraSpaceTable(message.GetWidth(), message.GetHeight()));
    }

    /// <summary>
    /// The layout is the segment count, then the segment ends with their own length prefix, then
    /// the items up to the last segment end through the callback; Last throws
    /// InvalidOperationException when SegmentEnds is empty.
    /// </summary>
    private static void Write<T>(this BinaryWriter writer, SegmentedArray<T> array,
        Action<BinaryWriter, T[], int> writeElements) where T : struct
    {
        writer.Write(array.GetSegmentCount());
        writer.Write(array.SegmentEnds);
        writeElements(writer, array.Items, array.SegmentEnds.Last());
    }

    private static void Read<T>(this BinaryReader reader, SegmentedArray<T> array,
        Action<BinaryReader, T[]> readElements) where T : struct
    {
        // The segment count must match the preallocated array; the element callback then reads its
        // own count and checks it against the item buffer.
        if (reader.ReadInt32() != array.GetSegmentCount())
        {
            throw new IncompatibleMessageException();
        }
        reader.Read(array.SegmentEnds);
        readElements(reader, array.Items);
    }

    private static int GetSerializeSize<T>(this SegmentedArray<T> array) where T : struct
    {
        return (3 + array.GetSegmentCount()) * sizeof (int) + array.Items.Length * SegmentedArray<T>.ElementSize;
    }

    private static void Write(this BinaryWriter writer, SegmentedArray<byte> array)
    {
        writer.Write<byte>(array, WriteBytes);
    }

    private static void Read(this BinaryReader reader, SegmentedArray<byte> array)
    {
        reader.Read<byte>(array, ReadBytes);
    }

    /// <summary>
    /// Only the first dimensions bytes are written, after their count.
    /// </summary>
    private static void WriteBytes(BinaryWriter writer, byte[] array, int dimensions)
    {
        writer.Write(dimensions);
        writer.Write(array, default, dimensions);
    }

    private static void ReadBytes(BinaryReader reader, byte[] array)
    {
        int dimensions = reader.ReadInt32();
        // The count must fit the preallocated buffer; a negative or larger count is rejected
        // before any byte is read.
        if (dimensions < 0 || dimensions > array.Length)
        {
            throw new IncompatibleMessageException();
        }
        int i = default;
        // BinaryReader.Read may return fewer bytes than asked, so the loop repeats until the count
        // is reached; for example, 10 wanted might come as 6 and then 4.
        while (i < dimensions)
        {
            int read = reader.Read(array, i, dimensions - i);
            if (read <= 0)
            {
                // A read of zero means the stream ended, and the check after the loop then throws
                // because i falls short of dimensions.
                break;
            }
            i += read;
        }
        if (i != dimensions)
        {
            throw new IncompatibleMessageException();
        }
    }

    private static void Write(this BinaryWriter writer, SegmentedArray<Float4Block> array)
    {
        writer.Write<Float4Block>(array, WriteFloat4Blocks);
    }

    private static void Read(this BinaryReader reader, SegmentedArray<Float4Block> array)
    {
        reader.Read<Float4Block>(array, ReadFloat4Blocks);
    }

    private static void WriteFloat4Blocks(BinaryWriter writer, Float4Block[] array, int dimensions)
    {
        writer.Write(dimensions);
        // Each block is written as its four components, with no padding between blocks.
        for (int i = default; i < dimensions; ++i)
        {
            writer.Write(array[i]);
        }
    }

    private static void ReadFloat4Blocks(BinaryReader reader, Float4Block[] array)
    {
        int dimensions = reader.ReadInt32();
        // The same range check as for bytes applies: a negative count or one larger than the
        // buffer is rejected.
        if (dimensions < 0 || dimensions > array.Length)
        {
            throw new IncompatibleMessageException();
        }
        for (int i = default; i < dimensions; ++i)
        {
            reader.Read(ref array[i]);
        }
    }

    private static void Write(this BinaryWriter writer, int[] array)
    {
        writer.Write(array.Length);
        for (int i = default; i < array.Length; ++i)
        {
            writer.Write(array[i]);
        }
    }

    private static void Read(this BinaryReader reader, int[] array)
    {
        if (reader.ReadInt32() != array.Length)
        {
            throw new IncompatibleMessageException();
        }
        for (int i = default; i < array.Length; ++i)
        {
            array[i] = reader.ReadInt32();
        }
    }

    private static void Write(this BinaryWriter writer, TimeSpan[] array)
    {
        writer.Write(array.Length);
        for (int i = default; i < array.Length; ++i)
        {
            writer.Write(array[i]);
        }
    }

    private static void Read(this BinaryReader reader, TimeSpan[] array)
    {
        if (reader.ReadInt32() != array.Length)
        {
            throw new IncompatibleMessageException();
        }
        for (int i = default; i < array.Length; ++i)
        {
            array[i] = ReadTimeSpan(reader);
        }
    }

    private static void Write(this BinaryWriter writer, TimeSpan val)
    {
        // A TimeSpan is stored as its Int64 tick count, so it round-trips exactly.
        writer.Write(val.Ticks);
    }

    private static TimeSpan ReadTimeSpan(this BinaryReader reader)
    {
        return TimeSpan.FromTicks(reader.ReadInt64());
    }

    private static void Write(this BinaryWriter writer, Float4Block point)
    {
        // The component order X, Y, Z, W must match the four ReadSingle calls in the matching
        // Read.
        writer.Write(point.X); var p = point;
        writer.Write(p.Y);
        writer.Write(p.Z);
        writer.Write(p.W);
    }

    private static void Read(this BinaryReader reader, ref Float4Block point)
    {
        point.X = reader.ReadSingle();
        point.Y = reader.ReadSingle();
        point.Z = reader.ReadSingle();
        point.W = reader.ReadSingle();
    }

    private static void Write(this BinaryWriter writer, SkeletonModel? model)
    {
        // A bool presence flag comes first; the int value follows only when the model is set.
        writer.Write(model != null);
        if (model != null)
        {
            writer.Write((int) model.Value);
        }
    }

    private static SkeletonModel? ReadSkeletonModel(this BinaryReader reader)
    {
        if (!reader.ReadBoolean())
        {
            return null;
        }
        return (SkeletonModel) reader.ReadInt32();
    }

    private static void Write(this BinaryWriter writer, Plane plane)
    {
        // The plane is stored as four values in the order A, B, C, D, which ReadPlane reads back
        // as doubles.
        writer.Write(plane.A); var p = plane;
        writer.Write(p.B);
        writer.Write(p.C);
        writer.Write(p.D);
    }

    private static Plane ReadPlane(this BinaryReader reader)
    {
        return new Plane
        {
            A = reader.ReadDouble(),
            B = reader.ReadDouble(),
            C = reader.ReadDouble(),
            D = reader.ReadDouble()
        };
    }

    private static void Write(this BinaryWriter writer, IDepthToCameraSpaceTable table)
    {
        // No entry count is written; the reader derives it from the configuration's width and
        // height, so the table must hold exactly width times height entries.
        writer.Write(table != null);
        if (table == null)
        {
            return;
        }
        foreach (var point in table.AsArray)
        {
            // Each coordinate is cast to float, so values lose precision on the way through.
            writer.Write((float) point.X);
            writer.Write((float) point.Y);
        }
    }

    private static IDepthToCameraSpaceTable ReadDepthToCameraSpaceTable(this BinaryReader reader, int width,
        int height)
    {
        if (!reader.ReadBoolean())
        {
            return null;
        }
        // The product is taken as a long so that it cannot overflow; for example 50000 by 50000
        // gives 2500000000, which is above int.MaxValue and is rejected.
        var count = (long) width * height;
        if (width < 0 || height < 0 || count > int.MaxValue)
        {
            throw new IncompatibleMessageException();
        }
        // Each entry takes two floats, 8 bytes, which is checked against the remaining stream
        // before the array is allocated.
        EnsureAvailable(reader, count * 2 * sizeof(float));
        var entries = new Vector2d[(int) count];
        for (var i = default(int); i < entries.Length; ++i)
        {
            entries[i].X = reader.ReadSingle();
            entries[i].Y = reader.ReadSingle();
        }
        return new DepthToCameraSpaceTable(width, height, entries);
    }

    private static void Write(this BinaryWriter writer, IDepthToColorApproximation approximation)
    {
        writer.Write(approximation != null);
        if (approximation == null)
        {
            return;
        }
        writer.Write(approximation.DepthCoefficient);
        writer.Write(approximation.HorizontalOffset);
        writer.Write(approximation.HorizontalXCoefficient);
        writer.Write(approximation.HorizontalYCoefficient);
        writer.Write(approximation.VerticalOffset);
        writer.Write(approximation.VerticalXCoefficient);
        writer.Write(approximation.VerticalYCoefficient);
        writer.Write((int) approximation.SpecCalibrationDataKind);
        // A null data array is written as length -1 with no bytes, and an empty one as 0, so the
        // reader can tell the two apart.
        var length = approximation.SpecCalibrationData?.Length ?? -1;
        writer.Write(length);
        if (length > 0)
        {
            writer.Write(approximation.SpecCalibrationData);
        }
    }

    private static IDepthToColorApproximation ReadDepthToColorApproximation(this BinaryReader reader)
    {
        var length = default(int);
        if (!reader.ReadBoolean())
        {
            return null;
        }
        var result = new DepthToColorApproximation
        {
            DepthCoefficient = reader.ReadDouble(),
            HorizontalOffset = reader.ReadDouble(),
            HorizontalXCoefficient = reader.ReadDouble(),
            HorizontalYCoefficient = reader.ReadDouble(),
            VerticalOffset = reader.ReadDouble(),
            VerticalXCoefficient = reader.ReadDouble(),
            VerticalYCoefficient = reader.ReadDouble(),
            SpecCalibrationDataKind = (SpecCalibrationDataKind) reader.ReadInt32()
        };
        length = reader.ReadInt32();
        if (length > 0)
        {
            EnsureAvailable(reader, length);
        }
        // A positive length reads that many bytes, zero gives an empty array, and a negative
        // length gives null, so null and empty both survive a round trip.
        result.SpecCalibrationData = length > 0 ? reader.ReadBytes(length) : length == 0 ? new byte[0] : null;
        return result;
    }

    /// <summary>
    /// Only seekable streams are checked; on a non-seekable stream every count passes, and a short
    /// stream fails later when a read runs out.
    /// </summary>
    private static void EnsureAvailable(BinaryReader reader, long byteCount)
    {
        var stream = reader.BaseStream;
        if (stream.CanSeek && byteCount > stream.Length - stream.Position)
        {
            throw new IncompatibleMessageException();
        }
    }
}
