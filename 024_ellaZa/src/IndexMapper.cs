/*
 * Rewrites the histogram stored in a serialized Statistics section so that it has one entry per
 * output sample. Each entry is taken from a source index given by a range offset, a permutation
 * list or a caller's mapping. All three public methods funnel into RelocateStatistics, which
 * deserializes the section, rebuilds the histogram and writes it back. Sections with no bytes are
 * left untouched.
 */
using System;
using System.Collections.Generic;

internal sealed class IndexMapper : IImageDrawer {
    public void Draw(SerializedData section, int startSample, int endSample) {
        Func<int, int> func = sample => GetSampleModuloInSection(sample, startSample, endSample);
        RelocateStatistics(section, func, endSample - startSample);
    }

    /// <summary>
    /// With start 100 and end 110, sample 3 maps to 103, while sample 10 or -1 maps to -1.
    /// </summary>
    private static int GetSampleModuloInSection(int sample, int startSample, int endSample) {
        if (sample < 0 || sample >= endSample - startSample) return -1;
        return startSample + sample;
    }

    public void DrawIndexed(SerializedData section, IReadOnlyList<int> permutation) {
        Func<int, int> func = sample => GetSampleByIndex(sample, permutation);
        RelocateStatistics(section, func, permutation?.Count ?? 0);
    }

    private static int GetSampleByIndex(int sample, IReadOnlyList<int> samples) {
        return samples == null || samples.Count <= sample || sample < 0 ? -1 : samples[sample];
    }

    public void DrawMapped(SerializedData section, Func<int, int> relocate, int sampleCount) {
        Func<int, int> func = sample => -1 < sample && sample < sampleCount ? relocate(sample) : -1;
        RelocateStatistics(section, func, sampleCount);
    }

    private void RelocateStatistics(SerializedData section, Func<int, int> relocate, int sampleCount) {
        if (section.GetBytes() == null || section.GetBytes().Length == 0) return;
        Statistics statisticsSrc = new Statistics();
        statisticsSrc.Deserialize(section.GetBytes());
        section.SetData(RelocateStatistics(statisticsSrc, relocate, sampleCount).Serialize());
    }

    private Statistics RelocateStatistics(Statistics src, Func<int, int> relocate, int sampleCount) {
        int[] histogram = src.GetHistogram();
        if (histogram == null) {
            src.SetHistogram(null);
            return src;
        }

        int[] result = new int[sampleCount];
        List<int> unfilled = new List<int>();
        for (int sample = 0; sample < sampleCount; ++sample) {
            int index = relocate(sample);
            // Indexes past the source histogram give 0, while negative mappings are filled
            // afterwards.
            if (index >= 0) result[sample] = index < histogram.Length ? histogram[index] : 0;
            else unfilled.Add(sample);
        }

        // Unmapped samples copy the previous output entry in ascending order, so runs carry the
        // last value forward: mapping [5,-1,-1] gives three copies of entry 5. Sample 0 stays 0.
        for (int i = 0; i < unfilled.Count; ++i) {
            int sample = unfilled[i];
            if (sample > 0) result[sample] = result[sample - 1];
        }

        src.SetHistogram(result);
        return src;
    }
}
