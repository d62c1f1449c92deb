/*
 * Finds short brightness pulses in per-frame luminance and records them in a FlashDetector. Both
 * methods take frame-to-frame luminance differences and derive a sliding noise threshold with a
 * 41-wide filter. They then scan for a clear rise followed by a clear fall within a maximum span.
 * Each pulse is added at a luminance-weighted centre frame offset by BeginFrame. DetectPulses uses
 * an average filter and a span derived from FPS. DetectMedianPulses uses a median filter, a second
 * statistical threshold and a fixed span of 6.
 */
using cytaRia.Imaging;
using zalleLixMath;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class PeriodicPulseDetector
{
    ///<summary>Search for double flashes by certain time period</summary>
    public static FlashDetector DetectPulses(LuminanceData flashdata, double FPS)
    {
        // With 42 frames or fewer than that needed, i.e. fewer than 42, nothing is analysed and an
        // empty detector is returned.
        if (flashdata.FramesCount < 42) return new FlashDetector();
        double[] delta = new double[flashdata.FramesCount];
        double[] deltaFiltered = new double[flashdata.FramesCount];
        // Index 0 stays 0; deltaFiltered keeps the sign of each change and delta holds its
        // magnitude.
        for (int i = 1; i < delta.Length; i++)
        {
            deltaFiltered[i] = flashdata.LuminanceByFrame[i] - flashdata.LuminanceByFrame[i - 1];
            delta[i] = Math.Abs(deltaFiltered[i]);
        }
        double[] dataFiltered = SignalFilters.AverageFilter(delta, 41);
        double[] averageDelta = new double[flashdata.FramesCount];
        for(int i=0;i< averageDelta.Length; i++)
        {
            // Frame i uses dataFiltered[i - 20], e.g. frame 25 uses entry 5; the first and last 20
            // frames reuse the end values, and the threshold is five times that level.
            if (i < 20) averageDelta[i] = dataFiltered[0];
            else if (i > averageDelta.Length - 20 - 1) averageDelta[i] = dataFiltered[dataFiltered.Length - 1];
            else averageDelta[i] = dataFiltered[i - 20];
            averageDelta[i] *= 5;
        }

        int startFlashFrame = -1;
        int endFlashFrame = -1;
        FlashDetector res = new FlashDetector();
        // Maximum rise-to-fall span in frames, e.g. 30 FPS gives 12 and 120 FPS gives 3.
        int maxPeriod = (int)Math.Round(360 / FPS);
        double luma;
        for (int frame = 0; frame < deltaFiltered.Length; frame++)
        {
            // Changes below the local threshold become 0, so luma is positive on a clear rise,
            // negative on a clear fall and 0 otherwise.
            luma = Math.Abs(deltaFiltered[frame]) < averageDelta[frame] ? 0 : deltaFiltered[frame];
            if (startFlashFrame < 0)
            {
                if (luma > 0) startFlashFrame = frame;
            }
            else if(frame - startFlashFrame > maxPeriod + 1)
            {
                // A candidate that has gone more than maxPeriod + 1 frames since its rise is
                // dropped.
                startFlashFrame = -1;
                endFlashFrame = -1;
            }
            else if (luma < 0) endFlashFrame = frame;
            else if (luma == 0 && endFlashFrame > 0)
            {
                // Consecutive falls keep moving endFlashFrame, so the pulse closes at the first
                // quiet frame after the last fall.
                int flashLength = endFlashFrame - startFlashFrame;
                double flashFrame = startFlashFrame;
                // A length of 1 uses the start frame. Longer pulses use the luminance-weighted
                // mean of frames start..end-1; e.g. frames 10 and 11 with luminance 100 and 300
                // give (1000 + 3300) / 400 = 10.75.
                if (flashLength > 1)
                {
                    flashFrame = 0;
                    double lumaSum = 0;
                    for (int i = startFlashFrame; i < endFlashFrame; i++)
                    {
                        flashFrame += i * flashdata.LuminanceByFrame[i];
                        lumaSum += flashdata.LuminanceByFrame[i];
                    }
                    flashFrame /= lumaSum;
                }
                // Strength is half the signed rise minus the signed fall, e.g. +800 and -600 give
                // 700; only strengths above 500 are recorded.
                double flashLuma = Math.Abs(deltaFiltered[startFlashFrame] - deltaFiltered[endFlashFrame]) / 2;
                if (flashLuma > 500) res.AddFlash(flashdata.BeginFrame + flashFrame, flashLength, flashLuma, maxPeriod);
                startFlashFrame = -1;
                endFlashFrame = -1;
            }
        }
        return res;
    }

    ///<summary>Search for double flashes for different FPS</summary>
    public static FlashDetector DetectMedianPulses(LuminanceData flashdata)
    {
        if (flashdata.FramesCount < 42) return new FlashDetector();
        // Arrays have FramesCount - 1 entries; entry i is the change from frame i to frame i + 1.
        double[] deltaAbs = new double[flashdata.FramesCount - 1];
        double[] deltaFiltered = new double[flashdata.FramesCount - 1];
        double[] delta = new double[flashdata.FramesCount - 1];
        for (int i = 0; i < deltaAbs.Length; i++)
        {
            double[] luma = flashdata.LuminanceByFrame;
            delta[i] = luma[i + 1] - luma[i];
            deltaFiltered[i] = delta[i];
            deltaAbs[i] = Math.Abs(deltaFiltered[i]);
        }

        double[] dataFiltered = SignalFilters.MedianFilter(deltaAbs, 41);
        for (int i = 0; i < deltaAbs.Length; i++)
        {
            // Pass 1: changes above the local median level are zeroed, leaving the smaller nonzero
            // changes as noise samples.
            double threshold = i > 20 ? (i < deltaAbs.Length - 20 ? dataFiltered[i - 20] : dataFiltered[dataFiltered.Length - 1]) : dataFiltered[0];
            if (deltaAbs[i] > threshold) deltaFiltered[i] = 0;
        }

        // Pass 2: at each position with 20 entries on both sides, the threshold is the largest
        // absolute noise value plus three population standard deviations of the noise. Where there
        // is no noise the threshold is MaxValue, so nothing passes there.
        double[] threshold2 = new double[deltaFiltered.Length - 40];
        for (int it = 20; it < deltaFiltered.Length - 20; it++)
        {
            IEnumerable<double> nonZero = deltaFiltered.Where((l, ti) => ti >= it - 20 && ti <= it + 20 && deltaFiltered[ti] != 0);
            if (nonZero.Any())
            {
                double maxNoise = nonZero.Max(l => Math.Abs(l));
                double avgNoise = nonZero.Average();
                double stdevNoise = Math.Sqrt(nonZero.Average(v => Math.Pow(v - avgNoise, 2)));
                threshold2[it - 20] = maxNoise + 3 * stdevNoise;
            }
            else threshold2[it - 20] = double.MaxValue;
        }

        // Pass 3 rebuilds deltaFiltered from the raw deltas, keeping only those whose magnitude
        // exceeds the local threshold; edge positions use the first or last threshold.
        for (int it = 0; it < deltaFiltered.Length; it++)
        {
            double threshold = it > 20 ? (it < deltaFiltered.Length - 20 ? threshold2[it - 20] : threshold2[threshold2.Length - 1]) : threshold2[0];
            if (Math.Abs(delta[it]) > threshold) deltaFiltered[it] = delta[it];
            else deltaFiltered[it] = 0;
        }

        FlashDetector res = new FlashDetector();
        int startFlashFrame = -1;
        for (int frame = 0; frame < deltaFiltered.Length; frame++)
        {
            // A rise opens a candidate, which is dropped after more than 6 steps without a fall.
            // The first fall closes it at once, without waiting for a quiet frame.
            if (startFlashFrame < 0)
            {
                if (deltaFiltered[frame] > 0) startFlashFrame = frame;
            }
            else if (frame - startFlashFrame > 6)
            {
                startFlashFrame = -1;
            }
            else if (deltaFiltered[frame] < 0)
            {
                int flashLength = frame - startFlashFrame;
                // Because entry i is a change into frame i + 1, a one-step pulse sits at
                // startFlashFrame + 1. Longer pulses weight frames start+1..frame; e.g. start 10
                // and fall at 12 weight frames 11 and 12.
                double flashFrame = startFlashFrame + 1;
                if (flashLength > 1)
                {
                    flashFrame = 0;
                    double lumaSum = 0;
                    for (int i = startFlashFrame; i < frame; i++)
                    {
                        flashFrame += (i + 1) * flashdata.LuminanceByFrame[i + 1];
                        lumaSum += flashdata.LuminanceByFrame[i + 1];
                    }
                    flashFrame /= lumaSum;
                }
                // No minimum strength is applied here, and the span limit passed on is 6.
                res.AddFlash(flashdata.BeginFrame + flashFrame, flashLength, (deltaFiltered[startFlashFrame] - deltaFiltered[frame]) / 2, 6);
                startFlashFrame = -1;
            }
        }
        return res;
    }
}
