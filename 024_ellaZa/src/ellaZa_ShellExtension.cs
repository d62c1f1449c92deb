using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// Passes each frame through a shared bitmap source before JPEG encoding, holding a lock on that
/// source so concurrent callers do not overwrite each other's buffer.
/// </summary>
internal sealed class SynchronizedEncoder : IStreamedFrameSource, IFrameProcessor
{
  private readonly CameraSettings _settings;
  private readonly IBitmapSource _bitmapSource;
  private readonly JpegEncoder _encoder;
  public SynchronizedEncoder(IFrameMetadata metadata, int quality, IBitmapSource bitmapSource, IBitmapEncoder bitmapEncoder, INamedItem namedItem = null)
  {
    var settings = new CameraSettings();
    settings.SetQuality(quality);
    settings.SetWidth(metadata.GetWidth());
    settings.SetHeight(metadata.GetHeight());
    settings.SetNearPlane(metadata.GetMinDepth());
    settings.SetFarPlane(metadata.GetMaxDepth());
    settings.SetCropRegion(metadata.GetCropRegion());
    _settings = settings;
    _bitmapSource = bitmapSource;
    _encoder = new JpegEncoder(_settings, bitmapSource.GetBitmapFormat(), bitmapEncoder, namedItem);
  }
  public Statistics GetStreamSource() => _encoder.GetStreamSource();
  public TrackKind GetTrackKind() => _encoder.GetTrackKind();
  /// <summary>
  /// Both crop buffers are temporarily replaced with copies read through the bitmap source, so the
  /// metadata holds them in its format; the originals are restored in finally, even if encoding
  /// throws.
  /// </summary>
  public MetadataRecord GetFrameMetadata()
  {
    ByteArrayPair cropRegion = _settings.GetCropRegion();
    try
    {
      _settings.SetCropRegion(new ByteArrayPair(
        CopyThroughSource(_settings.GetCropRegion().First),
        CopyThroughSource(_settings.GetCropRegion().Second)));
      return _encoder.GetFrameMetadata();
    }
    finally
    {
      _settings.SetCropRegion(cropRegion);
    }
  }
  public SerializedData GetStatisticsData() => _encoder.GetStatisticsData();
  public int Process(byte[] inBuffer, int count, byte[] outBuffer)
  {
    lock (_bitmapSource)
    {
      _bitmapSource.SetBuffer(new LockedBufferSource(inBuffer));
      var result = 0;
      // The result is set inside the callback, which runs while the frame buffer's lock is held.
      _bitmapSource.GetBitmapFrame().UseBuffer(frame => result = _encoder.Process(frame, frame.Length, outBuffer));
      return result;
    }
  }
  public bool IsReady() => false;

  /// <summary>
  /// Returns null for null or empty input; otherwise a new array with the frame bytes the source
  /// produces from data.
  /// </summary>
  private byte[] CopyThroughSource(byte[] data)
  {
    if (data != null && data.Length != 0)
    {
      // This replaces the source's current buffer; it is not restored afterwards.
      _bitmapSource.SetBuffer(new LockedBufferSource(data));
      byte[] copy = null;
      _bitmapSource.GetBitmapFrame().UseBuffer(frame =>
      {
        copy = new byte[frame.Length];
        Buffer.BlockCopy(frame, 0, copy, 0, frame.Length);
      });
      return copy;
    }
    return null;
  }

  private sealed class LockedBufferSource : IBufferFrame
  {
    private readonly byte[] _buffer;
    private readonly object _sync = new object();
    public LockedBufferSource(byte[] buffer)
    {
      _buffer = buffer;
    }
    /// <summary>
    /// Leaves the monitor held on return; every call must be matched by Unlock on the same thread.
    /// </summary>
    public byte[] GetBuffer()
    {
      Monitor.Enter(_sync);
      return _buffer;
    }
    public void Unlock()
    {
      Monitor.Exit(_sync);
    }
    public void UseBuffer(Action<byte[]> action)
    {
      lock (_sync)
      {
        action(_buffer);
      }
    }
  }
}

internal sealed class MetadataRecord : IBinaryPersistable, IKeyedItem, IByteSource, INamedItem
{
  /// <summary>
  /// Start and end markers wrap each record so that misaligned or truncated data is caught on read.
  /// </summary>
  private const ushort ObjectStartMarker = 18748;
  private const ushort ObjectEndMarker = 15945;

  private short _version;
  private string _name;
  private string _title;
  private byte[] _data;
  public readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
  public MetadataRecord()
  {
  }

  /// <summary>
  /// A null namedItem gives an empty record.
  /// </summary>
  public MetadataRecord(INamedItem namedItem)
  {
    if (namedItem != null)
    {
      this.SetTitle(namedItem.GetName());
      this.SetLabel(namedItem.GetTitle());
      this.entries.AddRange(namedItem.GetAttributes());
    }
  }
  public MetadataRecord(IKeyedItem keyedItem)
  {
    if (keyedItem.GetBytes() != null)
    {
      // The bytes are copied into a new array, so later changes to the source array do not reach
      // this record.
      this.SetData(new byte[keyedItem.GetBytes().Length]);
      keyedItem.GetBytes().CopyTo(this.GetBytes(), 0);
    }
    this.SetTitle(keyedItem.GetName());
    this.SetVersion(keyedItem.GetVersion());
    this.SetLabel(keyedItem.GetTitle());
    foreach (var item in keyedItem.GetAttributes())
    {
      entries.Add(item);
    }
  }
  public short GetVersion() => _version;

  public void SetVersion(short version)
  {
    _version = version;
  }
  public string GetName() => _name;

  public void SetTitle(string name)
  {
    _name = name;
  }
  public string GetTitle() => _title;

  public void SetLabel(string title)
  {
    _title = title;
  }

  IEnumerable<KeyValuePair<string, string>> INamedItem.GetAttributes() => this.entries;

  public byte[] GetBytes() => _data;

  public void SetData(byte[] data)
  {
    _data = data;
  }
  /// <summary>
  /// Null name and title are written as empty strings, so they come back as empty, not null; Equals
  /// and GetHashCode treat null and empty alike to match.
  /// </summary>
  void IBinaryPersistable.Serialize(BinaryWriter bw)
  {
    bw.Write(ObjectStartMarker);
    bw.Write(GetVersion());
    bw.Write(GetName() ?? string.Empty);
    bw.Write(GetTitle() ?? string.Empty);
    SerializationExtensions.WriteNullableDoubles(this.entries, bw);
    SerializationExtensions.WriteByteArray(bw, GetBytes());

    bw.Write(ObjectEndMarker);
  }
  /// <summary>
  /// Reads fields in exactly the order Serialize writes them; the markers are checked before and
  /// after.
  /// </summary>
  void IBinaryPersistable.Deserialize(BinaryReader br)
  {
    SerializationExtensions.ExpectUInt16(br, ObjectStartMarker);
    this.SetVersion(br.ReadInt16());
    this.SetTitle(br.ReadString());
    this.SetLabel(br.ReadString());
    SerializationExtensions.ReadNullableDoubles(this.entries, br);
    this.SetData(SerializationExtensions.ReadByteArray(br));
    SerializationExtensions.ExpectUInt16(br, ObjectEndMarker);
  }

  public override bool Equals(object obj)
  {
    if (!(obj is MetadataRecord other))
    {
      return false;
    }
    return SerializationExtensions.BytesEqual(this.GetBytes(), other.GetBytes())
        && (this.GetName() ?? string.Empty) == (other.GetName() ?? string.Empty)
        && (this.GetTitle() ?? string.Empty) == (other.GetTitle() ?? string.Empty)
        && SerializationExtensions.NullableDoublesEqual(this.entries, other.entries)
        && this.GetVersion() == other.GetVersion();
  }
  public override int GetHashCode()
  {
    return SerializationExtensions.BytesHash(this.GetBytes())
        ^ (this.GetName() ?? string.Empty).GetHashCode()
        ^ (this.GetTitle() ?? string.Empty).GetHashCode()
        ^ SerializationExtensions.NullableDoublesHash(this.entries)
        ^ this.GetVersion();
  }
}
