/*
 * Runs a timed, group-by-group background evaluation over the video sources of a bundle and
 * reports the per-source tracking results. SetBundleInfo stores the bundle and splits its sources
 * into evaluation groups. StartAsync then maps depth coordinates, creates a tracking session and
 * records each group for the configured delay before restarting the whole bundle. A nested state
 * object snapshots the video mode and every source property when a session starts, so a later
 * bundle change can decide whether the session must be discarded. Listeners subscribe through a
 * lock-free delegate field and are notified after resets and completed runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.Rendering;

/// <summary>
/// Provides a type to automate the process of configuring the device and waiting for the background to be recorded.
/// </summary>
internal sealed class BundleSourceController
{
  /// <summary>
  /// Keeps its own copy of the bundle plus the session snapshot that decides whether a reset is
  /// needed.
  /// </summary>
  private readonly BundleState state = new BundleState();

  /// <summary>
  /// One array per evaluation group, built by GroupSources; null until a bundle is set.
  /// </summary>
  private cymeRo.Base.VideoSource.IVideoSource[][]? sourceGroups;
  private cymeRo.Recorder.Bundles.SourceBundleInfo? bundleInfo;

  private bool isActive;
  private EventHandler? changed;
  /// <summary>
  /// Seconds each group is recorded; also drives the estimate in GetTotalSlots.
  /// </summary>
  private int delaySeconds = 5;

  /// <summary>
  /// Returns the number of seconds to wait after each recording attempt.
  /// </summary>
  public int GetDelaySeconds() => this.delaySeconds;

  /// <summary>
  /// Sets the number of seconds to wait after each recording attempt.
  /// </summary>
  public void SetDelaySeconds(int novalue) => this.delaySeconds = novalue;

  /// <summary>
  /// Returns the total duration, in seconds, of the background evaluation.
  /// </summary>
  public int GetTotalSlots()
  {
    // Adds the one-second settle pause per group to the recording time. For example, 3 groups with
    // a 5-second delay give 15 + 3 = 18, or 17 when no source is working, because the first group
    // then skips its pause.
    if (this.sourceGroups is null || this.sourceGroups.Length == 0)
      return 0;

    var additional = this.HasWorkingSources()
      ? this.sourceGroups.Length
      : this.sourceGroups.Length - 1;

    return this.sourceGroups.Length * this.GetDelaySeconds() + additional;
  }

  /// <summary>
  /// Returns the input parameters for device configuration and background capturing.
  /// </summary>
  public cymeRo.Recorder.Bundles.SourceBundleInfo? GetBundleInfo() => this.bundleInfo;

  /// <summary>
  /// Sets the input parameters for device configuration and background capturing.
  /// </summary>
  public void SetBundleInfo(cymeRo.Recorder.Bundles.SourceBundleInfo? novalue)
  {
    this.bundleInfo = novalue;
    this.state.SetBundleInfo(novalue);
    // Groups are rebuilt from every new bundle so StartAsync iterates the current sources.
    this.sourceGroups = novalue is null
      ? null
      : GroupSources(novalue.GetVideoSources());

    // NeedsReset only returns false while a session exists, so when ResetIfChanged returns true
    // ResetSession has already raised the event; this raises it in the other case, giving one
    // notification per non-null bundle.
    if (novalue is not null && !this.ResetIfChanged())
      this.OnChanged();
  }

  /// <summary>
  /// Gives each depth sensor that needs solo evaluation its own group and puts all other sources in
  /// one final group, dropping empty groups. For example, solo sensors A and B plus camera C give
  /// [[A], [B], [C]]; if every source is solo, the empty remainder is removed.
  /// </summary>
  private static cymeRo.Base.VideoSource.IVideoSource[][] GroupSources(IEnumerable<cymeRo.Base.VideoSource.IVideoSource> novalue)
  {
    var selfEvalSensors = novalue
      .OfType<cymeRo.Base.VideoSource.IDepthSensor>()
      .Where(x => x.RequiresSoloBackgroundEvaluation);

    var selfEvalSensorWise = selfEvalSensors
      .Select(x => new cymeRo.Base.VideoSource.IVideoSource[] { x });

    var remainder = novalue
      .Except(selfEvalSensors)
      .ToArray();

    return selfEvalSensorWise
      .Concat(new[] { remainder })
      .Where(x => x.Length > 0)
      .ToArray();
  }

  /// <summary>
  /// A source counts as working when its status is anything but Error.
  /// </summary>
  private bool HasWorkingSources()
  {
    if (this.GetBundleInfo() is not null)
      return this.GetBundleInfo()!.GetVideoSources().Any(x => x.Status != VideoSourceStatus.Error);
    return false;
  }

  private VideoSourceTracker? GetSession() => this.state.GetSession();
  private void SetSession(VideoSourceTracker? session) => this.state.SetSession(session);

  public bool IsActive() => this.isActive;
  private void SetActive(bool isActive) => this.isActive = isActive;

  public bool IsSessionRunning()
  {
    if (this.GetSession() is not null)
      return this.GetSession()!.HasBodyData();

    return false;
  }

  /// <summary>
  /// Discards the session when the snapshot no longer matches the bundle and reports whether it
  /// did.
  /// </summary>
  public bool ResetIfChanged()
  {
    if (!this.state.NeedsReset())
    {
      this.ResetSession();
      return true;
    }

    return false;
  }

  public void ResetSession()
  {
    if (this.GetSession() is not null)
    {
      this.SetSession(null);
      this.OnChanged();
    }
  }

  /// <summary>
  /// Cancellation propagates out of here, so the final change notification is raised only after a
  /// run that finishes normally.
  /// </summary>
  public async Task StartAsync(CancellationToken ct)
  {
    ct.ThrowIfCancellationRequested();
    this.ResetSession();
    this.SetActive(true);
    try
    {
      await this.RunAsync(ct);
    }
    finally
    {
      // Always turns rendering off and marks the controller inactive, even when the run fails or
      // is cancelled.
      this.GetBundleInfo()!.ApplyRenderingRate(RenderingRate.Off);
      this.GetBundleInfo()!.Dispose();
      this.SetActive(false);
    }

    this.OnChanged();
  }

  private async Task RunAsync(CancellationToken ct)
  {
    // Coordinate mappings are updated at Good rendering rate before switching to Best for
    // recording.
    this.GetBundleInfo()!.ApplyRenderingRate(RenderingRate.Good);

    await this.UpdateCoordinateMappingsAsync().ConfigureAwait(false);

    this.GetBundleInfo()!.ApplyRenderingRate(RenderingRate.Best);

    ct.ThrowIfCancellationRequested();

    // Creating the session also snapshots the video mode and all source properties in BundleState.
    this.SetSession(new VideoSourceTracker(this.GetBundleInfo()!.GetVideoSources()));
    // Only the first group skips its settle pause when no source is working; every later group
    // waits.
    var detectBackground = this.HasWorkingSources();
    try
    {
      foreach (var varGroup in this.sourceGroups!)
      {
        await this.ProcessGroupAsync(varGroup, detectBackground, ct).ConfigureAwait(false);
        detectBackground = true;
        ct.ThrowIfCancellationRequested();
      }
    }
    catch (OperationCanceledException)
    {
    }

    await this.GetBundleInfo()!.StartAsync(null).ConfigureAwait(false);
    ct.ThrowIfCancellationRequested();
    await Task.Run(() => this.GetSessionResults()).ConfigureAwait(false);
  }

  /// <summary>
  /// Updates every depth sensor's mapping in parallel and completes when all have finished.
  /// </summary>
  private Task UpdateCoordinateMappingsAsync() => Task.WhenAll(this.GetBundleInfo()!.GetVideoSources().OfType<cymeRo.Base.VideoSource.IDepthSensor>().Select(a => Task.Run(() => a.UpdateCoordinateMapping())));

  /// <summary>
  /// Starts only this group's sources, optionally waits one second, then records the session for
  /// the configured delay.
  /// </summary>
  private async Task ProcessGroupAsync(cymeRo.Base.VideoSource.IVideoSource[] sources, bool detectBackground, CancellationToken ct)
  {
    await this.GetBundleInfo()!.StartAsync(sources).ConfigureAwait(false);
    this.GetBundleInfo()!.Dispose();

    if (detectBackground)
      await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);

    ct.ThrowIfCancellationRequested();

    this.GetSession()!.Start();
    await Task.Delay(TimeSpan.FromSeconds(this.GetDelaySeconds()), ct).ConfigureAwait(false);
    this.GetSession()!.Stop();
  }

  /// <summary>
  /// Lock-free subscribe: retries when another thread replaced the delegate between the read and
  /// the compare-exchange.
  /// </summary>
  public void AddChangedHandler(EventHandler handler)
  {
    while (true)
    {
      var prev = this.changed;
      var next = (EventHandler?)Delegate.Combine(prev, handler);
      if (ReferenceEquals(Interlocked.CompareExchange(ref this.changed, next, prev), prev))
        break;
    }
  }

  public void RemoveChangedHandler(EventHandler handler)
  {
    while (true)
    {
      var prev = this.changed;
      var next = (EventHandler?)Delegate.Remove(prev, handler);
      if (ReferenceEquals(Interlocked.CompareExchange(ref this.changed, next, prev), prev))
        break;
    }
  }

  /// <summary>
  /// Results are only available once a session exists and no run is in progress.
  /// </summary>
  public bool CanStop()
  {
    if (this.GetSession() is not null)
      return !this.IsActive();
    return false;
  }

  public IReadOnlyList<TrackingState>? GetSessionResults()
  {
    if (!this.CanStop())
      return null;

    return this.GetSession()!.GetChannelStates(this.GetBundleInfo()!.GetVideoSources(), this.GetBundleInfo()!.GetVideoRotations());
  }

  public bool HasFailedPoints()
  {
    if (!this.CanStop())
      return false;

    var points = this.GetSessionResults();

    // Reports failure when any source's primary result is NotEnoughFloorPoints.
    return points!.Any(x => x.GetPrimaryResult() == FloorPointResult.NotEnoughFloorPoints);
  }

  public float? GetMinBackgroundArea()
  {
    if (this.GetBundleInfo() is not null)
      return this.GetBundleInfo()!.GetVideoSourceStatistics().Min(x => x.CurrentBackgroundArea);

    return null;
  }

  public bool HasLowBackground()
  {
    if (this.GetBundleInfo() is null)
      return false;
    var stats = this.GetBundleInfo()!.GetVideoSourceStatistics();
    // Compares each source's current background area against its own threshold.
    return stats.Any(x => x.CurrentBackgroundArea < x.LowBackgroundThreshold);
  }

  private void OnChanged()
  {
    this.UpdateBundleStatus();
    DelegateHelper.RaiseEvent(this, this.changed);
  }

  private void UpdateBundleStatus()
  {
    if (this.GetBundleInfo() is not null)
    {
      // Pushes the current results to the bundle; these are null while running or with no session.
      IReadOnlyList<TrackingState> data = this.GetSessionResults();
      this.GetBundleInfo()!.SetSources(data);
      this.GetBundleInfo()!.Dispose();
    }
  }

  /// <summary>
  /// Pairs one property of one source with the value it had when the binding was created.
  /// </summary>
  private sealed class PropertyBinding
  {
    private readonly cymeRo.Base.ISourceBase source;
    private readonly cymeRo.Base.IProperty property;
    private readonly object? initialValue;

    public PropertyBinding(cymeRo.Base.ISourceBase source, cymeRo.Base.IProperty property)
    {
      this.source = source;
      this.property = property;
      this.initialValue = this.ReadInitialValue();
    }

    public cymeRo.Base.ISourceBase GetSource() => this.source;

    public cymeRo.Base.IProperty GetProperty() => this.property;

    public object? GetInitialValue() => this.initialValue;

    /// <summary>
    /// Reads the property's current value, or null when the source no longer exposes it.
    /// </summary>
    public object? ReadInitialValue()
    {
      if (this.source.AllProperties.Contains(this.property))
        return this.source.GetProperty(this.property);
      return null;
    }

    /// <summary>
    /// A property whose auto-mode property exists and is currently on never counts as changed;
    /// otherwise the stored and current values are compared with Equals.
    /// </summary>
    public bool HasChangedFromInitial() => !((this.property.AutoModeProperty is not null) &&
                                             (this.source.AllProperties.Contains(this.property.AutoModeProperty)) &&
                                             (bool)this.source.GetProperty(this.property.AutoModeProperty)!) &&
                                           !Equals(this.initialValue, this.ReadInitialValue());
  }

  private sealed class BundleState
  {
    private VideoSourceTracker? session;

    private CompoundVideoMode? videoMode;
    private PropertyBinding[]? bindings;
    private cymeRo.Recorder.Bundles.SourceBundleInfo? bundleInfo;

    public cymeRo.Recorder.Bundles.SourceBundleInfo? GetBundleInfo() => this.bundleInfo;

    public void SetBundleInfo(cymeRo.Recorder.Bundles.SourceBundleInfo? bundleInfo)
    {
      this.bundleInfo = bundleInfo;
    }

    public VideoSourceTracker? GetSession() => this.session;

    /// <summary>
    /// Setting a session captures the bundle's video mode and a binding for every property of every
    /// source; clearing it drops both.
    /// </summary>
    public void SetSession(VideoSourceTracker? session)
    {
      this.session = session;

      if (session is not null)
      {
        this.videoMode = this.GetBundleInfo()!.VideoMode;
        this.bindings = this.GetBundleInfo()!.GetVideoSources()
          .SelectMany(x => x.AllProperties.Select(y => new PropertyBinding(x, y)))
          .ToArray();
      }
      else
      {
        this.videoMode = null;
        this.bindings = null;
      }
    }

    /// <summary>
    /// Returns true with no session, false with no bundle, and true when the video mode is equal,
    /// every bundle source is tracked by the session, and no binding has changed.
    /// </summary>
    public bool NeedsReset()
    {
      if (this.session is null)
        return true;

      if (this.GetBundleInfo() is null)
        return false;

      if (Equals(this.GetBundleInfo()!.VideoMode, this.videoMode) &&
          this.GetBundleInfo()!.GetVideoSources().All(this.IsTrackedSource) &&
          !this.bindings!.Any(a => a.HasChangedFromInitial()))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// A source is tracked when the session's own source list contains it.
    /// </summary>
    private bool IsTrackedSource(cymeRo.Base.VideoSource.IVideoSource source)
    {
      return this.GetSession()!.GetSources().Contains(source);
    }
  }
}
