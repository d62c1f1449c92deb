/*
 * Keeps depth-sensor calibration next to the frame info of the base class: a depth-to-color
 * approximation and a per-pixel depth-to-camera-space table. It turns both into a byte payload and
 * back. GetData writes the base fields and then the sections registered on the shared static
 * serializer, and SetData reads them back the same way. A table read from a payload stays as
 * compressed bytes until GetCameraSpaceTable first asks for it, because decoding needs the width
 * and height held by the base fields; syncRoot guards those bytes and the decoded table.
 * GetParentSource builds an unrotated copy of a rotated state.
 */
using System;
using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;
using LZ4Sharp;

internal sealed class DepthCalibrationState : FrameInfoBase, ICalibrationSource, IVideoSource2
{
    private IDepthToColorApproximation approximation;
    private IDepthToCameraSpaceTable cameraSpaceTable;
    private byte[] pendingTableBytes;
    /// <summary>
    /// One serializer is shared by all instances. Its sections are registered once in the static
    /// constructor and drive GetData, SetData, Equals and GetHashCode.
    /// </summary>
    private static readonly PayloadSerializer<DepthCalibrationState> serializer;

    static DepthCalibrationState()
    {
        serializer = new PayloadSerializer<DepthCalibrationState>();
        serializer.Register(1,
            state => WriteApproximation(state.GetColorApproximation()),
            (state, data) => state.SetApproximation(ReadApproximation(data)));
        // Section 2 only stores the compressed table bytes on read; GetCameraSpaceTable decodes
        // them later, once width and height are known.
        serializer.Register(2,
            state => WriteTable(state.GetCameraSpaceTable()),
            (state, data) =>
            {
                lock (state.syncRoot)
                {
                    state.pendingTableBytes = data;
                }
            });
        // Section 3 carries the spec data of the approximation. Its reader layers that data onto
        // the approximation already held, so when there is none (e.g. section 1 was empty) the
        // spec data is dropped.
        serializer.Register(3,
            state => WriteSpecData(state.GetColorApproximation()),
            (state, data) => state.SetApproximation(ReadSpecData(data, state.GetColorApproximation())));
    }

    private readonly object syncRoot = new object();

    public DepthCalibrationState()
    {
    }

    /// <summary>
    /// Calibration is copied only when the source also implements ICalibrationSource; otherwise the
    /// current approximation and table stay as they were.
    /// </summary>
    public override void CopyFrom(IVideoSource2 source)
    {
        base.CopyFrom(source);
        var calibration = source as ICalibrationSource;
        if (calibration != null)
        {
            SetApproximation(calibration.GetColorApproximation());
            SetCameraSpaceTable(calibration.GetCameraSpaceTable());
        }
    }

    public override int GetFrameCount()
    {
        // Twice the pixel count, e.g. 640 by 480 gives 614,400.
        return GetWidth() * GetHeight() * 2;
    }

    public IDepthToColorApproximation GetColorApproximation()
    {
        return approximation;
    }

    public void SetApproximation(IDepthToColorApproximation value)
    {
        approximation = value;
    }

    public IDepthToCameraSpaceTable GetCameraSpaceTable()
    {
        lock (syncRoot)
        {
            // Pending bytes win over the current table and are cleared after decoding, so a
            // payload is decoded at most once; a failed decode leaves the table null.
            if (pendingTableBytes != null)
            {
                cameraSpaceTable = ReadTable(pendingTableBytes, GetWidth(), GetHeight());
                pendingTableBytes = null;
            }
            return cameraSpaceTable;
        }
    }

    public void SetCameraSpaceTable(IDepthToCameraSpaceTable value)
    {
        lock (syncRoot)
        {
            // Dropping pending bytes keeps a later get from replacing the table set here with one
            // decoded from an earlier payload.
            pendingTableBytes = null;
            cameraSpaceTable = value;
        }
    }

    public override byte[] GetData()
    {
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        Serialize(writer);
        serializer.Write(this, writer);
        return MemoryStreamBag.Release(writer);
    }

    public override void SetData(byte[] data)
    {
        // A null payload is rejected with InvalidFrameException. The base fields must be read
        // before the sections, matching the order GetData wrote them.
        if (data == null)
            throw new InvalidFrameException();

        using (var stream = new MemoryStream(data))
        using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
        {
            Deserialize(reader);
            serializer.Read(this, reader);
        }
    }

    public override bool Equals(object obj)
    {
        if (!base.Equals(obj))
            return false;
        var other = obj as DepthCalibrationState;
        if (other == null)
            return false;
        return serializer.ContentEquals(this, other);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode() ^ serializer.ComputeHash(this);
    }

    private static byte[] WriteApproximation(IDepthToColorApproximation value)
    {
        // Writes the seven doubles as 56 bytes, in the fixed order ReadApproximation reads them
        // back; a null approximation becomes an empty array, which reads back as null.
        if (value == null)
            return new byte[0];

        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        writer.Write(value.DepthCoefficient);
        writer.Write(value.HorizontalOffset);
        writer.Write(value.HorizontalXCoefficient);
        writer.Write(value.HorizontalYCoefficient);
        writer.Write(value.VerticalOffset);
        writer.Write(value.VerticalXCoefficient);
        writer.Write(value.VerticalYCoefficient);
        return MemoryStreamBag.Release(writer);
    }

    private static IDepthToColorApproximation ReadApproximation(byte[] data)
    {
        if (data == null || data.Length == 0)
            return null;

        using (var stream = new MemoryStream(data))
        using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
        {
            var result = new DepthToColorApproximation();
            result.DepthCoefficient = reader.ReadDouble();
            result.HorizontalOffset = reader.ReadDouble();
            result.HorizontalXCoefficient = reader.ReadDouble();
            result.HorizontalYCoefficient = reader.ReadDouble();
            result.VerticalOffset = reader.ReadDouble();
            result.VerticalXCoefficient = reader.ReadDouble();
            result.VerticalYCoefficient = reader.ReadDouble();
            return result;
        }
    }

    private static byte[] WriteSpecData(IDepthToColorApproximation value)
    {
        if (value == null)
            return new byte[0];

        // Writes the kind as an int, then a length where -1 marks a null array and 0 an empty one,
        // then the bytes only when the length is positive.
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        writer.Write((int)value.SpecCalibrationDataKind);
        int length = value.SpecCalibrationData?.Length ?? -1;
        writer.Write(length);
        if (length > 0)
            writer.Write(value.SpecCalibrationData);
        return MemoryStreamBag.Release(writer);
    }

    private static IDepthToColorApproximation ReadSpecData(byte[] data, IDepthToColorApproximation baseline)
    {
        if (data == null || data.Length == 0 || baseline == null)
            return baseline;

        using (var stream = new MemoryStream(data))
        using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
        {
            var result = new DepthToColorApproximation(baseline)
            {
                SpecCalibrationDataKind = (SpecCalibrationDataKind)reader.ReadInt32()
            };
            // Mirrors WriteSpecData: a positive length reads that many bytes, a negative one
            // restores null, and zero restores an empty array.
            int length = reader.ReadInt32();
            byte[] specData;
            if (length > 0)
                specData = reader.ReadBytes(length);
            else if (length != 0)
                specData = null;
            else
                specData = new byte[0];
            result.SpecCalibrationData = specData;
            return result;
        }
    }

    private static byte[] WriteTable(IDepthToCameraSpaceTable table)
    {
        if (table == null)
            return new byte[0];

        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        foreach (Vector2d point in table.AsArray)
        {
            writer.Write(point.X);
            writer.Write(point.Y);
        }
        byte[] raw = MemoryStreamBag.Release(writer);
        return LZ4CompressorFactory.CreateNew().Compress(raw);
    }

    private static IDepthToCameraSpaceTable ReadTable(byte[] data, int width, int height)
    {
        if (data == null || data.Length == 0)
            return null;

        if (width <= 0 || height <= 0)
            return null;

        // Two doubles per pixel at 8 bytes each, computed as long so large sizes cannot overflow
        // before the check; e.g. 512 by 424 needs 3,473,408 bytes.
        long bufferLength = (long)width * height * 2 * 8;
        if (bufferLength > int.MaxValue)
            return null;

        ILZ4Decompressor decompressor = LZ4DecompressorFactory.CreateNew();
        byte[] buffer = new byte[(int)bufferLength];
        // Any output size other than the exact expected length returns null instead of a partial
        // table.
        if (decompressor.Decompress(data, buffer) != buffer.Length)
            return null;

        using (var stream = new MemoryStream(buffer))
        using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
        {
            var points = new Vector2d[width * height];
            for (int i = 0; i < points.Length; i++)
            {
                points[i].X = reader.ReadDouble();
                points[i].Y = reader.ReadDouble();
            }
            return new DepthToCameraSpaceTable(width, height, points);
        }
    }

    public override IVideoSource2 GetParentSource()
    {
        // Without rotation the state is its own parent. Otherwise the copy drops the rotation and
        // swaps width, height and fields of view where the rotation calls for it. It also rotates
        // the table back using this state's sizes and gives the approximation a coordinates
        // rotator for the rotation.
        if (VideoRotation == default(VideoRotation))
            return this;

        var parent = new DepthCalibrationState();
        parent.CopyFrom(this);
        parent.VideoRotation = default(VideoRotation);

        var size = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded<int>(VideoRotation, parent.GetWidth(), parent.GetHeight());
        parent.SetWidth(size.Item1);
        parent.SetHeight(size.Item2);

        var fieldOfView = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded<double?>(VideoRotation, parent.GetHorizontalFieldOfView(), parent.GetVerticalFieldOfView());
        parent.SetHorizontalFieldOfView(fieldOfView.Item1);
        parent.SetVerticalFieldOfView(fieldOfView.Item2);

        parent.SetCameraSpaceTable(new Rotator(VideoRotation, GetWidth(), GetHeight()).Rotate(parent.GetCameraSpaceTable()));

        if (parent.GetColorApproximation() != null && VideoRotation != default(VideoRotation))
        {
            var rotator = parent.GetColorApproximation().CoordinatesRotator;
            // A non-default rotator already on the approximation throws instead of being
            // overwritten by the one set below.
            if (rotator != null && rotator.Rotation != default(VideoRotation))
                throw new InvalidOperationException();

            parent.SetApproximation(new DepthToColorApproximation(parent.GetColorApproximation())
            {
                CoordinatesRotator = CoordinatesRotators.Get(VideoRotation)
            });
        }
        return parent;
    }
}
