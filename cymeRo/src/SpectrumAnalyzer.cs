/*
 * Turns a stream of float samples into an 8-value power spectrum, one frame per call.
 * ComputeSpectrum takes a 64-sample frame from NextCompleteAudioFrame, which slides over a buffer
 * refilled from the sample provider and advances 8 samples per frame. It then windows the frame,
 * folds it into 8 values and correlates them with precomputed cosine and sine rows. The read
 * offset and buffer length persist between calls, so every call moves the stream forward.
 */
using System;
using NAudio.Wave;

internal sealed class SpectrumAnalyzer
{
    public static readonly int SampleSize;
    public static readonly int BinCount;
    private static readonly float[] Window;
    private readonly ISampleProvider mSampleProvider;
    private readonly float[] mInputBuffer;
    private int mBufferLength;
    private int mBufferOffset;
    private readonly float[] mWindowedSignal;
    private readonly float[] mMixedInput;
    private readonly int mDecimatedFrameSize;
    private readonly float[,] mCosTable;
    private readonly float[,] mSinTable;

    /// <summary>
    /// The static constructor was lost to the protector; written in the plainest form from the class's own use:
    /// SampleSize bands and hop, a Hann window eight hops long.
    /// </summary>
    static SpectrumAnalyzer()
    {
        SampleSize = 8;
        Window = new float[SampleSize * 8];
        for (int i = 0; i < Window.Length; i++)
        {
            // The denominator is the window length rather than length minus one. Window[0] is 0,
            // Window[32] is 1, and Window[63] stays just above 0.
            Window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Window.Length));
        }
    }

    public SpectrumAnalyzer(ISampleProvider sampleProvider)
    {
        mSampleProvider = sampleProvider;
        int sampleRate = sampleProvider.WaveFormat.SampleRate;
        mInputBuffer = new float[sampleRate];
        int windowSize = Window.Length;
        mWindowedSignal = new float[windowSize];
        // With a 64-sample window this is 64 / 8 = 8 values per folded frame.
        mDecimatedFrameSize = windowSize / SampleSize;
        mMixedInput = new float[mDecimatedFrameSize];
        mCosTable = new float[SampleSize, mDecimatedFrameSize];
        mSinTable = new float[SampleSize, mDecimatedFrameSize];
        for (int i = 0; i < SampleSize; i++)
        {
            for (int j = 0; j < mDecimatedFrameSize; j++)
            {
                // Row i uses the odd multiplier 2i+1, and j is shifted by 4, so phase is measured
                // from the fifth folded sample.
                mCosTable[i, j] = (float)Math.Cos((2 * i + 1) * (j - 4) * 0.19634954084936207);
                mSinTable[i, j] = (float)Math.Sin((2 * i + 1) * (j - 4) * 0.19634954084936207);
            }
        }
    }

    public bool ComputeSpectrum(float[] spectrum)
    {
        // When no full frame is available, the method returns false and spectrum is left
        // untouched. The array needs at least 8 elements.
        if (!NextCompleteAudioFrame()) return false;
        for (int i = 0; i < Window.Length; ++i)
        {
            // Windowing happens in place because mWindowedSignal is a fresh copy of the frame on
            // every call.
            mWindowedSignal[i] = mWindowedSignal[i] * Window[i];
        }
        for (int i = 0; i < mDecimatedFrameSize; i++)
        {
            mMixedInput[i] = mWindowedSignal[i];
        }
        // Folding: mMixedInput[i] sums the windowed samples at i, i+8, … i+56, so mMixedInput[2]
        // adds indices 2, 10, … 58.
        for (int i = 0; i < mDecimatedFrameSize; i++)
        {
            for (int j = 1; j < SampleSize; ++j)
            {
                mMixedInput[i] += mWindowedSignal[i + mDecimatedFrameSize * j];
            }
        }
        for (int i = 0; i < SampleSize; i++)
        {
            float real = 0, imaginary = 0;
            for (int j = 0; j < mDecimatedFrameSize; j++)
            {
                real += mCosTable[i, j] * mMixedInput[j];
                imaginary -= mSinTable[i, j] * mMixedInput[j];
            }
            // This stores power, not magnitude, because no square root is taken.
            spectrum[i] = real * real + imaginary * imaginary;
        }
        return true;
    }

    private bool NextCompleteAudioFrame()
    {
        // Consecutive frames overlap by 56 samples. The buffer is refilled only when the next
        // 64-sample frame would pass the valid data.
        if (mBufferOffset + mWindowedSignal.Length > mBufferLength)
        {
            int leftChunk = Math.Max(0, mBufferLength - mBufferOffset);
            if (leftChunk > 0)
            {
                // copy leftover frame part to the beginning
                Array.Copy(mInputBuffer, mBufferOffset, mInputBuffer, 0, leftChunk);
            }
            // fill the remainder of the buffer with new data from the sample provider
            int data = mSampleProvider.Read(mInputBuffer, leftChunk, mInputBuffer.Length - leftChunk);
            // At end of stream Read returns 0, so the length stays below 64 and every later call
            // returns false.
            mBufferLength = leftChunk + data;
            mBufferOffset = 0;
        }

        if (mBufferOffset + mWindowedSignal.Length > mBufferLength) return false; // no complete frames yet
        Array.Copy(mInputBuffer, mBufferOffset, mWindowedSignal, 0, mWindowedSignal.Length);
        // With a 44100-float buffer, the frame at offset 44040 would need index 44103. The 60
        // leftover samples then move to the front before the refill.
        mBufferOffset += SampleSize;
        return true;
    }
}
