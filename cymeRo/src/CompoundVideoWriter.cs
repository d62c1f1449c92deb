/*
 * Serializes a binary header describing the secondary channels of a compound video mode. The
 * constructor turns each channel's resolution, rotation, format and data size into byte arrays
 * once, so Write only sums their sizes and copies them to the stream. The layout is an int length
 * prefix, an int channel count, then one fixed-order record per channel. BitConverter uses the
 * host byte order.
 */
using zalleLixDepthSensorCalibration;
using cymeRo.Base.VideoSource;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal sealed class CompoundVideoWriter
{
    private readonly byte[] _secChannelsCountData;
    private readonly ChannelEntry[] _secChannelHeaders;

    public CompoundVideoWriter(CompoundVideoMode mode, IEnumerable<VideoRotation> rotations)
    {
        // A null mode or one without a secondary channel gives zero channels, so the header is
        // just the count.
        int channelsCount = (mode != null) && mode.HasSecondaryChannel ? mode.Count : 0;
        _secChannelsCountData = BitConverter.GetBytes(channelsCount);
        _secChannelHeaders = new ChannelEntry[channelsCount];
        for (int i = 0; i < channelsCount; i++)
        {
            ChannelDescriptor descriptor = mode[i].SecondaryChannelDescriptor;
            // Rotations are matched to channels by position; ElementAt throws if there are fewer
            // rotations than channels.
            VideoRotation rotation = rotations.ElementAt(i);
            _secChannelHeaders[i] = new ChannelEntry(descriptor, rotation);
        }
    }

    public int Write(Stream stream)
    {
        // The length covers the count and the records but not the length prefix itself.
        int headerLength = _secChannelsCountData.Length;
        foreach (ChannelEntry sch in _secChannelHeaders)
        {
            headerLength += sch.GetSize();
        }
        var headerLengthData = BitConverter.GetBytes(headerLength);
        stream.Write(headerLengthData, 0, headerLengthData.Length);
        stream.Write(_secChannelsCountData, 0, _secChannelsCountData.Length);
        foreach (ChannelEntry sch in _secChannelHeaders)
        {
            sch.WriteTo(stream);
        }
        stream.Flush();
        // Adds back the prefix, so with zero channels this returns 4 + 4 = 8 bytes.
        return headerLength + headerLengthData.Length;
    }

    private sealed class ChannelEntry
    {
        private readonly byte[] _width;
        private readonly byte[] _height;
        private readonly byte[] _rotation;
        private readonly byte[] _format;
        private readonly byte[] _dataSize;
        private readonly int _dataLength;

        public ChannelEntry(ChannelDescriptor descriptor, VideoRotation rotation)
        {
            _width = BitConverter.GetBytes(descriptor.Resolution.Width);
            _height = BitConverter.GetBytes(descriptor.Resolution.Height);
            _rotation = BitConverter.GetBytes((int)rotation);
            _format = BitConverter.GetBytes((int)descriptor.Format);
            _dataSize = BitConverter.GetBytes(descriptor.DataSizeInBytes);
            // Cached so GetSize equals the number of bytes WriteTo emits.
            _dataLength = _width.Length + _height.Length + _rotation.Length + _format.Length + _dataSize.Length;
        }

        public int GetSize()
        {
            return _dataLength;
        }

        public void WriteTo(Stream stream)
        {
            // Field order here defines the record layout readers expect.
            stream.Write(_width, 0, _width.Length);
            stream.Write(_height, 0, _height.Length);
            stream.Write(_rotation, 0, _rotation.Length);
            stream.Write(_format, 0, _format.Length);
            stream.Write(_dataSize, 0, _dataSize.Length);
        }
    }
}
