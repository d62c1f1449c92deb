using System.IO;

using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;

/// <summary>
/// Frame metadata for a depth stream: the base image descriptor plus a Bayer pattern and the
/// members handled by the member serializer.
/// </summary>
internal sealed class DepthCalibration : ImageDescriptor, IBayerFrameMetadata, IFrameMetadata
{
  BayerPattern _bayerPattern;
  readonly static MemberSerializer<DepthCalibration> _binaryReadWriteHelper = new MemberSerializer<DepthCalibration>();

  public DepthCalibration()
  {
  }

  /// <summary>
  /// The Bayer pattern is copied only when the source also carries one; otherwise the current
  /// pattern is kept.
  /// </summary>
  public override void CopyFrom(IFrameMetadata source)
  {
    base.CopyFrom(source);
    var sourceBayer = source as IBayerFrameMetadata;
    if (sourceBayer != null)
    {
      SetSource(sourceBayer.GetBayerPattern());
    }
  }

  public BayerPattern GetBayerPattern() => _bayerPattern;

  public void SetSource(BayerPattern bayerPattern)
  {
    _bayerPattern = bayerPattern;
  }

  /// <summary>
  /// Stride here is width times height, so a 640 by 480 frame gives 307200.
  /// </summary>
  public override int GetStride() =>
    GetWidth() * GetHeight();

  /// <summary>
  /// Field order is base descriptor, Bayer pattern as an int, then serializer members; LoadPayload
  /// reads in that same order, so both must change together.
  /// </summary>
  public override byte[] Payload()
  {
    BinaryWriter bw = MemoryStreamBag.AquireWriter();
    WriteTo(bw);
    bw.Write((int)GetBayerPattern());

    _binaryReadWriteHelper.Serialize(this, bw);

    return MemoryStreamBag.Release(bw);
  }
  public override void LoadPayload(byte[] payload)
  {
    // A null payload is treated as corrupt data rather than leaving the object partly loaded.
    if (payload == null)
    {
      throw new CorruptDataException();
    }

    using (var memStream = new MemoryStream(payload))
    using (var br = new BinaryReader(memStream, MemoryStreamBag.DefaultEncoding, leaveOpen: true))
    {
      ReadFrom(br);
      SetSource((BayerPattern)br.ReadInt32());
      _binaryReadWriteHelper.Deserialize(this, br);
    }
  }
  public override bool Equals(object obj)
  {
    if (!base.Equals(obj))
    {
      return false;
    }

    var other = obj as DepthCalibration;
    if (other == null)
    {
      return false;
    }

    return GetBayerPattern() == other.GetBayerPattern()
        && _binaryReadWriteHelper.AreEqual(this, other);
  }

  public override int GetHashCode()
  {
    // Combines the base hash, the pattern and the serializer checksum, matching the fields
    // compared in Equals.
    return base.GetHashCode() ^ ((int)GetBayerPattern()) ^ _binaryReadWriteHelper.ComputeChecksum(this);
  }
  /// <summary>
  /// Returns this instance when unrotated; otherwise a clone with rotation cleared and width and
  /// height swapped back when the rotation requires it.
  /// </summary>
  public override IFrameMetadata GetOriginal()
  {
    if (GetRotation() == VideoRotation.Degrees0)
    {
      return this;
    }

    var cloned = new DepthCalibration();
    cloned.CopyFrom(this);

    cloned.SetRotation(VideoRotation.Degrees0);

    var swappedSizes = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(GetRotation(), cloned.GetWidth(), cloned.GetHeight());
    cloned.SetWidth(swappedSizes.Item1);
    cloned.SetHeight(swappedSizes.Item2);
    // Near and far planes go through the same swap helper as the sizes, so they are exchanged
    // under the same rotation condition.
    var swappedDepths = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(GetRotation(), cloned.GetMinDepth(), cloned.GetMaxDepth());
    cloned.SetNearPlane(swappedDepths.Item1);
    cloned.SetFarPlane(swappedDepths.Item2);

    return cloned;
  }

}

internal class PixelBuffer : IIndexedImage
{
#pragma warning disable
  int _dictionarySize;
#pragma warning restore
  readonly int[] _index;
  readonly byte[] _dictionaryIndex;
  int _maxIndex;
  /// <summary>
  /// Both arrays are sized to maxIndex, so valid positions run from 0 to maxIndex minus 1.
  /// </summary>
  public PixelBuffer(int maxIndex)
  {
    SetMaxIndex(maxIndex);
    _index = new int[maxIndex];
    _dictionaryIndex = new byte[maxIndex];
  }
  public int GetIndex() => _maxIndex;

  private void SetMaxIndex(int value)
  {
    _maxIndex = value;
  }
}

