/*
 * Converts a stream of raw multi-camera frames into a track/item video through a VideoWriter. The
 * constructor cuts the frame into camera rectangles and builds one converter array per track, with
 * one converter per rectangle. ConvertFrame advances a frame counter. The first
 * backgroundFrameCount frames only feed background accumulation. The frame that reaches the count
 * writes the header and is the first one encoded. Each written frame is encoded in parallel per
 * item, then written in item order. Close writes the tail from each converter's EncodedTail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Compression;
using ellaZa.Format;

namespace ellaZa.Migration
{
    /// <summary>
    /// Converts old format of .Kinect file to new .ellaZa file.
    /// </summary>
    public class VideoConverter
    {
        /// <summary>
        /// Receives BeginVideo, the nested frame, track and item calls, and EndVideo, all from this
        /// class's single calling thread.
        /// </summary>
        private readonly VideoWriter writer;
        /// <summary>
        /// Kept so the header can be written later, at the switch to WritingFrames.
        /// </summary>
        private readonly decimal framesPerSecond;
        /// <summary>
        /// Number of leading frames used only for background. With 0, the first frame is already
        /// encoded and written.
        /// </summary>
        private readonly int backgroundFrameCount;
        /// <summary>
        /// Indexed as tracks[track][item]. Every inner array is built from the same rectangle list
        /// in the same order, so item i is the same camera in every track.
        /// </summary>
        private readonly IItemConverter[][] tracks;
        /// <summary>
        /// Starts at -1 so that the first UpdateState call makes it 0.
        /// </summary>
        private int frameIndex = -1;

        /// <summary>
        /// Gets supported primary <see cref="CompressionMethod"/>s.
        /// </summary>
        /// <param name="format">The video format.</param>
        /// <returns>The supported compression methods for primary stream.</returns>
        public static CompressionMethod[] GetSupportedPrimaryCompressionMethodsFor(VideoFormat format)
        {
            // Jpeg is offered for the primary stream only for Color and Raw. Depth formats get
            // no-compression or background subtraction.
            switch (format)
            {
                case VideoFormat.Color:
                case VideoFormat.Raw:
                    {
                        return new CompressionMethod[]
                        {
                            CompressionMethod.NoCompression,
                            CompressionMethod.BackgroundSubtraction,
                            CompressionMethod.Jpeg
                        };
                    }
                case VideoFormat.Depth:
                case VideoFormat.DepthAndRgb:
                    {
                        return new CompressionMethod[]
                        {
                            CompressionMethod.NoCompression,
                            CompressionMethod.BackgroundSubtraction,
                        };
                    }
                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }

        /// <summary>
        /// Gets supported secondary <see cref="CompressionMethod"/>s.
        /// </summary>
        /// <param name="format">The video format.</param>
        /// <returns>The supported compression methods for secondary stream.</returns>
        public static CompressionMethod[] GetSupportedSecondaryCompressionMethodsFor(VideoFormat format)
        {
            // Only DepthAndRgb has a secondary stream, the Kinect bayer track built in
            // CreateTracks. The other formats return an empty array.
            switch (format)
            {
                case VideoFormat.Color:
                case VideoFormat.Raw:
                case VideoFormat.Depth:
                    {
                        return new CompressionMethod[] { };
                    }
                case VideoFormat.DepthAndRgb:
                    {
                        return new CompressionMethod[]
                        {
                            CompressionMethod.NoCompression,
                            CompressionMethod.BackgroundSubtraction,
                            CompressionMethod.Jpeg
                        };
                    }
                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoConverter"/> class.
        /// </summary>
        /// <param name="writer">The writer of the new video file.</param>
        /// <param name="framesPerSecond">The frames per second.</param>
        /// <param name="layout">The layout of the source video.</param>
        /// <param name="frameWidth">The width of frame.</param>
        /// <param name="frameHeight">The height of frame.</param>
        /// <param name="backgroundFrameCount">The count of frames needed for background accumulation.</param>
        /// <param name="primaryCompression">The compression for the primary stream.</param>
        /// <param name="secondaryCompression">The compression for the secondary stream.</param>
        /// <param name="jpegCompressorFactory">The jpeg compressor factory.</param>
        public VideoConverter(VideoWriter writer, decimal framesPerSecond,
            VideoLayout layout, int frameWidth, int frameHeight, int backgroundFrameCount,
            CompressionOptions primaryCompression, CompressionOptions secondaryCompression,
            IJpegCompressorFactory jpegCompressorFactory)
        {
            this.writer = writer;
            this.framesPerSecond = framesPerSecond;
            this.backgroundFrameCount = backgroundFrameCount;
            this.tracks = CreateTracks(layout, frameWidth, frameHeight,
                primaryCompression, secondaryCompression, jpegCompressorFactory);
            // The converter starts in this state even when backgroundFrameCount is 0. The first
            // ConvertFrame then moves straight on to WritingFrames.
            this.State = VideoConverterState.AccumulatingBackground;
        }

        private static IItemConverter[][] CreateTracks(VideoLayout layout, int frameWidth, int frameHeight,
            CompressionOptions primaryCompression, CompressionOptions secondaryCompression,
            IJpegCompressorFactory jpegCompressorFactory)
        {
            // Byte stride at four bytes per pixel. For example, a 1280-wide frame gives 5120.
            var stride = frameWidth * 4;
            // Materialized because DepthAndRgb enumerates the rectangles twice.
            var rects = EnumerateCameraRects(layout, frameWidth, frameHeight).ToArray();
            switch (layout.Format)
            {
                case VideoFormat.Depth:
                    {
                        return new DepthItemConverter[][] {
                        rects.Select(r => new DepthItemConverter(r, stride, primaryCompression)).ToArray()
                    };
                    }
                case VideoFormat.DepthAndRgb:
                    {
                        // Two tracks over the same rectangles. Track 0 is depth with the primary
                        // options, and track 1 is Kinect bayer with the secondary options.
                        return new IItemConverter[][] {
                        rects.Select(r => new DepthItemConverter(r, stride, primaryCompression)).ToArray(),
                        rects.Select(r => new KinectBayerItemConverter(r, stride, secondaryCompression, jpegCompressorFactory)).ToArray(),
                    };
                    }
                case VideoFormat.Raw:
                    {
                        // Raw frames give a single PS Eye bayer track.
                        return new PsEyeBayerItemConverter[][] { 
                            rects.Select(r => 
                                new PsEyeBayerItemConverter(r, stride, primaryCompression, jpegCompressorFactory)).ToArray()
                    };
                    }
                case VideoFormat.Color:
                    {
                        return new RgbItemConverter[][] { 
                            rects.Select(r => 
                                new RgbItemConverter(r, stride, primaryCompression, jpegCompressorFactory)).ToArray()
                    };
                    }
                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }

        private static IEnumerable<Rect> EnumerateCameraRects(VideoLayout layout, int frameWidth, int frameHeight)
        {
            // Integer division, so any remainder pixels at the right or bottom belong to no
            // camera. For example, 1280x480 with 1 row and 2 columns gives two 640x480 items.
            int itemWidth = frameWidth / layout.ColumnsCount;
            int itemHeight = frameHeight / layout.RowsCount;
            // Row-major order that stops after CamerasCount rectangles. A 2x2 layout with 3
            // cameras yields (0,0), (w,0) and (0,h), leaving the bottom-right cell unused.
            for (int j = 0, count = 0; j < layout.RowsCount && count < layout.CamerasCount; j++)
            {
                for (int i = 0; i < layout.ColumnsCount && count < layout.CamerasCount; i++, count++)
                {
                    yield return new Rect(i * itemWidth, j * itemHeight, itemWidth, itemHeight);
                }
            }
        }

        private void WriteHeader(decimal framesPerSecond)
        {
            var header = new Header()
            {
                Kind = VideoKind.EllaZaBundlerType,
                FramesPerSecond = (double)framesPerSecond,
            };
            foreach (var converters in this.tracks)
            {
                var trackHeader = new TrackHeader()
                {
                    Kind = converters.First().TrackKind,
                };
                foreach (var converter in converters)
                {
                    // Item headers are added in array order, which matches the item index later
                    // passed to WriteItem.
                    trackHeader.ItemHeaders.Add(converter.EncodedHeader);
                }
                header.TrackHeaders.Add(trackHeader);
            }
            this.writer.BeginVideo(header);
        }

        private void WriteTail()
        {
            // Mirrors the header's shape: one TrackTail per track and one ItemTail per item, in
            // the same order.
            var tail = new Tail();
            foreach (var converters in this.tracks)
            {
                var trackTail = new TrackTail();
                foreach (var converter in converters)
                {
                    trackTail.ItemTails.Add(converter.EncodedTail);
                }
                tail.TrackTails.Add(trackTail);
            }
            this.writer.EndVideo(tail);
        }

        /// <summary>
        /// Converts another frame from old .Kinect video file, to new .ellaZa file.
        /// </summary>
        /// <param name="frameData">Another frame from old .Kinect video file.</param>
        public void ConvertFrame(byte[] frameData)
        {
            // The state is updated before dispatch. This way the frame whose index reaches
            // backgroundFrameCount is encoded and written, not accumulated.
            UpdateState();
            switch (this.State)
            {
                case VideoConverterState.AccumulatingBackground:
                    {
                        ConvertFrameAndAccumulateBackground(frameData);
                        break;
                    }
                case VideoConverterState.WritingFrames:
                    {
                        ConvertAndWriteFrame(frameData);
                        break;
                    }
            }
        }

        private void UpdateState()
        {
            ++this.frameIndex;
            // For example, with backgroundFrameCount 3, indices 0 to 2 accumulate. Index 3 writes
            // the header and switches state.
            if (this.frameIndex >= this.backgroundFrameCount)
            {
                // The header is written once, on the transition, after all background frames have
                // been fed to the converters.
                if (this.State == VideoConverterState.AccumulatingBackground)
                {
                    WriteHeader(this.framesPerSecond);
                }
                this.State = VideoConverterState.WritingFrames;
            }
        }

        private void ConvertFrameAndAccumulateBackground(byte[] frameData)
        {
            // All converters of all tracks run concurrently on the same frame buffer. Parallel.For
            // blocks, so the buffer is free again once ConvertFrame returns.
            Parallel.For(0, tracks.Length, j =>
            {
                Parallel.For(0, this.tracks[j].Length, i =>
                {
                    this.tracks[j][i].AccumulateBackground(frameData);
                });
            });
        }

        private void ConvertAndWriteFrame(byte[] frameData)
        {
            // The writer receives a strictly nested sequence: BeginFrame, then BeginFrameTrack,
            // WriteItem and EndFrameTrack for each track in index order, then EndFrame.
            this.writer.BeginFrame();
            for (int j = 0; j < this.tracks.Length; j++)
            {
                this.writer.BeginFrameTrack(j);
                var track = this.tracks[j];
                var count = track.Length;
                // Encoding runs in parallel, but writing must stay sequential and ordered. So each
                // result length is stored per item and used in the loop below.
                var encodedLengths = new int[count];
                Parallel.For(0, count, i =>
                     {
                         encodedLengths[i] = track[i].EncodeFrame(frameData);
                     });
                for (int i = 0; i < count; i++)
                {
                    // Only the first encodedLengths[i] bytes of the converter's buffer are
                    // written, since EncodedFrameData can be longer than the encoded frame.
                    this.writer.WriteItem(i, track[i].EncodedFrameData, 0, encodedLengths[i]);
                }
                this.writer.EndFrameTrack();
            }
            this.writer.EndFrame();
        }

        /// <summary>
        /// Gets current converter state.
        /// </summary>
        public VideoConverterState State { get; private set; }

        /// <summary>
        /// Should be performed after all frames are converted.
        /// </summary>
        public void Close()
        {
            // Item tails are read after the last converted frame.
            WriteTail();
            State = VideoConverterState.Closed;
        }
    }
}
