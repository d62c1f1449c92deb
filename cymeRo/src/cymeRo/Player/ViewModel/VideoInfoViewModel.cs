/*
 * Builds a read-only summary of a loaded recording for display: labelled text values from the
 * player and the recording header, plus one track view model per frame entry. Both are built once
 * in the constructor, and only IsExpanded changes afterwards.
 */
using cytaRia;
using zensaNix;
using System;
using System.Collections.Generic;
using System.Linq;

namespace cymeRo.Player.ViewModel
{
    internal sealed class VideoInfoViewModel : ViewModelBase
    {
        #region Construction

        public VideoInfoViewModel(FramePlayer player, IRecordingInfo header, IFrameListProvider tail)
        {
            this.fields = this.CreateFields(player, header);
            this.tracks = CreateTracks(header, tail);
        }

        #endregion Construction

        #region Public properties

        public bool IsExpanded
        {
            get => this.isExpanded;
            set =>
                this.SetPropertyValue(value, ref this.isExpanded, nameof(this.IsExpanded));
        }

        public IEnumerable<KeyValuePair<string, string>> Fields => this.fields;

        public IEnumerable<TrackViewModel> Tracks => this.tracks;

        #endregion Public properties

        #region Service methods

        private IEnumerable<KeyValuePair<string, string>> CreateFields(
            FramePlayer player,
            IRecordingInfo header)
        {
            var fields = new Dictionary<string, string>();
            fields.Add("Video frames count", player.FrameCount.ToString());
            fields.Add("Video frame rate", header.FramesPerSecond.ToString());
            // Short videos drop the hour field, so 2 min 3.45 s shows as 02:03.45, while 1 h 2 min
            // 3.45 s shows as 01:02:03.45.
            fields.Add(
                "Video duration",
                player.Duration.ToString(player.Duration.Hours > 0 ? @"hh\:mm\:ss\.ff" : @"mm\:ss\.ff"));
            // Counts the header entries, which can exceed the number of Tracks when the frame list
            // is shorter.
            fields.Add(
                "Video tracks count",
                header.GetFrameEntries().Count().ToString());
            // This is true only when the settings equal PlanarVideo exactly.
            fields.Add(
                "Planar video",
                Formatter.ToYesNo(header.GetSettings() == CaptureOptions.PlanarVideo));
            return fields;
        }

        private static IEnumerable<TrackViewModel> CreateTracks(IRecordingInfo header, IFrameListProvider tail)
        {
            // Starts at -1 because the selector pre-increments it, so the first track gets index
            // 0.
            var trackIndex = -1;
            var decoderFactory = new CodecResolver(
                new ImagingFactory());

            // Zip pairs entries with frame lists by position and stops at the shorter one. ToList
            // runs the selector once now, since re-enumerating lazily would advance trackIndex
            // again.
            return header.GetFrameEntries().Zip(
                    tail.GetFrameList(),
                    (IFrameSourceInfo trackHeader, IChildrenProvider trackTail) => new TrackViewModel(
                        ++trackIndex,
                        trackHeader,
                        trackTail,
                        decoderFactory))
                .ToList()
                .AsReadOnly();
        }

        #endregion Service methods

        #region Private fields

        private bool isExpanded;
        private readonly System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> fields;
        private readonly System.Collections.Generic.IEnumerable<TrackViewModel> tracks;

        #endregion Private fields
    }
}
