/*
 * Forwards each submitted bitmap straight to the luminance source given at construction, and wraps
 * a background task so that building a holder around a null task throws.
 */
using System;

internal sealed class EventForwarder : IBitmapSink, IFrameSink
{
    private readonly ILuminanceSource target;

    public EventForwarder(ILuminanceSource target)
    {
        this.target = target;
    }

    public void Submit(IBitmapInfoProvider bitmap)
    {
        this.target.SetImage(bitmap);
    }
}

internal sealed class TaskHolder
{
    public TaskHolder(IBackgroundTask task)
    {
        if (task == null)
        {
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382326517));
        }
        Task = task;
    }

    public IBackgroundTask Task { get; }
}
