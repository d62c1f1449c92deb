/*
 * Wraps an NAudio sample provider and replaces each sample with its linear-prediction residual:
 * the sample minus a weighted sum of the previous order samples. Read pulls source blocks into
 * inputBuffer. Filter updates a smoothed autocorrelation, derives the coefficients by the
 * Levinson–Durbin recursion and writes residuals to outputBuffer. CopyOutput then drains that
 * buffer across calls.
 */
using System;

internal sealed class LinearPredictionProvider : NAudio.Wave.ISampleProvider
{
    private readonly NAudio.Wave.ISampleProvider source;

    private readonly int order;
    private readonly float smoothing;

    private readonly float[] autocorrelation;

    private readonly float[] history;
    private readonly float[] coefficients;

    private readonly float[] inputBuffer;
    private readonly float[] outputBuffer;

    private int outputCount;
    private int outputPosition;

    public LinearPredictionProvider(NAudio.Wave.ISampleProvider source, int order, float smoothing, int bufferSize)
    {
        this.source = source;

        this.order = order;
        this.smoothing = smoothing;

        this.autocorrelation = new float[order + 1];
        // Lag 0 starts small but above zero, and Filter divides by its smoothed value.
        this.autocorrelation[0] = 1e-3f;

        this.history = new float[order + 1];
        this.coefficients = new float[order + 1];

        this.inputBuffer = new float[bufferSize];
        this.outputBuffer = new float[bufferSize];
    }

    public NAudio.Wave.WaveFormat WaveFormat
    {
        get
        {
            return this.source.WaveFormat;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Output left over from the previous call is served before any more source data is read.
        int read = this.CopyOutput(buffer, offset, count);
        while (read < count)
        {
            int sourceRead = this.source.Read(this.inputBuffer, 0, this.inputBuffer.Length);
            if (sourceRead <= 0)
            {
                break;
            }

            // Filter needs more than order samples to refill history. Shorter blocks are copied
            // unchanged and leave history as it was.
            if (sourceRead > this.order)
            {
                this.Filter(sourceRead);
            }
            else
            {
                Array.Copy(this.inputBuffer, this.outputBuffer, sourceRead);
            }

            this.outputCount = sourceRead;
            this.outputPosition = 0;

            read += this.CopyOutput(buffer, offset + read, count - read);
        }

        return read;
    }

    private int CopyOutput(float[] buffer, int offset, int count)
    {
        int left = Math.Min(count, this.outputCount - this.outputPosition);
        if (left > 0)
        {
            Array.Copy(this.outputBuffer, this.outputPosition, buffer, offset, left);
            this.outputPosition += left;
        }

        return left;
    }

    private void Filter(int count)
    {
        for (int lag = 0; lag <= this.order; lag++)
        {
            float sum = 0f;
            for (int i = lag; i < count; i++)
            {
                sum += this.inputBuffer[i]*this.inputBuffer[i - lag];
            }

            // Exponential smoothing: with an old value of 1, a block sum of 3 and smoothing 0.25,
            // the lag becomes 1 + 0.25 * 2 = 1.5.
            this.autocorrelation[lag] += this.smoothing*(sum - this.autocorrelation[lag]);
        }

        float error = this.autocorrelation[0];
        for (int m = 1; m <= this.order; m++)
        {
            float acc = 0f;
            for (int j = 1; j < m; j++)
            {
                acc += this.coefficients[j]*this.autocorrelation[m - j];
            }

            float reflection = (this.autocorrelation[m] - acc)/error;
            this.coefficients[m] = reflection;

            // Updates pairs in place from both ends. When m is even, the middle coefficient is
            // both low and high and ends as its old value times (1 - reflection).
            for (int j = 1; j <= m/2; j++)
            {
                float low = this.coefficients[j];
                float high = this.coefficients[m - j];
                this.coefficients[j]     = low - reflection*high;
                this.coefficients[m - j] = high - reflection*low;
            }

            // Each order shrinks the prediction error by the factor 1 - reflection squared.
            error = (1f - reflection*reflection)*error;
        }

        for (int i = 0; i < count; i++)
        {
            float prediction = 0f;

            int available = Math.Min(i, this.order);

            // Coefficients beyond i reach into the previous block through history; for example, i
            // = 0, j = 1 reads history[order], that block's last sample.
            for (int j = i + 1; j <= this.order; j++)
            {
                prediction += this.coefficients[j]*this.history[this.order + 1 + i - j];
            }

            for (int k = 1; k <= available; k++)
            {
                prediction += this.coefficients[k]*this.inputBuffer[i - k];
            }

            this.outputBuffer[i] = this.inputBuffer[i] - prediction;
        }

        // Keeps the last order + 1 inputs for the next block; coefficient j for sample i uses
        // history[order + 1 + i - j].
        for (int l = 0; l <= this.order; l++)
        {
            this.history[l] = this.inputBuffer[count - 1 - this.order + l];
        }
    }
}
