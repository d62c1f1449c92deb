/*
 * Keeps at most one sound source from a fixed set streaming, with a shared sound mode carried from
 * one source to the next. SetStreamingSource starts the chosen source, applying the shared mode
 * when it is supported, and stops the others. SetMode restarts the streaming source to apply a new
 * mode. Dispose stops any source still streaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base.SoundSource;
namespace cymeRo.Recorder.Bundles
{
    internal sealed class SoundSourceSwitcher : IDisposable
    {
        private readonly ISoundSource[] _sourceArray;
        private ISoundSource _streamingSource;
        private volatile SoundMode _mode;

        public SoundSourceSwitcher(IEnumerable<ISoundSource> sources)
        {
            _sourceArray = sources.ToArray();
            UpdateSourceMode();
        }

        /// <summary>
        /// With no streaming source, the mode comes from the DefaultMode of the source the helper
        /// returns. If it returns null, _mode keeps its default value.
        /// </summary>
        private void UpdateSourceMode()
        {
            if (_streamingSource != null)
            {
                _mode = _streamingSource.CurrentMode;
            }
            else
            {
                var firstUsable = CollectionHelpers.ArrayFirstOrDefault(_sourceArray);
                if (firstUsable != null) _mode = firstUsable.DefaultMode;
            }
        }

        public void Dispose()
        {
            foreach (var source in _sourceArray)
                if (source.Status == SoundSourceStatus.Streaming)
                    source.StopStreaming();
        }

        public IEnumerable<ISoundSource> EnumerateSources() => this._sourceArray;

        /// <summary>
        /// Passing null stops every streaming source and clears _streamingSource. A chosen source
        /// that is already streaming keeps running, and its mode becomes the shared one.
        /// </summary>
        public void SetStreamingSource(ISoundSource streamingSource)
        {
            foreach (var source in _sourceArray)
            {
                if (source == streamingSource)
                {
                    if (source.Status == SoundSourceStatus.Streaming)
                    {
                        _mode = source.CurrentMode;
                        _streamingSource = streamingSource;
                    }
                    else if (source.Status == SoundSourceStatus.Ready)
                    {
                        // A Ready source takes the shared mode if it supports it. Otherwise the
                        // shared mode follows the source's own mode.
                        if (source.SupportedModes.Contains(_mode))
                            source.CurrentMode = _mode;
                        else
                            _mode = source.CurrentMode;
                        source.StartStreaming();
                        _streamingSource = streamingSource;
                    }
                }
                else if (source.Status == SoundSourceStatus.Streaming)
                {
                    source.StopStreaming();
                }
            }

            // Clears the selection when the target is not in the array or was neither Streaming
            // nor Ready.
            if (_streamingSource != streamingSource)
                _streamingSource = null;
        }

        public ISoundSource GetStreamingSource() => this._streamingSource;

        public SoundMode GetMode() => this._mode;

        /// <summary>
        /// Example: streaming in mode A, SetMode(B) with B supported stops everything, stores B,
        /// then re-selects the source so SetStreamingSource can apply B. An unsupported mode falls
        /// back to the current one, so there is no restart. With no source streaming, the mode is
        /// only stored until the next start.
        /// </summary>
        public void SetMode(SoundMode mode)
        {
            if (_streamingSource != null)
            {
                if (!_streamingSource.SupportedModes.Contains(mode))
                    mode = _streamingSource.CurrentMode;
                if (mode != _streamingSource.CurrentMode)
                {
                    var streamingSource = _streamingSource;
                    SetStreamingSource(null);
                    _mode = mode;
                    SetStreamingSource(streamingSource);
                }
            }
            _mode = mode;
        }
    }
}
