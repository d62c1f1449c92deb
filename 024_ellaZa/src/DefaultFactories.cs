/*
 * Plays audio through an NAudio WaveOutEvent that pulls its samples from a RingAudioBuffer.
 * Callers push bytes with Write, start playback with Flush, and read levels and positions back as
 * bytes or seconds. Device creation, Play, Dispose and GetPosition all go through disp.RunSync.
 * SharedFrameBuffer guards one byte array with a single lock object.
 */
using System;
using System.Threading;
using NAudio.Wave;

sealed class AudioPlaybackDevice : IAudioStream, IDisposable {
	readonly RingAudioBuffer mem;
	readonly DispatcherThread disp;
	readonly WaveOutEvent naudioOutDevice;
	internal AudioPlaybackDevice(int deviceNumber, RingAudioBuffer buffer, DispatcherThread disp) {
		this.mem = buffer;
		this.disp = disp;
		naudioOutDevice = CreateNAudioOut(deviceNumber);
	}
	WaveOutEvent CreateNAudioOut(int deviceNumber) {
		WaveOutEvent tmp = null;
		disp.RunSync(() => {
			tmp = new WaveOutEvent {
				DesiredLatency = 100,
				DeviceNumber = deviceNumber
			};
			tmp.Init(mem);
		});
		return tmp;
	}
	public double GetVolume() => mem.GetVolume();
	public void SetVolume(double value) {
		// Clamps to the range 0..1 before narrowing to float, so 1.7 becomes 1 and -0.2 becomes 0.
		value = Math.Min(1, Math.Max(0, value));
		mem.SetVolume((float) value);
	}
	public void Write(byte[] data, int start, int count) => mem.WriteBytes(data, start, count);
	public void Flush() => disp.RunSync(naudioOutDevice.Play);
	public void Dispose() => disp.RunSync(naudioOutDevice.Dispose);
	public int GetBufferLength() => mem.GetBufferLength();
	/// <summary>
	/// Gives the ring's capacity in seconds; the ring holds five seconds of bytes, so this yields
	/// 5.
	/// </summary>
	public double GetPitch() => mem.GetBufferLength() / (double) mem.GetBytesPerSecond();
	public int GetSampleRate() => mem.GetBufferedBytes();
	public double GetPeak() => mem.GetBufferedBytes() / (double) mem.GetBytesPerSecond();
	public double GetLatency() => naudioOutDevice.DesiredLatency / 1000.0;
	public int GetBytesPerSecond() => mem.GetBytesPerSecond();
	public long GetPosition() {
		long bytePosition = 0;
		disp.RunSync(() => bytePosition = naudioOutDevice.GetPosition());
		return bytePosition;
	}
	public double GetPositionSeconds() => GetPosition() / (double) GetBytesPerSecond();
	public long GetReadPosition() => mem.GetReadPosition();
	public double GetGain() => mem.GetReadPositionSeconds();
}

class SharedFrameBuffer : IBufferFrame {
	readonly byte[] buffer;
	readonly object locker = new object();
	public SharedFrameBuffer(byte[] buffer) {
		this.buffer = buffer;
	}
	public int GetLength() => buffer.Length;
	public void UseBuffer(Action<byte[]> action) {
		lock (locker) {
			action(buffer);
		}
	}
	public byte[] GetBuffer() {
		// Returns with the lock still held, so the same thread must call Unlock afterwards,
		// because Monitor.Exit fails on a thread that does not own the lock.
		Monitor.Enter(locker);
		return buffer;
	}
	public void Unlock() {
		Monitor.Exit(locker);
	}
}
