/*
 * Builds an asynchronous sample writer for a NAudio wave format; the writer takes a buffer, an
 * offset and a count.
 */
using System;
using System.Threading.Tasks;
using NAudio.Wave;

internal interface IAudioStreamFactory
{
    Func<byte[], int, int, Task> CreateSampleWriter(WaveFormat waveFormat);
}
