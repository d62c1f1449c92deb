/*
 * Event data carrying two video panel screens, a source and a target, set at construction and read
 * back through getters; nothing checks them for null.
 */
using System;

using zensaNix.VideoPanel;

internal sealed class ScreenChangedEventArgs : EventArgs
{
    private readonly VideoPanelScreen sourceScreen;
    private readonly VideoPanelScreen targetScreen;

    public ScreenChangedEventArgs(VideoPanelScreen sourceScreen, VideoPanelScreen targetScreen)
    {
        this.sourceScreen = sourceScreen;
        this.targetScreen = targetScreen;
    }

    public VideoPanelScreen GetSourceScreen()
    {
        return sourceScreen;
    }

    public VideoPanelScreen GetTargetScreen()
    {
        return targetScreen;
    }
}
