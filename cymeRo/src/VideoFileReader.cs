/*
 * Opens a recorded video file for frame-by-frame access. Open replaces any previous recording with
 * a FrameReader over the file and a FramePlayer built on it with the injected codec factory. The
 * frame index and the device tracks are then read through that player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal sealed class VideoFileReader : IDisposable
{
    private readonly CodecFactory _codecFactory;
    private string _path;
    private IFrameSource _source;
    private FramePlayer _player;

    public VideoFileReader(CodecFactory codecFactory)
    {
        _codecFactory = codecFactory;
    }

    public IEnumerable<DeviceSource> GetFrames()
    {
        if (_player == null)
        {
            return null;
        }
        return _player.GetTracks().OfType<DeviceSource>();
    }

    public string GetPath()
    {
        return _path;
    }

    /// <summary>
    /// Any failure leaves no player: a blank path, a missing or unreadable file, or a reader that
    /// cannot be created. GetFrames then returns null and FrameIndex reads 0, but the path is still
    /// recorded for GetPath.
    /// </summary>
    public void Open(string path)
    {
        Dispose();
        _path = path;
        if (!string.IsNullOrWhiteSpace(path))
        {
            var stream = OpenStream(path);
            if (stream == null)
            {
                return;
            }
            try
            {
                _source = new FrameReader(stream, true);
            }
            catch (Exception)
            {
                // The stream is closed here because no reader was created to take it over.
                stream.Dispose();
                return;
            }
            _player = CreatePlayer(_source);
        }
    }

    private static Stream OpenStream(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return File.OpenRead(path);
        }
        catch
        {
            return null;
        }
    }

    private FramePlayer CreatePlayer(IFrameSource source)
    {
        var player = new FramePlayer(source, _codecFactory, null, false);
        player.HideBackground = false;
        return player;
    }

    public int FrameIndex
    {
        get
        {
            return _player?.FrameIndex ?? 0;
        }
        // Setting the index without an open recording is ignored.
        set
        {
            if (_player != null)
            {
                _player.FrameIndex = value;
            }
        }
    }

    public void Dispose()
    {
        // The player is disposed before the source it reads from.
        if (_player != null)
        {
            _player.Dispose();
            _player = null;
        }
        if (_source != null)
        {
            _source.Dispose();
            _source = null;
        }
    }
}
