/*
 * Pairs frame metadata with a byte buffer and forwards every buffer call to the inner buffer; when
 * no inner buffer is given, it creates a SharedFrameBuffer sized by the metadata's stride.
 */
using System;

internal sealed class BufferedTransport : IBufferedFrame, IBufferFrame
{
	private readonly IFrameMetadata m_metadata;
	private readonly IBufferFrame m_inner;

	public BufferedTransport(IFrameMetadata metadata, IBufferFrame inner = null)
	{
		this.m_metadata = metadata;
		this.m_inner = inner ?? new SharedFrameBuffer(metadata.GetStride());
	}

	public IFrameMetadata GetFrameMetadata()
	{
		return this.m_metadata;
	}

	public byte[] GetBuffer()
	{
		return this.m_inner.GetBuffer();
	}

	public void Unlock()
	{
		this.m_inner.Unlock();
	}

	public void UseBuffer(Action<byte[]> action)
	{
		this.m_inner.UseBuffer(action);
	}
}
