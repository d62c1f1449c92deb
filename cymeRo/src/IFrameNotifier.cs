/*
 * Adds and removes handlers for frame events that carry ContextEventArgs.
 */
using System;

internal interface IFrameNotifier
{
    void AddFrameHandler(EventHandler<ContextEventArgs> handler);
    void RemoveFrameHandler(EventHandler<ContextEventArgs> handler);
}
