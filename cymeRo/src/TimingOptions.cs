/*
 * Immutable set of options, all assigned once in the constructor: an optional duration, an
 * optional frame limit, an index and a detail level.
 */
using System;

struct TimingOptions
{
 public readonly TimeSpan? Duration;

 public readonly int? MaxFrames;

 public readonly int Index;

 public readonly DetailLevel Mode;

 public TimingOptions(TimeSpan? duration, int? maxFrames, int index, DetailLevel mode)
 {
  Duration = duration;

  MaxFrames  = maxFrames;

  Index  = index;

  Mode  = mode;
 }
}
