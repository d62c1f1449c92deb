/*
 * Enumerates frames from two streams of the source, built as a hand-written state machine. When a
 * primary stream exists, each primary frame is yielded, followed by the secondary frame at the
 * same index if the secondary stream has that many chunks. With no primary stream, the secondary
 * frames are yielded alone, in order. Chunk counts are taken once, at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

internal sealed partial class FrameSource : IDisposable
{
	private sealed partial class FrameEnumerator : IEnumerable<Frame>, IEnumerable, IEnumerator<Frame>, IEnumerator, IDisposable
	{
		[DebuggerHidden]
		public FrameEnumerator(int state)
		{
			this.state = state;
			this.initialThreadId = Environment.CurrentManagedThreadId;
		}

		bool IEnumerator.MoveNext()
		{
			// States: 0 not started, 1 after a primary frame, 2 after its paired secondary frame,
			// 3 after a secondary-only frame. Each case sets -1 first, so once the end is reached
			// every later call returns false.
			switch (this.state)
			{
			case 0:
				this.state = -1;
				this.primaryStream = this.source.FindStream(this.source.GetPrimaryStreamId());
				this.secondaryStream = this.source.FindStream(this.source.GetSecondaryStreamId());
				if (this.primaryStream != null)
				{
					// For example, primaryCount 3 and secondaryCount 2 yield P0, S0, P1, S1, P2.
					this.primaryCount = this.primaryStream.GetChunks().Count<Chunk>();
					this.secondaryCount = this.secondaryStream != null ? this.secondaryStream.GetChunks().Count<Chunk>() : 0;
					this.primaryIndex = 0;
					return this.MovePrimary();
				}
				if (this.secondaryStream != null)
				{
					this.secondaryCount = this.secondaryStream.GetChunks().Count<Chunk>();
					this.secondaryIndex = 0;
					return this.MoveSecondary();
				}
				return false;
			case 1:
				this.state = -1;
				if (this.secondaryStream != null && this.primaryIndex < this.secondaryCount)
				{
					// Uses primaryIndex, so the secondary stream is read only as far as the
					// primary count; past its own count its frames are skipped.
					this.current = this.source.GetFrame(this.source.GetSecondaryStreamId(), this.primaryIndex);
					this.state = 2;
					return true;
				}
				// There is no paired secondary frame, so go straight on to the next primary index.
				this.primaryIndex++;
				return this.MovePrimary();
			case 2:
				this.state = -1;
				this.primaryIndex++;
				return this.MovePrimary();
			case 3:
				this.state = -1;
				this.secondaryIndex++;
				return this.MoveSecondary();
			default:
				return false;
			}
		}

		private bool MovePrimary()
		{
			// Returning false here leaves state at -1, which ends the enumeration.
			if (this.primaryIndex >= this.primaryCount)
			{
				return false;
			}
			this.current = this.source.GetFrame(this.source.GetPrimaryStreamId(), this.primaryIndex);
			this.state = 1;
			return true;
		}

		private bool MoveSecondary()
		{
			if (this.secondaryIndex >= this.secondaryCount)
			{
				return false;
			}
			this.current = this.source.GetFrame(this.source.GetSecondaryStreamId(), this.secondaryIndex);
			this.state = 3;
			return true;
		}
	}
}
