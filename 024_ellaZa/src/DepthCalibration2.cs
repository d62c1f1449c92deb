/*
 * Holds depth-frame calibration on top of ImageDescriptor: a depth-to-color approximation and a
 * per-pixel depth-to-camera-space table. It also turns that calibration into bytes and back. A
 * static MemberSerializer registers three numbered members: the approximation's seven doubles, the
 * LZ4-compressed table, and the spec calibration data, which on read is layered over the
 * approximation already on the instance. Table bytes read from a payload are kept as they are and
 * only decoded on the next GetCameraSpaceTable, under a lock, using the width and height current
 * at that moment. Equals and GetHashCode compare through the same registered members.
 */
using System;
using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;

internal sealed class DepthCalibration2 : ImageDescriptor, IDepthCalibration, IFrameMetadata {
    private IDepthToColorApproximation depthToColorApproximation;
    private IDepthToCameraSpaceTable depthToCameraSpaceTable;
    private byte[] serializedDepthToCameraSpaceTable;
    /// <summary>
    /// Shared by Payload, deserialization, Equals and GetHashCode, so adding a member here changes
    /// the byte format, equality and hashing together.
    /// </summary>
    private static readonly MemberSerializer<DepthCalibration2> serializationsConfigurator;

    static DepthCalibration2() {
        serializationsConfigurator = new MemberSerializer<DepthCalibration2>();
        serializationsConfigurator.Register(1, c => Serialize(c.GetColorApproximation()), (c, a) => c.SetApproximation(DeserializeDepthToColorApproximation(a)));
        // Member 2 stores the compressed bytes without decoding them; GetCameraSpaceTable decodes
        // them later.
        serializationsConfigurator.Register(2, c => Serialize(c.GetCameraSpaceTable()), (c, a) => {
            lock (c.depthToCameraSpaceTableLockObject) {
                c.serializedDepthToCameraSpaceTable = a;
            }
        });
        // Member 3 reads the approximation already on the instance, so it only takes effect if
        // member 1 has set one first. With no approximation, these bytes are ignored.
        serializationsConfigurator.Register(3, c => SerializeSpecCalibrationData(c.GetColorApproximation()), (c, a) => c.SetApproximation(DeserializeSpecCalibrationData(a, c.GetColorApproximation())));
    }

    /// <summary>
    /// Guards the pair of decoded table and pending bytes, which GetCameraSpaceTable,
    /// SetCameraTable and the member 2 reader all touch.
    /// </summary>
    private readonly object depthToCameraSpaceTableLockObject = new object();

    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public DepthCalibration2() {
    }

    /// <summary>
    /// Copies the base fields, then takes the approximation and table by reference from any
    /// IDepthCalibration source. Reading the source's table may first decode its pending bytes.
    /// </summary>
    public override void __ncef70619fb5b01278af64ea0(IFrameMetadata calibrationToTake) {
        base.__ncef70619fb5b01278af64ea0(calibrationToTake);
        IDepthCalibration typedCalibrationToTake = calibrationToTake as IDepthCalibration;
        if (typedCalibrationToTake != null) {
            SetApproximation(typedCalibrationToTake.GetColorApproximation());
            SetCameraTable(typedCalibrationToTake.GetCameraSpaceTable());
        }
    }

    /// <summary>
    /// Width times height times two, e.g. 640x480 gives 614400.
    /// </summary>
    public override int GetStride() {
        return GetWidth() * GetHeight() * 2;
    }

    public IDepthToColorApproximation GetColorApproximation() {
        return depthToColorApproximation;
    }

    public void SetApproximation(IDepthToColorApproximation value) {
        depthToColorApproximation = value;
    }

    public IDepthToCameraSpaceTable GetCameraSpaceTable() {
        lock (depthToCameraSpaceTableLockObject) {
            // Pending bytes win over the cached table once, then are dropped, so later calls
            // return the decoded object without decoding again. A failed decode leaves the table
            // null.
            if (serializedDepthToCameraSpaceTable != null) {
                depthToCameraSpaceTable = DeserializeDepthToCameraSpaceTable(serializedDepthToCameraSpaceTable, GetWidth(), GetHeight());
                serializedDepthToCameraSpaceTable = null;
            }
            return depthToCameraSpaceTable;
        }
    }

    public void SetCameraTable(IDepthToCameraSpaceTable value) {
        lock (depthToCameraSpaceTableLockObject) {
            // Clearing pending bytes here stops an older deserialized table from replacing this
            // value on the next get.
            serializedDepthToCameraSpaceTable = null;
            depthToCameraSpaceTable = value;
        }
    }

    /// <summary>
    /// Base fields are written before the registered members, the same order the reader below
    /// consumes them.
    /// </summary>
    public override byte[] Payload() {
        BinaryWriter binaryWriter = MemoryStreamBag.AquireWriter();
        WriteTo(binaryWriter);
        serializationsConfigurator.Serialize(this, binaryWriter);
        return MemoryStreamBag.Release(binaryWriter);
    }

    /// <summary>
    /// BinaryReader is told to leave the stream open, but the outer using still disposes the
    /// MemoryStream.
    /// </summary>
    public override void __n59ec8c502dacb98886125087(byte[] serialized) {
        if (serialized == null) throw new ArgumentNullException(nameof(serialized));
        using (MemoryStream memoryStream = new MemoryStream(serialized))
        using (BinaryReader binaryReader = new BinaryReader(memoryStream, MemoryStreamBag.DefaultEncoding, true)) {
            ReadFrom(binaryReader);
            serializationsConfigurator.Deserialize(this, binaryReader);
        }
    }

    public override bool Equals(object obj) {
        if (!base.Equals(obj)) return false;
        DepthCalibration2 cast = obj as DepthCalibration2;
        if (cast == null) return false;
        return serializationsConfigurator.AreEqual(this, cast);
    }

    public override int GetHashCode() {
        // XOR of the base hash and a checksum over the registered members, matching what Equals
        // compares.
        return base.GetHashCode() ^ serializationsConfigurator.ComputeChecksum(this);
    }

    /// <summary>
    /// Seven doubles, 56 bytes, in a fixed order that the reader below must mirror. A null
    /// approximation becomes an empty array, which reads back as null.
    /// </summary>
    private static byte[] Serialize(IDepthToColorApproximation depthToColorApproximation) {
        if (depthToColorApproximation == null) return new byte[0];
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        writer.Write(depthToColorApproximation.DepthCoefficient);
        writer.Write(depthToColorApproximation.HorizontalOffset);
        writer.Write(depthToColorApproximation.HorizontalXCoefficient);
        writer.Write(depthToColorApproximation.HorizontalYCoefficient);
        writer.Write(depthToColorApproximation.VerticalOffset);
        writer.Write(depthToColorApproximation.VerticalXCoefficient);
        writer.Write(depthToColorApproximation.VerticalYCoefficient);
        return MemoryStreamBag.Release(writer);
    }

    private static IDepthToColorApproximation DeserializeDepthToColorApproximation(byte[] serialized) {
        if (serialized == null || serialized.Length == 0) return null;
        using (MemoryStream memoryStream = new MemoryStream(serialized))
        using (BinaryReader reader = new BinaryReader(memoryStream, MemoryStreamBag.DefaultEncoding, true)) {
            DepthToColorApproximation result = new DepthToColorApproximation();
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

    /// <summary>
    /// Layout is an int kind, an int length (-1 for null data), then the bytes only when the length
    /// is positive. Null data gives 8 bytes; 3 bytes of data give 11.
    /// </summary>
    private static byte[] SerializeSpecCalibrationData(IDepthToColorApproximation depthToColorApproximation) {
        if (depthToColorApproximation == null) return new byte[0];
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        writer.Write((int) depthToColorApproximation.SpecCalibrationDataKind);
        int dataLength = depthToColorApproximation.SpecCalibrationData?.Length ?? -1;
        writer.Write(dataLength);
        if (dataLength > 0) writer.Write(depthToColorApproximation.SpecCalibrationData);
        return MemoryStreamBag.Release(writer);
    }

    /// <summary>
    /// Returns the given approximation unchanged when there are no bytes or no approximation.
    /// Otherwise it returns a copy of it with the kind and data replaced, where length -1 gives
    /// null data and 0 gives an empty array.
    /// </summary>
    private static IDepthToColorApproximation DeserializeSpecCalibrationData(byte[] serialized, IDepthToColorApproximation depthToColorApproximation) {
        if (serialized == null || serialized.Length == 0 || depthToColorApproximation == null) return depthToColorApproximation;
        using (MemoryStream memoryStream = new MemoryStream(serialized))
        using (BinaryReader reader = new BinaryReader(memoryStream, MemoryStreamBag.DefaultEncoding, true)) {
            DepthToColorApproximation result = new DepthToColorApproximation(depthToColorApproximation) {
                SpecCalibrationDataKind = (SpecCalibrationDataKind) reader.ReadInt32()
            };
            int dataLength = reader.ReadInt32();
            result.SpecCalibrationData = dataLength < 0 ? null : dataLength == 0 ? new byte[0] : reader.ReadBytes(dataLength);
            return result;
        }
    }

    /// <summary>
    /// Each element is written as X then Y, 16 bytes, so a 2x2 table is 64 bytes before LZ4
    /// compression.
    /// </summary>
    private static byte[] Serialize(IDepthToCameraSpaceTable depthToCameraSpaceTable) {
        if (depthToCameraSpaceTable == null) return new byte[0];
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        foreach (Vector2d item in depthToCameraSpaceTable.AsArray) {
            writer.Write(item.X);
            writer.Write(item.Y);
        }

        byte[] bytes = MemoryStreamBag.Release(writer);
        return LZ4Sharp.LZ4CompressorFactory.CreateNew().Compress(bytes);
    }

    /// <summary>
    /// The buffer is sized from the current width and height, e.g. 2x2 gives 64 bytes. If the
    /// decompressed length differs, as with a table written for other dimensions, the result is
    /// null.
    /// </summary>
    private static IDepthToCameraSpaceTable DeserializeDepthToCameraSpaceTable(byte[] serialized, int sourceWidth, int sourceHeight) {
        if (serialized == null || serialized.Length == 0) return null;
        LZ4Sharp.ILZ4Decompressor decompressor = LZ4Sharp.LZ4DecompressorFactory.CreateNew();
        byte[] data = new byte[sourceWidth * sourceHeight * 2 * 8];
        int realLength = decompressor.Decompress(serialized, data);
        if (realLength != data.Length) return null;
        using (MemoryStream memoryStream = new MemoryStream(data))
        using (BinaryReader reader = new BinaryReader(memoryStream, MemoryStreamBag.DefaultEncoding, true)) {
            Vector2d[] asArray = new Vector2d[sourceWidth * sourceHeight];
            for (int index = 0; index < asArray.Length; ++index) {
                asArray[index].X = reader.ReadDouble();
                asArray[index].Y = reader.ReadDouble();
            }

            return new DepthToCameraSpaceTable(sourceWidth, sourceHeight, asArray);
        }
    }

    /// <summary>
    /// Returns this instance when there is no rotation. Otherwise it builds an unrotated copy:
    /// width and height are swapped when the rotation requires it, and min and max depth go through
    /// the same swap into the near and far planes. The table is rotated and the approximation is
    /// given a coordinates rotator for this rotation.
    /// </summary>
    public override IFrameMetadata GetOriginal() {
        if (__nbbe71d31a62bb6afe0252b01() == VideoRotation.None) return this;
        DepthCalibration2 result = new DepthCalibration2();
        result.__ncef70619fb5b01278af64ea0(this);
        result.SetRotation(VideoRotation.None);
        var dimensions = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded<int>(__nbbe71d31a62bb6afe0252b01(), result.GetWidth(), result.GetHeight());
        result.SetWidth(dimensions.Item1);
        result.SetHeight(dimensions.Item2);
        var surfaceClippingPlanes = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded<double?>(__nbbe71d31a62bb6afe0252b01(), result.GetMinDepth(), result.GetMaxDepth());
        result.SetNearPlane(surfaceClippingPlanes.Item1);
        result.SetFarPlane(surfaceClippingPlanes.Item2);
        // The Rotator takes this instance's own width and height, that is the rotated dimensions,
        // while the table comes from the copy made above.
        result.SetCameraTable(new Rotator(__nbbe71d31a62bb6afe0252b01(), GetWidth(), GetHeight()).Rotate(result.GetCameraSpaceTable()));
        if (result.GetColorApproximation() != null && __nbbe71d31a62bb6afe0252b01() != VideoRotation.None) {
            // An approximation that already carries a non-None rotator would be rotated twice, so
            // it throws InvalidOperationException instead.
            if (result.GetColorApproximation().CoordinatesRotator != null && result.GetColorApproximation().CoordinatesRotator.Rotation != VideoRotation.None) throw new InvalidOperationException();
            result.SetApproximation(new DepthToColorApproximation(result.GetColorApproximation()) {
                CoordinatesRotator = CoordinatesRotators.Get(__nbbe71d31a62bb6afe0252b01())
            });
        }

        return result;
    }
}
