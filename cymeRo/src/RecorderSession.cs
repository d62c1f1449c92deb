/*
 * Manages one recording session's video, gyro and sound source bundles, building them on thread
 * pool threads and tearing them down. One static semaphore, shared by every instance, serializes
 * StartAsync, StopAsync and the work queued by Dispose. StartAsync first stops any running
 * bundles, raises Starting, builds the three bundles in parallel, stores them with a
 * SourceBundleInfo and raises Started. StopCoreAsync raises Stopping, clears the fields, disposes
 * the old bundles in parallel and raises Stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.Bundles;
using zensaNix.VideoPanel;
using zalleLixDepthSensorCalibration;
using cytaRia;

internal sealed class RecorderSession : IDisposable
{
    /// <summary>
    /// Static, so all sessions share this lock; with a count of one, only one start, stop or
    /// dispose runs at a time across all instances.
    /// </summary>
    private static readonly SemaphoreSlim semaphore    = new SemaphoreSlim(1);

    private VideoSourceBundle       videoBundle;
    private GyroSourceManager       gyroBundle;
    private SoundSourceSwitcher     soundBundle;
    private SourceBundleInfo        bundleInfo;

    private event EventHandler Starting;
    private event EventHandler Started;
    private event EventHandler Stopping;
    private event EventHandler Stopped;

    public VideoSourceBundle GetVideoBundle()
    {
        return videoBundle;
    }

    public GyroSourceManager GetGyroBundle()
    {
        return gyroBundle;
    }

    public SoundSourceSwitcher GetSoundBundle()
    {
        return soundBundle;
    }

    public SourceBundleInfo GetBundleInfo()
    {
        return bundleInfo;
    }

    public bool HasExtraScreens()
    {
        // True when the video and gyro screens together number more than one, since Skip(1) drops
        // the first. Needs a completed StartAsync, because the getters return null before that and
        // after a stop.
        return GetVideoBundle().GetScreens().Concat(GetGyroBundle().GetScreens()).Skip(1).Any();
    }

    public void AddStarting(EventHandler handler)
    {
        Starting += handler;
    }

    public void RemoveStarting(EventHandler handler)
    {
        Starting -= handler;
    }

    public void AddStarted(EventHandler handler)
    {
        Started += handler;
    }

    public void RemoveStarted(EventHandler handler)
    {
        Started -= handler;
    }

    public void AddStopping(EventHandler handler)
    {
        Stopping += handler;
    }

    public void RemoveStopping(EventHandler handler)
    {
        Stopping -= handler;
    }

    public void AddStopped(EventHandler handler)
    {
        Stopped += handler;
    }

    public void RemoveStopped(EventHandler handler)
    {
        Stopped -= handler;
    }

    public async Task StartAsync( IEnumerable<IVideoSource> videoSources, IEnumerable<IGyroSource> gyroSources, IEnumerable<ISoundSource> soundSources, ICameraRenderingPipelineFactory<IVideoPanelChannel> pipelineFactory, VideoRotation rotation )
    {
        await semaphore.WaitAsync();
        try
        {
            // Starting again replaces the current bundles: Stopping and Stopped are raised for the
            // old ones before Starting is raised.
            await StopCoreAsync();

            DelegateHelper.RaiseEvent(this, Starting);

            var video = Task.Run( () => new VideoSourceBundle( videoSources, pipelineFactory, rotation ) );
            var gsrc  = Task.Run( () => new GyroSourceManager( gyroSources ) );
            var ssrc  = Task.Run( () => new SoundSourceSwitcher( soundSources ) );

            try
            {
                // WhenAll waits for all three builds to finish even when one of them fails.
                await Task.WhenAll( video, gsrc, ssrc );
            }
            catch
            {
                // Any bundle that did build is disposed before the exception is rethrown. The
                // fields are still null from StopCoreAsync, so the session stays stopped and
                // Started is not raised.
                if (video.Status == TaskStatus.RanToCompletion) video.Result.Dispose();
                if (gsrc.Status == TaskStatus.RanToCompletion) gsrc.Result.Dispose();
                if (ssrc.Status == TaskStatus.RanToCompletion) ssrc.Result.Dispose();
                throw;
            }

            // Fields are assigned only after all three builds have succeeded.
            videoBundle = video.Result;
            gyroBundle  = gsrc.Result;
            soundBundle = ssrc.Result;

            bundleInfo  = new SourceBundleInfo( video.Result, gsrc.Result, ssrc.Result );

            DelegateHelper.RaiseEvent(this, Started);
        }
        finally
        {
            // Released in finally so a failed start does not block later starts and stops.
            semaphore.Release();
        }
    }

    public async Task StopAsync()
    {
        await semaphore.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            semaphore.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        // A null video bundle means not running, so stopping twice does nothing and raises no
        // events.
        if (videoBundle == null)
            return;

        DelegateHelper.RaiseEvent(this, Stopping);

        var prevVideo = videoBundle;
        var prevGyro = gyroBundle;
        var prevSound = soundBundle;

        // Fields are cleared before the disposal is awaited, so the getters return null while the
        // old bundles are being disposed.
        videoBundle = null;
        gyroBundle = null;
        soundBundle = null;
        bundleInfo = null;

        await Task.WhenAll( Task.Run( prevVideo.Dispose ),
                            Task.Run( prevGyro.Dispose ),
                            Task.Run( prevSound.Dispose ) );

        DelegateHelper.RaiseEvent(this, Stopped);
    }

    public void Dispose()
    {
        // Returns at once; the teardown runs later on a thread pool thread once the semaphore is
        // free, and it raises no Stopping or Stopped events.
        ThreadPool.QueueUserWorkItem(
            state =>
            {
                // A blocking Wait, as this runs on a pool thread rather than in an async method.
                semaphore.Wait();
                try
                {
                    if (videoBundle != null)
                    {
                        var prevVideo = videoBundle;
                        var prevGyro = gyroBundle;
                        var prevSound = soundBundle;
                        videoBundle = default;
                        gyroBundle = default;
                        bundleInfo = null;
                        // Unlike StopCoreAsync, the three bundles are disposed one after another.
                        prevVideo.Dispose();
                        prevGyro.Dispose();
                        prevSound.Dispose();
                    }

                }
                finally
                {
                    semaphore.Release();
                }
            });
    }
}
