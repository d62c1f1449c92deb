/*
 * Estimates an integer offset for each detector's flash timeline relative to one base detector,
 * and returns null where no offset is found. Each detector's flashes are first turned into a
 * profile, a map from integer position to a bell-shaped weight around each flash time. The first
 * detector with the most flashes becomes the base. Any other detector with one flash is matched by
 * gap rules. Otherwise candidate flash pairings are tried, each is refined by correlating the two
 * profiles, and the strongest result is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class FlashAligner
{
    public static int?[] AlignSequences(IReadOnlyList<FlashDetector> detectors, IReadOnlyList<int> viewOrder)
    {
        var flashProfiles = new List<Dictionary<int, double>>();
        // Max throws on an empty detector list. If every count is zero, detector 0 becomes the
        // base and every other entry comes back null.
        var maxFlashes = detectors.Max(d => d.FlashCount());
        var baseDetector = -1;
        for (var d = 0; d < detectors.Count; d++)
        {
            var detectorProfile = DetectorProfile(detectors[d]);
            flashProfiles.Add(detectorProfile);
            if (detectors[d].FlashCount() == maxFlashes && baseDetector < 0)
                baseDetector = d;
        }

        var result = new int?[detectors.Count];
        // viewOrder values are passed through as the camera arguments of CalculateShift; only the
        // single-flash branch reads the d camera value.
        var baseCam = viewOrder[baseDetector];
        for (var d = 0; d < detectors.Count; d++)
        {
            var dCam = viewOrder[d];
            if (d == baseDetector)
            {
                result[d] = 0;
                continue;
            }

            var shift = CalculateShift(
                flashProfiles[baseDetector], detectors[baseDetector],
                flashProfiles[d], detectors[d],
                baseCam, dCam);
            // The shift is base time minus d time, the amount that moves d's flashes onto the base
            // timeline.
            result[d] = shift;
        }

        return result;
    }

    private static int? CalculateShift(Dictionary<int, double> aProfile, FlashDetector aDetector, Dictionary<int, double> dProfile, FlashDetector dDetector, int aCamera, int dCamera)
    {
        if (aDetector.FlashCount() == 0 || dDetector.FlashCount() == 0)
            return null;

        if (dDetector.FlashCount() == 1)
        {
            var dFlash = dDetector.DetectedFlashes[0].Time;

            if (aDetector.FlashCount() == 1)
                return (int)Math.Round(aDetector.DetectedFlashes[0].Time - dFlash);

            // The single d flash is accepted at a base flash when its time fits the gap to the
            // previous base flash and dCamera minus its time fits the gap to the next one, each
            // with 3 units of slack; the first match wins.
            var dFlash1 = dFlash;
            var dFlash2 = dCamera - dFlash;
            for (var i = 0; i < aDetector.FlashCount(); i++)
            {
                double? a1 = null;
                double? a2 = null;
                var aFlash = aDetector.DetectedFlashes[i].Time;
                if (i > 0)
                    a1 = aFlash - aDetector.DetectedFlashes[i - 1].Time;
                if (i < aDetector.FlashCount() - 1)
                    a2 = aDetector.DetectedFlashes[i + 1].Time - aFlash;
                // Example: base flashes at 10, 50 and 90, a d flash at 30 and dCamera 100 give 30
                // and 70. Flash 50 fails because 70 > 43, while flash 90 has no next gap and 30 <=
                // 43, so the shift is 60.
                if ((a1 == null || dFlash1 <= (a1.Value + 3)) && (a2 == null || dFlash2 <= (a2.Value + 3)))
                    return (int)Math.Round(aFlash - dFlash);
            }

            return null;
        }

        var shifts = new List<FlashPair>();

        for (var i = 0; i < aDetector.FlashCount(); i++)
        for (var d = 0; d < dDetector.FlashCount(); d++)
        {
            // Pairs the base's first flash with d's last, and the base's last flash with d's
            // first, are skipped.
            if (i == 0 && d == dDetector.FlashCount() - 1 || i == aDetector.FlashCount() - 1 && d == 0)
                continue;

            shifts.Add(new FlashPair
            {
                FlashA = aDetector.DetectedFlashes[i], FlashB = dDetector.DetectedFlashes[d], Distance = GetFlashScore(aDetector.DetectedFlashes[i], dDetector.DetectedFlashes[d])
            });
        }

        // Distance is the signed rounded time difference, so pairs run from most negative to most
        // positive. With the strict > below, the earlier pair wins a tie in magnitude.
        var ordered = shifts.OrderBy(s => s.Distance);

        var maximalMagnitude = 0d;
        int? bestShift = null;
        foreach (var shift in ordered)
        {
            var result = CalculateFlashShift(aProfile, shift.FlashA, dProfile, shift.FlashB, out var magnitude);
            if (magnitude > maximalMagnitude)
            {
                maximalMagnitude = magnitude;
                bestShift = result;
            }
        }

        // A best magnitude of 1.5 or less counts as no match.
        return maximalMagnitude > 1.5 ? bestShift : null;
    }

    private static int GetFlashScore(FlashDetector.Flash flash1, FlashDetector.Flash flash2)
    {
        var result = flash1.Time - flash2.Time;
        return (int)Math.Round(result);
    }

    private static int CalculateFlashShift(Dictionary<int, double> aProfile, FlashDetector.Flash aFlash, Dictionary<int, double> dProfile, FlashDetector.Flash dFlash, out double maximalMagnitude)
    {
        maximalMagnitude = 0;
        // Scores every offset within dFlash.Width of the pair's rounded time difference: it sums
        // d's profile weights times the base weight at position plus offset. Example: baseShift 40
        // with Width 3 scans 37 to 43. If no score exceeds zero, it returns 0 with magnitude 0.
        var baseShift = (int)Math.Round(aFlash.Time - dFlash.Time);
        var bestShift = 0;
        for (var offset = baseShift - dFlash.Width; offset <= baseShift + dFlash.Width; offset++)
        {
            var magnitude = 0d;
            foreach (var pair in dProfile)
            {
                var position = pair.Key + offset;
                if (aProfile.ContainsKey(position))
                    magnitude += pair.Value * aProfile[position];
            }

            if (magnitude > maximalMagnitude)
            {
                maximalMagnitude = magnitude;
                bestShift = offset;
            }
        }

        return bestShift;
    }

    private static Dictionary<int, double> DetectorProfile(FlashDetector detector)
    {
        var result = new Dictionary<int, double>();
        foreach (var flash in detector.DetectedFlashes)
            UpdateProfile(flash, result);
        return result;
    }

    private static void UpdateProfile(FlashDetector.Flash flash, Dictionary<int, double> profile)
    {
        // Width is an integer, so sigma uses integer division: Width 5 gives sigma 2 and variation
        // 4. Positions run from round(Time - Width) to round(Time + Width).
        var sigma = flash.Width / 2;
        var variation = sigma * sigma;
        var minPos = (int)Math.Round(flash.Time - flash.Width);
        var maxPos = (int)Math.Round((flash.Time + flash.Width));
        for (var i = minPos; i <= maxPos; i++)
        {
            var value = Math.Exp(-0.25 * Math.Pow(i - flash.Time, 2) / variation) / Math.Sqrt(sigma * Math.Sqrt(2 * Math.PI));
            // Where flashes overlap, a position keeps the larger weight rather than the sum.
            if (!profile.ContainsKey(i))
                profile.Add(i, value);
            else
            {
                value = Math.Max(value, profile[i]);
                profile[i] = value;
            }
        }
    }

    /// <summary>
    /// Distance is used only to order the candidate pairs.
    /// </summary>
    private struct FlashPair
    {
        public FlashDetector.Flash FlashA;
        public FlashDetector.Flash FlashB;
        public int Distance;
    }
}
