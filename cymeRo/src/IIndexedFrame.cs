/*
 * Releasable, disposable frame cursor that advances with MoveNext and exposes the current frame
 * index.
 */
using System;

internal interface IIndexedFrame : IReleasable, IDisposable
{
    int FrameIndex { get; }
    bool MoveNext();
}
