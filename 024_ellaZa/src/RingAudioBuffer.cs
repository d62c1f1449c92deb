/*
 * Holds five seconds of PCM in a fixed byte ring that NAudio drains through IWaveProvider.Read
 * while producers append with WriteBytes. The read and write positions are ever-growing byte
 * counts, mapped into the array by modulo. syncRoot serializes each whole read or write, while
 * positionLock lets the getters sample the positions without waiting on it. Writes that would
 * overrun unread bytes are dropped, and reads that run short of data are padded with silence.
 */
using System;
using System.Threading;
using NAudio.Wave;

sealed partial class RingAudioBuffer : IWaveProvider {
	readonly bool recordStereoMirrored;
	readonly WaveFormat format;
	readonly int bytesPerSecond;
	readonly byte[] buffer;
	long writePosition;
	long readPosition;
	readonly object syncRoot = new object();
	readonly ReaderWriterLockSlim positionLock = new ReaderWriterLockSlim();
	volatile float volume = 1;
	public RingAudioBuffer(int sampleRate, int bytesPerSample, int channels, bool recordStereoMirrored) {
		this.recordStereoMirrored = recordStereoMirrored;
		format = new WaveFormat(sampleRate, bytesPerSample * 8, channels);
		bytesPerSecond = sampleRate * bytesPerSample * channels;
		// For 48000 Hz, 2 bytes per sample and 2 channels, this is 192000 bytes per second, so the
		// ring is 960000 bytes.
		buffer = new byte[GetBytesPerSecond() * 5];
	}
	public WaveFormat WaveFormat => format;
	public float GetVolume() => volume;
	public void SetVolume(float value) => volume = value;
	public int GetBytesPerSecond() => bytesPerSecond;
	public int GetBufferLength() => buffer.Length;
	public int GetBufferedBytes() {
		positionLock.EnterReadLock();
		int buffered = (int) (writePosition - readPosition);
		positionLock.ExitReadLock();
		return buffered;
	}
	public long GetReadPosition() {
		positionLock.EnterReadLock();
		long position = readPosition;
		positionLock.ExitReadLock();
		return position;
	}
	public double GetReadPositionSeconds() {
		positionLock.EnterReadLock();
		double seconds = (double) readPosition / GetBytesPerSecond();
		positionLock.ExitReadLock();
		return seconds;
	}
	public int ReadBytes(byte[] data, int start, int count) {
		lock (syncRoot) {
			positionLock.EnterReadLock();
			int read = Math.Min(count, (int) (writePosition - readPosition));
			int offset = (int) (readPosition % buffer.Length);
			positionLock.ExitReadLock();
			int tail = buffer.Length - offset;
			// Splits the copy when the data crosses the array end. With 960000 bytes, offset
			// 959000 and read 2000, the first 1000 bytes come from the end and the next 1000 from
			// index 0.
			if (tail >= read) Read(offset, data, start, read);
			else {
				Read(offset, data, start, tail);
				Read(0, data, start + tail, read - tail);
			}
			positionLock.EnterWriteLock();
			readPosition += read;
			positionLock.ExitWriteLock();
			// On underrun the missing bytes are zeroed and count is still returned, so playback
			// continues with silence instead of stopping.
			if (count - read > 0) Array.Clear(data, start + read, count - read);
			return count;
		}
	}
	int IWaveProvider.Read(byte[] data, int start, int count) => ReadBytes(data, start, count);
	public void WriteBytes(byte[] data, int start, int count) {
		// Check if appending will overwrite unread bytes
		lock (syncRoot) {
			positionLock.EnterReadLock();
			bool fits = !(writePosition + count - readPosition > buffer.Length);
			positionLock.ExitReadLock();
			// The whole chunk is discarded, not truncated. For example, 959000 unread bytes plus a
			// 2000-byte write exceed 960000, so nothing is stored.
			if (!fits) return;
			WriteInternal(data, start, count);
		}
	}
	void WriteInternal(byte[] data, int start, int count) {
		positionLock.EnterReadLock();
		int position = (int) (writePosition % buffer.Length);
		positionLock.ExitReadLock();
		int tail = buffer.Length - position;
		// Wrapping WAV buffer around to the beginning?
		if (tail < count) {
			// The first part ends exactly at the array end and advances writePosition, so the
			// recursive second call starts at offset 0. The fit check keeps that second part
			// within the array.
			WriteInternal(data, start, tail);
			WriteInternal(data, start + tail, count - tail);
			return;
		}
		if (recordStereoMirrored) Flip(data, start, count, position);
		else CopyBuffer(data, start, count, position);
		positionLock.EnterWriteLock();
		writePosition += count;
		positionLock.ExitWriteLock();
	}
	void CopyBuffer(byte[] data, int start, int count, int position) {
		Buffer.BlockCopy(data, start, buffer, position, count);
	}
}
