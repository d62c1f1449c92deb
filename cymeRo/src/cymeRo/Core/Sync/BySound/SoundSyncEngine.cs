/*
 * Aligns a set of recorded streams in time by their sound. Each distinct path is opened as a
 * SoundReader and fingerprinted. FingerprintMatcher proposes pairwise links with time shifts, and
 * CandidateSelector picks and post-processes them. CCalculateTime then turns the links into
 * per-stream start times, grouped by which streams are connected. The readers and the cancellation
 * token live in fields only for the duration of one SyncAll call, so the progress handler and
 * SetProgress can reach them, and concurrent calls on one instance would share them. Progress runs
 * from 0 to 95 while sound is read, then steps through fixed values to 100, and every opened
 * reader is unsubscribed and disposed when SyncAll ends, whether it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cytaRia;
using cymeRo.Common;
using cymeRo.Core.Stream;
using AtomStreamCandidate = FingerprintMatcher.AtomStreamCandidate;

namespace cymeRo.Core.Sync.BySound
{
    /// <summary>
    /// Sound synchronization engine.
    /// </summary>
    internal sealed class SoundSyncEngine
    {
        /// <summary>
        /// Trace writer.
        /// </summary>
        private static readonly TraceWriter _trace = new TraceWriter( "Sound.Syncer" );
        
        /// <summary>
        /// Collection of readers.
        /// </summary>
        private SoundReader[] _readers;

        /// <summary>
        /// Cancellation token.
        /// </summary>
        private CancellationToken _ct;

        /// <summary>
        /// Progress.
        /// </summary>
        private double _progress;

        /// <summary>
        /// Invoked to report progress.
        /// </summary>
        public event EventHandler ProgressChanged;

        /// <summary>
        /// Gets progress.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            private set { _progress = value; }
        }

        /// <summary>
        /// Synchronizes the specified set of streams with sound fingerprints.
        /// </summary>
        /// <param name="streams">Absolute paths to streams to synchronize.</param>
        /// <param name="ct">Cancellation token.</param>
        public SoundTimestamp[] SyncAll( string[] streams, CancellationToken ct )
        {
            // Paths that differ only in case collapse to their first occurrence, so each file is
            // opened and fingerprinted once; results are mapped back onto the original array at
            // the end.
            string[] distinctStreams = streams.Distinct( StringComparer.InvariantCultureIgnoreCase ).ToArray();
            _trace.Information( "User requested synchronization of streams:" + String.Join( "\r\n", distinctStreams.Select( (s, i) => String.Format( " {0}: {1}", i, s ) ) ) );

            _readers = new SoundReader[ distinctStreams.Length ];
            // Stored so that SetProgress, which is also called from the reader progress handler,
            // can check it.
            _ct = ct;
            try
            {
                // SetProgress throws when cancellation is requested, so every progress report is
                // also a cancellation point.
                SetProgress( 0 );
                _trace.Information( "Opening streams and initializing sound readers..." );
                for( int i = 0; i < _readers.Length; i++ )
                {
                    ct.ThrowIfCancellationRequested();

                    _readers[ i ] = new SoundReader( distinctStreams[ i ] );
                    // Subscribed before fingerprints are read, so reading the sound drives
                    // progress from 0 to 95.
                    _readers[ i ].Stream.Progress += OnReaderProgress;
                }

                _trace.Information( "Reading sound fingerprints..." );
                foreach( SoundReader r in _readers )
                {
                    ct.ThrowIfCancellationRequested();
                    r.ReadFingerprints();
                }

                SetProgress( 95 );

                _trace.Information( "Matching sound fingerprints..." );
                SoundFingerprint[] fingerprints = _readers.Select( r => r.Fingerprint ).ToArray();
                AtomStreamCandidate[] best = new AtomStreamCandidate[ 0 ];
                // The threshold takes the values 1, 2, 4 and 8. If matching yields no candidates,
                // the loop doubles it until it finds some or passes the maximum.
                for( int minCandidateLinks = 1; minCandidateLinks <= Parameters.MaximumMinCandidateLinks; minCandidateLinks *= 2 )
                {
                    SetProgress( 96.0 );
                    AtomStreamCandidate[] candidates = FingerprintMatcher.GetCandidates( fingerprints, SoundFingerprinter.CreateMatchOptions( minCandidateLinks ) );
                    if( candidates.Length > 0 )
                    {
                        _trace.Information( String.Format(
                            "Matching using minimum of {0} common fingerprints found following candidates:",
                            minCandidateLinks
                            ) );
                        LogCandidates( candidates, "before sorting" );
                        SetProgress( 97.0 );

                        _trace.Information( "Sorting candidates..." );
                        AtomStreamCandidate[] old = best;
                        best = CandidateSelector.GetBest( candidates );
                        LogCandidates( best, "after sorting" );

                        // On the first threshold that yields candidates, a result with weak
                        // (alibi) links or more than one group of streams is kept in best, and a
                        // stricter threshold is tried. At the maximum threshold no further retry
                        // is possible, so the result is accepted as it is.
                        if(
                            minCandidateLinks < Parameters.MaximumMinCandidateLinks &&
                            old.Length == 0 &&
                            (GetAlibiLinks( best ).Any() || CandidateSelector.GetGroupCount( best ) > 1)
                            )
                        {
                            // Increase required count.
                            _trace.Information( "No-alibi synchronization failed, trying to find sure synchronization..." );
                            continue;
                        }
                        // Here old is either empty or the result kept by the retry above. The
                        // earlier result wins when it has at least as many links, no more groups
                        // and no more alibi links than the stricter one. An empty old only wins if
                        // best is empty too.
                        if( old.Length >= best.Length && CandidateSelector.GetGroupCount( old ) <= CandidateSelector.GetGroupCount( best ) && GetAlibiLinks( old ).Count() <= GetAlibiLinks( best ).Count() )
                        {
                            // We managed to find a better trusted candidate one step earlier.
                            _trace.Information( "We managed to find a better trusted candidate one step earlier" );
                            best = old;
                        }
                        break;
                    }
                    else if( best.Length > 0 )
                    {
                        // We found something at earlier iteration, use it.
                        _trace.Information( String.Format( "We didn't find any candidate with minimum {0} common fingerprints required, using alibi one from the previous iteration", minCandidateLinks ) );
                        // best can be non-empty here only when an earlier threshold found
                        // candidates and continued, so that retained result is used instead of
                        // nothing.
                        break;
                    }
                }

                // If no threshold found any candidate, best is still empty at this point.
                SetProgress( 98.0 );
                _trace.Information( "Post-processing sound fingerprint candidates..." );
                AtomStreamCandidate[] links = CandidateSelector.GetLinks( best );
                LogCandidates( links, "after post-processing" );

                SetProgress( 99.0 );
                _trace.Information( "Calculating time shifts for each stream..." );
                // Fills Time, GroupNumber, Score and MatchCount on the readers that the links
                // reach; the other readers keep a null Time.
                CCalculateTime( links );
                _trace.Information( "Streams:\r\n" + String.Join( "\r\n", _readers.Select( (r, i) => String.Format( " {0}: {1}, {2}, {3}", i, r.Time, r.GroupNumber, r.ConfidenceLevel ) ) ) );

                SetProgress( 100.0 );
                SoundTimestamp[] result = new SoundTimestamp[ streams.Length ];
                for( int i = 0; i < result.Length; i++ )
                {
                    // Single always finds exactly one match because the readers were built from
                    // case-insensitively distinct paths. Duplicate input paths therefore share one
                    // reader and receive equal timestamps at their own indices.
                    SoundReader reader = _readers.Single( r => r.Name.Equals( streams[ i ], StringComparison.InvariantCultureIgnoreCase ) );
                    result[ i ] = reader.CreateTimestamp();
                }
                return result;
            }
            finally
            {
                // Entries can be null when a SoundReader constructor threw partway through the
                // array.
                foreach( SoundReader r in _readers )
                {
                    if( r != null )
                    {
                        r.Stream.Progress -= OnReaderProgress;
                        r.Dispose();
                    }
                }
                // Cleared so the engine holds no disposed readers between calls.
                _readers = null;
            }
        }

        /// <summary>
        /// Selects candidates that are aligned with tight distances.
        /// </summary>
        private static IEnumerable<AtomStreamCandidate> GetAlibiLinks( IEnumerable<AtomStreamCandidate> candidates )
        {
            // A link counts as an alibi when its score or match count falls below the weak limits,
            // which GetConfidence reports as Low.
            return candidates.Where( c => Parameters.GetConfidence( c.Score, c.MatchCount ) == ConfidenceLevel.Low );
        }

        /// <summary>
        /// Processes reader's progress.
        /// </summary>
        private void OnReaderProgress( object sender, EventArgs e )
        {
            // Progress is elapsed seconds across all streams as a share of their total duration,
            // scaled to 95. For example, durations of 100s and 300s at positions 100s and 50s give
            // 95 * 150 / 400 = 35.625. The Min call stops a position past the end from counting
            // more than the duration.
            double totalProgress = _readers.Sum( r => r.Stream.Duration.TotalSeconds );
            double progress = _readers.Sum( r => Math.Min( r.Stream.CurrentPosition.TotalSeconds, r.Stream.Duration.TotalSeconds ) );
            double total = 95.0 * progress / totalProgress;
            SetProgress( total );
        }

        /// <summary>
        /// Report progress to the user.
        /// </summary>
        /// <param name="progress"></param>
        private void SetProgress( double progress )
        {
            // Throws before the new value is published, so a cancelled run reports no further
            // progress.
            _ct.ThrowIfCancellationRequested();
            Progress = progress;
            ProgressChanged?.Invoke( this, EventArgs.Empty );
        }

        private static void LogCandidates( AtomStreamCandidate[] candidates, string state )
        {
            _trace.Information(
                state + " - sound synchronization candidates:\r\n" +
                String.Join( "\r\n", candidates.Select( c => String.Format( "Offset: {0}, stream1 ({1} by ticks), stream2 ({3} by ticks), score {2} ", c.Score, c.MatchCount, c.F1Number, c.F2Number, c.F1, c.F2, c.Shift ) ) )
                );
        }

        /// <summary>
        /// Sets begin of a streams according to an alignment
        /// </summary>
        private void CCalculateTime( AtomStreamCandidate[] candidates )
        {
            // With no links, no reader receives a Time, and CreateTimestamp returns the default
            // value for every stream.
            if( candidates.Length < 1 )
            {
                return;
            }

            // A working copy, so links can be removed as they are applied.
            List<AtomStreamCandidate> temp = new List<AtomStreamCandidate>( candidates );
            int n = 0;
            AtomStreamCandidate link;
            TimeSpan? startTime;
            while( temp.Count > 0 )
            {
                // The first remaining link seeds group n, with F1 placed at zero and F2 at the
                // link's shift. Its two streams are never already placed, as explained where the
                // group closes.
                link = temp[ 0 ];
                temp.RemoveAt( 0 );

                _readers[ link.F1Number ].Time = TimeSpan.Zero;
                _readers[ link.F1Number ].GroupNumber = n;
                _readers[ link.F1Number ].Score = link.Score;
                _readers[ link.F1Number ].MatchCount = link.MatchCount;

                _readers[ link.F2Number ].Time = link.Shift;
                _readers[ link.F2Number ].GroupNumber = n;
                _readers[ link.F2Number ].Score = link.Score;
                _readers[ link.F2Number ].MatchCount = link.MatchCount;

                // Sweeps repeat while the previous sweep placed a new stream. A link placed late
                // in one sweep can make an already visited link usable in the next.
                bool gotLinks = true;
                while( gotLinks && temp.Count > 0 )
                {
                    gotLinks = false;
                    // Iterating backwards keeps RemoveAt(i) from shifting links that this sweep
                    // has not visited yet.
                    for( int i = temp.Count - 1; i >= 0; i-- )
                    {
                        link = temp[ i ];
                        startTime = _readers[ link.F1Number ].Time;

                        // A link whose streams are both still unplaced stays in temp for a later
                        // sweep or a later group.
                        if( startTime != null ) // start time of f1 synchronized stream is known
                        {
                            // Each link lowers the Score and MatchCount of both its streams, so a
                            // reader ends with the weakest values among the links touching it.
                            _readers[ link.F1Number ].Score = Math.Min( link.Score, _readers[ link.F1Number ].Score );
                            _readers[ link.F1Number ].MatchCount = Math.Min( link.MatchCount, _readers[ link.F1Number ].MatchCount );
                            startTime = _readers[ link.F2Number ].Time;

                            if( startTime == null ) // startTime of f2 synchronized stream is NOT known
                            {
                                // Shift is F2's start relative to F1's. For example, links A-B
                                // with shift 2s and B-C with shift -5s give A = 0, B = 2s and C =
                                // 2s - 5s = -3s.
                                _readers[ link.F2Number ].Time = _readers[ link.F1Number ].Time + link.Shift;
                                _readers[ link.F2Number ].GroupNumber = n;
                                _readers[ link.F2Number ].Score = link.Score;
                                _readers[ link.F2Number ].MatchCount = link.MatchCount;
                                gotLinks = true;
                            }
                            else
                            {
                                _readers[ link.F2Number ].Score = Math.Min( link.Score, _readers[ link.F2Number ].Score );
                                _readers[ link.F2Number ].MatchCount = Math.Min( link.MatchCount, _readers[ link.F2Number ].MatchCount );
                            }
                            // Every link with at least one placed stream is consumed, whether or
                            // not it placed a new one.
                            temp.RemoveAt( i );
                        }
                        else
                        {
                            startTime = _readers[ link.F2Number ].Time;
                            if( startTime != null ) // startTime of f2 synchronized stream is known
                            {
                                _readers[ link.F2Number ].Score = Math.Min( link.Score, _readers[ link.F2Number ].Score );
                                _readers[ link.F2Number ].MatchCount = Math.Min( link.MatchCount, _readers[ link.F2Number ].MatchCount );
                                startTime = _readers[ link.F1Number ].Time;

                                if( startTime == null ) // start time of f1 synchronized stream is NOT known
                                {
                                    // The same relation solved for F1: F1 = F2 - Shift.
                                    _readers[ link.F1Number ].Time = _readers[ link.F2Number ].Time - link.Shift;
                                    _readers[ link.F1Number ].GroupNumber = n;
                                    _readers[ link.F1Number ].Score = link.Score;
                                    _readers[ link.F1Number ].MatchCount = link.MatchCount;
                                    gotLinks = true;
                                }
                                else
                                {
                                    _readers[ link.F1Number ].Score = Math.Min( link.Score, _readers[ link.F1Number ].Score );
                                    _readers[ link.F1Number ].MatchCount = Math.Min( link.MatchCount, _readers[ link.F1Number ].MatchCount );
                                }
                                temp.RemoveAt( i );
                            }
                        }
                    }
                }
                // The last sweep placed nothing yet removed every link touching a placed stream,
                // so all links left in temp belong to streams outside this group.
                n++;
            }

            // Shift all times such that they're non-negative.
            IEnumerable<SoundReader> alignedReaders = _readers.Where( r => r.Time != null );
            // Continuing the example above, group times 0, 2s and -3s have a minimum of -3s. After
            // shifting they become 3s, 5s and 0, so the earliest stream in each group starts at
            // zero.
            foreach( int groupNumber in alignedReaders.Select( r => r.GroupNumber ).Distinct() )
            {
                var sameGroupReaders = alignedReaders.Where( r => r.GroupNumber == groupNumber );
                TimeSpan minTime = sameGroupReaders.Min( ez => ez.Time.Value );
                if( minTime != TimeSpan.Zero )
                {
                    foreach( SoundReader reader in sameGroupReaders )
                    {
                        reader.Time -= minTime;
                    }
                }
            }
        }

        /// <summary>
        /// Synchronization parameters.
        /// </summary>
        private static class Parameters
        {
            /// <summary>
            /// Upper limit of the minimum number of common fingerprints.
            /// </summary>
            public static readonly int MaximumMinCandidateLinks = 8;

            /// <summary>
            /// Score below which a link is weak.
            /// </summary>
            public static readonly float LowScore = 0.005f;

            /// <summary>
            /// Score from which a link is strong.
            /// </summary>
            public static readonly float HighScore = 0.05f;

            /// <summary>
            /// Match count below which a link is weak.
            /// </summary>
            public static readonly int LowMatchCount = 2;

            /// <summary>
            /// Match count from which a link is strong.
            /// </summary>
            public static readonly int HighMatchCount = 4;

            /// <summary>
            /// Estimates confidence of a link.
            /// </summary>
            public static ConfidenceLevel GetConfidence( float score, int matchCount )
            {
                // Zero or negative input means there is no link evidence at all.
                if( score <= 0f || matchCount <= 0 )
                {
                    return ConfidenceLevel.None;
                }
                // Either value below its weak limit makes the link Low. For example, score 0.003
                // with 10 matches is Low.
                if( score < LowScore || matchCount < LowMatchCount )
                {
                    return ConfidenceLevel.Low;
                }
                // Both values must reach their strong limits. Score 0.06 with 4 matches is High,
                // while score 0.01 with 3 matches falls through to Middle.
                if( score >= HighScore && matchCount >= HighMatchCount )
                {
                    return ConfidenceLevel.High;
                }
                return ConfidenceLevel.Middle;
            }
        }

        /// <summary>
        /// Reads sound of a single stream.
        /// </summary>
        private sealed class SoundReader : IDisposable
        {
            private readonly StreamFileReader _file;
            private readonly string _name;
            private readonly int _frameCount;
            private readonly double _framesPerSecond;
            private readonly SoundStreamReader _stream;
            /// <summary>
            /// -1 marks a stream that no link has placed in a group.
            /// </summary>
            private int _groupNumber = -1;

            /// <summary>
            /// Constructor.
            /// </summary>
            public SoundReader( string path )
            {
                _name = path;
                FileStream file = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.Read );
                try
                {
                    _file = new StreamFileReader( file, true );
                    _frameCount = _file.FrameCount;
                    _framesPerSecond = _file.StreamInfo.FramesPerSecond;
                    _stream = new SoundStreamReader( _file );
                }
                catch( Exception )
                {
                    // Frees the file handle when a later step in the constructor throws; the
                    // exception is then rethrown unchanged.
                    file.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Path to the stream.
            /// </summary>
            public string Name
            {
                get { return _name; }
            }

            /// <summary>
            /// Number of video frames.
            /// </summary>
            public int FrameCount
            {
                get { return _frameCount; }
            }

            /// <summary>
            /// Video frame rate.
            /// </summary>
            public double FramesPerSecond
            {
                get { return _framesPerSecond; }
            }

            /// <summary>
            /// Sound stream.
            /// </summary>
            public SoundStreamReader Stream
            {
                get { return _stream; }
            }

            /// <summary>
            /// Sound fingerprint of the stream.
            /// </summary>
            public SoundFingerprint Fingerprint { get; private set; }

            /// <summary>
            /// Start time of the stream.
            /// </summary>
            public TimeSpan? Time { get; set; }

            /// <summary>
            /// Number of the group of linked streams.
            /// </summary>
            public int GroupNumber
            {
                get { return _groupNumber; }
                set { _groupNumber = value; }
            }

            /// <summary>
            /// Weakest score of the links.
            /// </summary>
            public float Score { get; set; }

            /// <summary>
            /// Weakest match count of the links.
            /// </summary>
            public int MatchCount { get; set; }

            /// <summary>
            /// Confidence level of the shift calculation.
            /// </summary>
            public ConfidenceLevel ConfidenceLevel
            {
                // Derived on each read from the weakest link values that CCalculateTime stored.
                get { return Parameters.GetConfidence( Score, MatchCount ); }
            }

            /// <summary>
            /// Creates timestamp of the stream.
            /// </summary>
            public SoundTimestamp CreateTimestamp()
            {
                if( !Time.HasValue )
                {
                    return default( SoundTimestamp );
                }
                // Converts the start time to a frame index. For example, 2.5s at 25 fps gives
                // Math.Round(62.5), which with the default to-even rounding is 62.
                int frame = (int) Math.Round( Time.Value.TotalSeconds * FramesPerSecond );
                // A start time outside the stream's frames yields the default timestamp, the same
                // as an unplaced stream.
                if( frame < 0 || frame >= FrameCount )
                {
                    return default( SoundTimestamp );
                }
                return new SoundTimestamp( Time, frame, GroupNumber, ConfidenceLevel );
            }

            public void Dispose()
            {
                // Only the file reader is disposed here; the sound stream reader was built on top
                // of it.
                _file.Dispose();
            }

            /// <summary>
            /// Reads sound fingerprints of the stream.
            /// </summary>
            public void ReadFingerprints()
            {
                // Reads the sound stream to compute the fingerprint, raising the Progress events
                // that SyncAll subscribed to.
                Fingerprint = SoundFingerprinter.Compute( Stream );
            }
        }
    }
}
