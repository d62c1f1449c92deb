/*
 * Draws a byte block at a position, or remaps it through an index list or through a function with
 * a count.
 */
using System;
using System.Collections.Generic;

internal interface IFrameMapper
{
    void DrawFrame(ByteBlock block, int x, int y);
    void Apply(ByteBlock block, IReadOnlyList<int> mapping);
    void Apply(ByteBlock block, Func<int, int> mapping, int count);
}
