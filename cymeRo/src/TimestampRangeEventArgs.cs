/*
 * Carries the start and end ticks of a timestamp range to event handlers.
 */
using System;

sealed class TimestampRangeEventArgs : EventArgs
{
	public readonly long StartTicks;
	public readonly long EndTicks;

	internal TimestampRangeEventArgs(long from, long to)
	{
		StartTicks = from;
		EndTicks = to;
	}
}
