/*
 * Turns 16-bit PCM audio into 20-bit hashes keyed by onset time. Samples are mixed to mono,
 * resampled to 11025 Hz and split by SpectrumAnalyzer into SampleSize bands per step, and each
 * band feeds its own BandProcessor. A processor windows its values every second input, runs a
 * weighted difference filter against a self-adjusting threshold, and records onset frames in a
 * six-slot ring. Gaps between stored onsets are hashed with the band number into the shared
 * KeyedValueIndex, and Flush must run after input ends to emit what the rings still hold.
 * CreateFilterBank separately supplies precomputed decay curves and step-to-time conversion.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;

internal sealed class OnsetDetector
{
    public static KeyedValueIndex DetectOnsets(IWaveProvider waveProvider)
    {
        var pcm16BitToSampleProvider = new Pcm16BitToSampleProvider(waveProvider);
        var wdlResamplingSampleProvider = GetResampler(pcm16BitToSampleProvider);
        var spectrumAnalyzer = new SpectrumAnalyzer(new LinearPredictionProvider(wdlResamplingSampleProvider, DetectorConstants.BandSettings.ChunkSize, DetectorConstants.BandSettings.GainFactor, DetectorConstants.BandSettings.FrequencyLimit));
        // Processor i keeps its own state and gets i as MonitorId, which becomes the fifth hashed
        // byte, so equal gaps in different bands give different hashes.
        var processors = new BandProcessor[SpectrumAnalyzer.SampleSize];
        for (var i = 0; i < SpectrumAnalyzer.SampleSize; i++)
        {
            processors[i] = new BandProcessor(i);
        }

        var index = new KeyedValueIndex();
        var buffer = new float[SpectrumAnalyzer.SampleSize];
        // Each pass yields one value per band, and band i only ever reaches processor i; the loop
        // runs until ComputeSpectrum returns false.
        while (spectrumAnalyzer.ComputeSpectrum(buffer))
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                processors[i].ProcessSample(buffer[i], index);
            }
        }

        // Onsets still held in each ring after the last frame would otherwise never reach the
        // index.
        for (var i = 0; i < processors.Length; i++)
        {
            processors[i].Flush(index);
        }

        return index;
    }

    private static ISampleProvider GetResampler(ISampleProvider input)
    {
        // Everything downstream, including the frame-to-time math, assumes this 11025 Hz rate.
        return new WdlResamplingSampleProvider(new MonoMixer(input, null), DetectorConstants.SampleRate);
    }

    public static IChannelTiming CreateFilterBank(int stretch)
    {
        return new FilterBank(stretch);
    }

    private sealed class FilterBank : IChannelTiming
    {
        private readonly double[] firstIntegral;

        private readonly double[] secondIntegral;
        private readonly double stepToTimeValue;
        private readonly int inLookAhead;
        private readonly int backLookAhead;

        public FilterBank(int stretch = 1)
        {
            // 11025 / 8.0 gives 1378.125; with stretch 1 that makes inLookAhead 2756 and
            // backLookAhead 55125, which also sizes both lookup tables.
            var msToSampleRate = DetectorConstants.SampleRate / DetectorConstants.BandDivisor;

            inLookAhead = (int)((msToSampleRate * 2) / stretch);
            backLookAhead = (int)((msToSampleRate * 40) / stretch);

            firstIntegral = new double[GetDroppedCount()];
            secondIntegral = new double[GetDroppedCount()];

            var B1 = new FilterShape();
            B1.SetAlpha(0.5);
            // Evaluate yields gamma * alpha^(t / beta), so with stretch 1 the first curve starts
            // at 0.12 and halves every 2 time units; a larger stretch halves it sooner.
            B1.SetBeta(2.0 / stretch);
            B1.SetGamma(0.12);

            var B2 = new FilterShape();
            B2.SetAlpha(B1.GetAlpha());
            B2.SetBeta(B1.GetBeta());
            // The second curve keeps the same decay but starts at a third of the height, 0.04.
            B2.SetGamma(B1.GetGamma() / 3);

            // One table step spans SampleSize * HopSize * BandDivisor samples, and dividing by the
            // sample rate turns it into seconds, which GetTimestamp relies on.
            var stepToMs = SpectrumAnalyzer.SampleSize * DetectorConstants.OnsetSettings.HopSize * DetectorConstants.BandDivisor;

            stepToTimeValue = 1.0 / DetectorConstants.SampleRate * stepToMs;

            //Fill the Lookup Table
            for (var i = 0; i < firstIntegral.Length; i++)
            {
                // Entry i holds each curve at time i * stepToTimeValue, so GetAverageRate and
                // GetPeakRate only accept indexes below GetDroppedCount.
                firstIntegral[i] = B1.Evaluate(i * stepToTimeValue);
                secondIntegral[i] = B2.Evaluate(i * stepToTimeValue);
            }
        }

        public int GetFrameCount() => inLookAhead;
        public int GetDroppedCount() => backLookAhead;

        public TimeSpan GetTimestamp(int bIndex) => cytaRia.TimeSpanHelper.FromSecondsPrecise(bIndex * stepToTimeValue);
        public double GetAverageRate(int index) => firstIntegral[index];
        public double GetPeakRate(int index) => secondIntegral[index];

        internal sealed class FilterShape
        {
            private double alpha;
            private double beta;
            private double gamma;

            public double GetAlpha() => alpha;

            public void SetAlpha(double value)
            {
                alpha = value;
            }

            public double GetBeta() => beta;

            public void SetBeta(double value)
            {
                beta = value;
            }

            public double GetGamma() => gamma;

            public void SetGamma(double value)
            {
                gamma = value;
            }

            public double Evaluate(double value)
            {
                // Worked case: alpha 0.5, beta 2, gamma 0.12 at t = 4 gives 0.25 * 0.12 = 0.03.
                return System.Math.Pow(GetAlpha(), value / GetBeta()) * GetGamma();
            }
        }
    }

    private static class DetectorConstants
    {
        public static readonly int SampleRate = 11025;
        public static readonly double BandDivisor = 8.0;

        public static class BandSettings
        {
            public static readonly int ChunkSize = 40;
            public static readonly float GainFactor = 0.125f;
            public static readonly int FrequencyLimit = 10000;
        }

        public static class OnsetSettings
        {
            public static readonly int HopSize = 2;
            public static readonly int WindowSize = 8;
            /// <summary>
            /// Counted in hop frames: an onset closer than 128 frames to the previous one replaces
            /// it.
            /// </summary>
            public static readonly int MinPeakGap = 128;
            /// <summary>
            /// After more than 345 frames without an onset, the threshold decay starts speeding up
            /// again.
            /// </summary>
            public static readonly int ResetInterval = 345;
            /// <summary>
            /// A new onset lifts the threshold to about 1.1 times the filter output that crossed
            /// it.
            /// </summary>
            public static readonly double PeakBoost = 1.100000023841858;
        }
    }

    private sealed class BandProcessor
    {
        /// <summary>
        /// Weights halve per step; five of them mean fil must hold 11 values to pair the newest
        /// with the oldest.
        /// </summary>
        private static readonly double[] Wcombo = new double[] { 1, 0.5, 0.25, 0.125, 0.0625 };

        private readonly int MonitorId;
        /// <summary>
        /// Adaptive level the filter output must exceed to count as an onset.
        /// </summary>
        private double threshold;
        /// <summary>
        /// Sets how slowly the threshold decays; larger means slower.
        /// </summary>
        private int schmittDeltaCount;
        private bool onsetNow;
        private bool onsetLast;
        private int beatSilenceCount;
        /// <summary>
        /// Previous filter output, carried into the next frame at 0.98 weight.
        /// </summary>
        private double mmeValue;
        private uint beatCounter;

        private readonly cytaRia.RingBuffer<float> buffer;
        private readonly float[] hann;
        /// <summary>
        /// Total inputs seen; drives both the warm-up and the hop timing.
        /// </summary>
        private int bufferCountOriginalValue;
        private int frameCount;
        private readonly cytaRia.RingBuffer<float> fil;
        /// <summary>
        /// Frame numbers of the last six recorded onsets, oldest first as read by AddToGrid.
        /// </summary>
        private readonly cytaRia.RingBuffer<int> beats = new cytaRia.RingBuffer<int>(6);

        public BandProcessor(int monitorId)
        {
            MonitorId = monitorId;
            buffer = new cytaRia.RingBuffer<float>(DetectorConstants.OnsetSettings.WindowSize);
            hann = GenerateHannFactors(DetectorConstants.OnsetSettings.WindowSize);
            bufferCountOriginalValue = 0;
            frameCount = 0;
            fil = new cytaRia.RingBuffer<float>(Wcombo.Length * 2 + 1);
        }

        private static float[] GenerateHannFactors(int frameSize)
        {
            var factors = new float[frameSize];
            // Dividing by frameSize - 1 makes the window symmetric: for 8 factors, k = 0 and k = 7
            // both give 0.
            var n = frameSize - 1;
            for (int k = 0; k < frameSize; k++)
            {
                factors[k] = (float)(0.5 * (1.0 - System.Math.Cos(2.0 * System.Math.PI * k / n)));
            }

            return factors;
        }

        public void ProcessSample(float timeDelta, KeyedValueIndex beatGrid)
        {
            buffer.Add(timeDelta);
            bufferCountOriginalValue++;

            // The first seven inputs only fill the buffer; from the eighth, inputs 8, 10, 12 and
            // so on each produce frames 0, 1, 2.
            if (bufferCountOriginalValue >= DetectorConstants.OnsetSettings.WindowSize)
            {
                //do the hop
                if (bufferCountOriginalValue % DetectorConstants.OnsetSettings.HopSize == 0)
                {
                    var weightedValue = 0.0f;
                    for (var i = 0; i < DetectorConstants.OnsetSettings.WindowSize; i++)
                    {
                        weightedValue += (buffer[i] * hann[i]);
                    }

                    // The square root compresses large windowed sums before filtering.
                    weightedValue = (float)System.Math.Sqrt(weightedValue);

                    // The first frame seeds the threshold with its own value so detection starts
                    // from the signal's level, and clears the remaining detector state.
                    if (frameCount == 0)
                    {
                        threshold = weightedValue;

                        schmittDeltaCount = 1;
                        onsetNow = false;
                        onsetLast = false;
                        beatSilenceCount = 0;
                        mmeValue = 0;

                        beatCounter = 0;
                    }

                    fil.Add(weightedValue);

                    int beatTime = FrameWork();
                    // Grid entries are written only once the six-slot ring is full; earlier onsets
                    // are just stored.
                    if (beatTime != -1 && beats.IsFull)
                    {
                        AddToGrid(MonitorId, beatGrid);
                    }

                    frameCount++;
                }
            }
        }

        /// <summary>
        /// Repeatedly drops the oldest stored onset and hashes what remains, so later onsets also
        /// serve as anchors after input ends.
        /// </summary>
        public void Flush(KeyedValueIndex beatGrid)
        {
            for (int i = 0; i < beats.Count; i++)
            {
                beats.RemoveFirst();
                AddToGrid(MonitorId, beatGrid);
            }
        }

        // Main Framework Function

        /******************************************************************************/
        /*! \brief Framework function of the beat tracking algorithm
          *
          * Function that causes the whole algorithm to be repeated when a new audio
          * frame is received
          */
        int FrameWork()
        {
            int counter = 0;
            double observationValue = 0;

            // By frameCount 10, fil has received 11 values, so every slot read below is filled;
            // earlier frames use only the carried value.
            if (frameCount >= 2 * Wcombo.Length)
                for (int i = 0; i < Wcombo.Length; i++)
                {
                    // Pairs slot 10 - i with slot i: i = 0 weighs slot 10 minus slot 0 by 1, i = 4
                    // weighs slot 6 minus slot 4 by 0.0625, and the middle slot 5 is unused.
                    observationValue += Wcombo[i] * (fil[fil.Capacity - 1 - i] - fil[fil.Capacity - 1 - (2 * Wcombo.Length - i)]);
                }
            observationValue += 0.98 * mmeValue;

            mmeValue = observationValue;

            onsetNow = observationValue > threshold;

            if (onsetNow)
            {
                threshold = observationValue * DetectorConstants.OnsetSettings.PeakBoost;
            }
            else
            {
                // Decay factor per frame is exp(-1 / count): count 1 gives about 0.368, count 100
                // about 0.990.
                threshold = threshold * System.Math.Exp(-1 / (double)schmittDeltaCount);
            }

            // Now do the peak picking...
            // Look to see if the schmitt trigger object has fired
            if (!onsetNow && onsetLast == true)
            {

                // beats[Count - 1] is the latest onset; if it lies under 128 frames back it is
                // replaced, and counter nets to 0 so no grid entry follows.
                if (beatCounter > 0 && frameCount - beats[beats.Count - 1] < DetectorConstants.OnsetSettings.MinPeakGap)
                {
                    beats.RemoveLast();
                    beatCounter--;
                    counter--;
                }
                beats.Add(frameCount);
                beatCounter++;
                beatSilenceCount = 0;
                counter++;
            }

            // The count grows by one each frame while onsets keep coming and shrinks toward 1 once
            // silence passes 345 frames.
            beatSilenceCount++;
            if (beatSilenceCount > DetectorConstants.OnsetSettings.ResetInterval)
            {
                if (schmittDeltaCount > 1)
                    schmittDeltaCount--;
            }
            else
            {
                schmittDeltaCount++;
            }
            // For next time around, so that the algorithm knows if a new peak has been seen before
            onsetLast = onsetNow;


            // Only a frame that added a new onset, with at least two stored, returns the previous
            // onset's frame.
            if (counter > 0 && beatCounter > 1) return beats[beats.Count - 2];
            return -1; // not a beat
        }

        int FrameToTime(int frames)
        {
            // Frames are divided by 8 and rounded, e.g. 80 frames become 10.
            return (int)System.Math.Round(frames / DetectorConstants.BandDivisor);
        }

        void AddToGrid(int monitorNo, KeyedValueIndex grid)
        {
            // Needs at least three onsets; columns left unset stay 0, so with three onsets the
            // last five entries hash zero gaps.
            if (beats.Count > 2)
            {
                var data = new byte[5];
                int[,] dat = new int[2, 6];
                // Every entry from this call is keyed by the oldest stored onset's time.
                int currBeat = FrameToTime(beats[0]);

                {
                    // Each column pairs a gap from an earlier onset with the gap to a later one;
                    // onsets at 0, 80 and 240 give column 0 as 80 and 160, hashed as 10 and 20.
                    dat[0, 0] = beats[1] - beats[0];
                    dat[1, 0] = beats[2] - beats[1];

                    if (beats.Count > 3)
                    {
                        dat[0, 1] = beats[1] - beats[0];
                        dat[1, 1] = beats[3] - beats[1];

                        dat[0, 2] = beats[2] - beats[0];
                        dat[1, 2] = beats[3] - beats[2];

                        if (beats.Count > 4)
                        {
                            dat[0, 3] = beats[1] - beats[0];
                            dat[1, 3] = beats[4] - beats[1];

                            dat[0, 4] = beats[2] - beats[0];
                            dat[1, 4] = beats[4] - beats[2];

                            dat[0, 5] = beats[3] - beats[0];
                            dat[1, 5] = beats[4] - beats[3];
                        }
                    }

                    for (int i = 0; i < 6; i++)
                    {
                        // Converted gaps above 32767 wrap when cast to short.
                        var fst = (short)FrameToTime(dat[0, i]);
                        var snd = (short)FrameToTime(dat[1, i]);

                        // Both gaps are stored high byte first, followed by the band number.
                        data[0] = (byte)(fst >> 8);
                        data[1] = (byte)(fst);

                        data[2] = (byte)(snd >> 8);
                        data[3] = (byte)(snd);

                        data[4] = (byte)monitorNo;

                        // Only the low 20 bits of the hash are kept as the stored value.
                        var hash = ByteHasher.ComputeHash(data, 2661677622u) & 0xFFFFF;
                        grid.Add(currBeat, hash);
                    }
                }
            }
        }

    }
}
