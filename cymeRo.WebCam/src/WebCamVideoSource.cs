/*
 * Wraps a DirectShow capture device as an IVideoSource. It builds a WebCamDev from a DsDevice,
 * derives the offered video modes and adjustable camera properties from it, and streams frames to
 * PrimaryFrameReady. WebCamDev calls go through dispatcherThread.Invoke, except when that thread
 * is already disposed. Public members serialize on syncRoot, while frame delivery uses a separate
 * frameBufferSync lock. Callers Init with a mode from SupportedModes before StartStreaming; status
 * moves Ready, Initialized, Streaming and back, becomes Error on failure or device loss, and
 * becomes Unknown after Dispose. A half-second dispatcher timer polls for device loss, and
 * TryToRenewIfNeeded rebuilds the device once the source is in Error.
 */
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.WebCam.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using zensaNix;
using DirectShowLib;

namespace cymeRo.WebCam
{
  class WebCamVideoSource : IVideoSource
  {
    public const string ModelPrefixOfAlexPopovichPsEyeCam = "PS3Eye Camera";
    /// <summary>
    /// Modes below this frame rate are dropped in CalculateSupportedModes. Together with the QVGA
    /// width check, this is the last filter applied before sorting.
    /// </summary>
    public const int MinimumFramesPerSecond = 10;
    /// <summary>
    /// Returned by the field-of-view getters only for the special-cased model and only when the
    /// primary resolution is 16:9.
    /// </summary>
    public const double C922HorizontalFovDegrees = 70.42796;
    public const double C922VerticalFovDegrees = 43.3067;

    public WebCamVideoSource(DsDevice dsDevice, DispatcherThread dispatcherThread, bool forceUniformTempo)
    {
      this.dispatcherThread = dispatcherThread;
      this.forceUniformTempo = forceUniformTempo;
      // Created disabled. CreateWebCamDev enables it and stores the device in Tag only once a
      // device with at least one mode exists, and DestroyWebCamDev disables it again.
      dispatcherTimer = dispatcherThread.CreateTimer(TimeSpan.FromSeconds(0.5), DispatcherPriority.Background, OnDispatcherTimer);
      dispatcherTimer.IsEnabled = false;

      trace = new TraceWriter($"{typeof(WebCamVideoSource).FullName} [Device={dsDevice.DevicePath}]");
      trace.Information("Object creating");

      statusAndErrorPair = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
      ModelName = dsDevice.Name;
      DevicePath = dsDevice.DevicePath;

      var dsDeviceCapture = dsDevice;
      // The device is built on the dispatcher thread, as later WebCamDev calls are. Failures
      // caught inside CreateWebCamDev leave the source in Error instead of throwing from the
      // constructor.
      dispatcherThread.Invoke(() =>
      {
        CreateWebCamDev(dsDeviceCapture);
      });

      trace.Information("Object created");
    }

    private void OnDispatcherTimer(object sender, EventArgs e)
    {
      // The device is read from Tag rather than from the webCamDev field, so the tick needs no
      // syncRoot. Tag is null whenever the device has been destroyed, which turns the tick into a
      // no-op.
      var webCamDev = dispatcherTimer.Tag as WebCamDev;
      EventCode eventCode;
      if (webCamDev != null && webCamDev.TryGetMediaEvent(out eventCode))
      {
        if (eventCode == EventCode.DeviceLost)
        {
          trace.Information("DeviceLost event received");
          // The timer tick runs on the dispatcher, and a thread holding syncRoot may be waiting
          // for the dispatcher in Invoke; teardown therefore runs on a pool thread, so waiting for
          // syncRoot blocks neither. The status is checked again because Dispose or a renewal may
          // have run in between.
          System.Threading.ThreadPool.QueueUserWorkItem(_ =>
          {
            lock (syncRoot)
            {
              if (statusAndErrorPair.Status != VideoSourceStatus.Error && statusAndErrorPair.Status != VideoSourceStatus.Unknown)
              {
                Deinit();
                DisposableHelper.SafeDispose(dsDevice);
                dsDevice = null;
                statusAndErrorPair.SetError("Connection lost");
              }
            }
          });
        }
      }
    }

    /// <summary>
    /// Takes ownership of newDsDevice: it either becomes the current device when rebuilding from
    /// Error, or it is disposed before returning. Init passes the current dsDevice, which by
    /// reference equality is never disposed here; with it, a rebuild happens only after an error.
    /// </summary>
    internal bool TryToRenewIfNeeded(DsDevice newDsDevice)
    {
      lock (syncRoot)
      {
        trace.Information("TryToRenewIfNeeded");

        bool res = true;

        // A device is rebuilt only after it was lost (Error). Any other status keeps the current
        // WebCamDev, and res stays true.
        if (Status == VideoSourceStatus.Error)
        {
          dispatcherThread.Invoke(() =>
          {
            DestroyWebCamDev();
            res = CreateWebCamDev(newDsDevice);
          });
        }

        // CreateWebCamDev assigns dsDevice before its try block, so after any rebuild dsDevice
        // already equals newDsDevice. Only a new device that was not used reaches this dispose.
        if (!ReferenceEquals(newDsDevice, dsDevice))
        {
          trace.Information("newDsDevice.Dispose()");
          newDsDevice.Dispose();
        }

        trace.Information("TryToRenewIfNeeded, res = {0}", res);
        return res;
      }
    }

    public void Dispose()
    {
      lock (syncRoot)
      {
        trace.Information("Disposing");

        // Streaming is stopped first, so the frame buffer is released and no frames are raised
        // during teardown.
        StopStreaming();

        // When the dispatcher thread is already disposed, the device is destroyed directly on the
        // calling thread.
        if (dispatcherThread.IsDisposed)
        {
          DestroyWebCamDev();
        }
        else
        {
          dispatcherThread.Invoke(() =>
          {
            DestroyWebCamDev();
          });
        }

        if (dsDevice != null)
        {
          trace.Information("dsDevice.Dispose()");
          dsDevice.Dispose();
          dsDevice = null;
        }

        // Unknown marks the source as disposed. The queued device-loss work and Deinit both skip
        // their status changes in this state.
        statusAndErrorPair.SetNonErrorStatus(VideoSourceStatus.Unknown);

        trace.Information("Disposed");
      }
    }

    public IEnumerable<VideoMode> SupportedModes
    {
      get
      {
        lock (syncRoot)
        {
          return modes;
        }
      }
    }

    public VideoMode DefaultMode
    {
      get
      {
        lock (syncRoot)
        {
          return defaultMode;
        }
      }
    }

    /// <summary>
    /// Returns false without throwing in four cases: the device is gone, renewal fails, the mode is
    /// not in modesMap, or the device rejects the mode. A rejected mode also sets Error.
    /// </summary>
    public bool Init(VideoMode mode)
    {
      lock (syncRoot)
      {
        trace.Information("Init({0})", mode);

        if (dsDevice == null)
          return false;

        if (!TryToRenewIfNeeded(dsDevice))
          return false;

        if (!modesMap.TryGetValue(mode, out var modeInfo))
        {
          trace.Warning("Unknown mode {0}", mode);
          return false;
        }

        // Assigned before the device accepts the mode. CreateFrameBuffer later sizes the buffer
        // from this mode's primary channel.
        currentMode = mode;

        try
        {
          dispatcherThread.Invoke(() => webCamDev.SetCurrentMode(modeInfo));
        }
        catch (Exception ex)
        {
          trace.Warning(ex);
          statusAndErrorPair.SetError(ex);
          return false;
        }

        // Runs after every mode change, so the special-cased model's focus is forced again once
        // the new mode is set.
        SetFocusForLogitechC922();

        statusAndErrorPair.SetNonErrorStatus(VideoSourceStatus.Initialized);

        return true;
      }
    }

    public bool StartStreaming()
    {
      lock (syncRoot)
      {
        trace.Information("StartStreaming()");

        // Streaming needs a completed Init; Ready, Streaming or error states are refused.
        if (webCamDev == null || Status != VideoSourceStatus.Initialized)
        {
          trace.Warning("WebCam in wrong status {0}", Status);
          return false;
        }

        // The buffer has to exist before the device starts calling OnNewFrame; frames that arrive
        // while it is null are dropped.
        CreateFrameBuffer();

        try
        {
          // OnNewFrame is passed to the device as its frame callback. streaming is set only after
          // that call returns, so OnFrameReady ignores earlier frames.
          dispatcherThread.Invoke(() => webCamDev.StartStreaming(OnNewFrame));
          streaming = true;
          statusAndErrorPair.SetNonErrorStatus(VideoSourceStatus.Streaming);
          return true;
        }
        catch (Exception ex)
        {
          trace.Warning(ex);
          statusAndErrorPair.SetError(ex);

          return false;
        }
      }
    }

    public void StopStreaming()
    {
      // Cleared before taking syncRoot, so OnFrameReady drops frames at once even while another
      // thread holds the lock. The buffer is released under its own frameBufferSync lock.
      streaming = false;
      ReleaseFrameBuffer();

      lock (syncRoot)
      {
        trace.Information("StopStreaming()");

        if (webCamDev != null)
        {
          if (dispatcherThread.IsDisposed)
          {
            webCamDev.StopStreaming();
          }
          else
          {
            dispatcherThread.Invoke(() => webCamDev.StopStreaming());
          }

          // Only a Streaming status drops back to Initialized. Error and other states are left
          // unchanged, so calling this while idle does not alter status.
          if (Status == VideoSourceStatus.Streaming)
            statusAndErrorPair.SetNonErrorStatus(VideoSourceStatus.Initialized);
        }
      }
    }

    public void Deinit()
    {
      StopStreaming();

      lock (syncRoot)
      {
        trace.Information("Deinit()");

        // The device and its mode lists are kept and only the selected mode is forgotten, so Init
        // can run again without a renewal.
        currentMode = null;

        if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
          statusAndErrorPair.SetNonErrorStatus(VideoSourceStatus.Ready);
      }
    }

    public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

    /// <summary>
    /// Only a primary channel exists here: handlers added to this event are discarded and never
    /// invoked.
    /// </summary>
    public event EventHandler<FrameReadyArgs> SecondaryFrameReady
    {
      add
      {
      }
      remove
      {
      }
    }

    public string ModelName { get; private set; }

    /// <summary>
    /// Looked up from the device name on every access, and compared against DeviceModels entries to
    /// special-case models.
    /// </summary>
    internal VideoDeviceModelInfo DeviceModel => DeviceModels.GetByModelName(ModelName);

    public string ModelImageResourceName => DeviceModels.GetByModelName(ModelName).ImageResourceName;

    public string DevicePath { get; private set; }

    public VideoMode CurrentMode
    {
      get
      {
        lock (syncRoot)
        {
          return currentMode;
        }
      }
    }

    public VideoSourceStatus Status => statusAndErrorPair.Status;

    public string ErrorMessage => statusAndErrorPair.ErrorMessage;

    public event EventHandler StatusChanged
    {
      add => statusAndErrorPair.Changed += value;
      remove => statusAndErrorPair.Changed -= value;
    }

    /// <summary>
    /// Checks the value, then that the property is enabled, then maps it to its DirectShow enum.
    /// Range and enumeration values set PropertyValue.Value, and boolean values set IsAuto.
    /// Unsupported property classes throw NotSupportedException instead of returning false.
    /// </summary>
    public bool SetProperty(IProperty property, object value)
    {
      trace.Information("SetProperty({0}, {1})", property.Name, value);

      // Validated before taking the lock, so an invalid value is rejected without touching the
      // device.
      if (!property.IsValueCorrect(value))
      {
        trace.Warning("Incorrect value {0}", value);
        return false;
      }

      lock (syncRoot)
      {
        if (!IsPropertyEnabled(property))
        {
          trace.Warning("Property {0} is not enabled", property.Name);
          return false;
        }

        // KeyValuePair is a struct, so a failed Find yields a pair whose Key is null rather than a
        // null pair.
        var pair = propertyPairs.Find(p => p.Key.Equals(property));
        if (pair.Key == null)
        {
          trace.Warning("Unknown property {0}", property.Name);
          return false;
        }

        int? valueRangeInt = null;
        bool? valueBoolean = null;
        if (property is RangeProperty)
        {
          if (!RangeProperty.TryCastValue(value, out var valueInt))
          {
            trace.Warning("Value {0} can't be cast to int", value);
            return false;
          }
          valueRangeInt = valueInt;
        }
        else if (property is EnumerationProperty)
        {
          if (!(value is int valueInt))
          {
            trace.Warning("Value {0} can't be cast to int", value);
            return false;
          }
          valueRangeInt = valueInt;
        }
        else if (property is BooleanProperty)
        {
          if (!BooleanProperty.TryCastValue(value, out var valueBool))
          {
            trace.Warning("Value {0} can't be cast to bool", value);
            return false;
          }
          valueBoolean = valueBool;
        }
        else
        {
          throw new NotSupportedException($"Unknown property type {property.GetType()}");
        }

        bool res = false;
        WebCamDev.PropertyValue pv = default;
        var propEnum = pair.Value;
        var enumType = propEnum.GetType();

        // Read-modify-write: the current value is fetched first so that the field not being set
        // keeps its device value. For example, setting a boolean to true while the current Value
        // is 50 writes Value 50 with IsAuto true.
        if (enumType == typeof(VideoProcAmpProperty))
        {
          DispatcherInvokeWithErrorHandling(() =>
          {
            res = webCamDev.TryGetPropertyValue((VideoProcAmpProperty)propEnum, out pv);
          });
          // A failed read returns false before anything is written. A dispatcher exception, which
          // also sets Error, fails the read too.
          if (!res)
            return res;

          pv.Value = valueRangeInt ?? pv.Value;
          pv.IsAuto = valueBoolean ?? pv.IsAuto;

          DispatcherInvokeWithErrorHandling(() =>
          {
            res = webCamDev.SetPropertyValueNoThrow((VideoProcAmpProperty)propEnum, pv);
          });
        }
        else if (enumType == typeof(CameraControlProperty))
        {
          DispatcherInvokeWithErrorHandling(() =>
          {
            res = webCamDev.TryGetPropertyValue((CameraControlProperty)propEnum, out pv);
          });
          if (!res)
            return res;

          pv.Value = valueRangeInt ?? pv.Value;
          pv.IsAuto = valueBoolean ?? pv.IsAuto;

          DispatcherInvokeWithErrorHandling(() =>
          {
            res = webCamDev.SetPropertyValueNoThrow((CameraControlProperty)propEnum, pv);
          });
        }
        else
        {
          throw new NotSupportedException("Unknown type of enum value " + enumType);
        }

        return res;
      }
    }

    /// <summary>
    /// Returns an int Value for range and enumeration properties and the IsAuto flag for boolean
    /// ones. An unknown property gives null, and a failed device read gives the property's
    /// DefaultValue.
    /// </summary>
    public object GetProperty(IProperty property)
    {
      lock (syncRoot)
      {
        var pair = propertyPairs.Find(p => p.Key.Equals(property));
        if (pair.Key == null)
        {
          trace.Warning("Unknown property {0}", property.Name);
          return null;
        }

        WebCamDev.PropertyValue pv = default;
        var ok = false;
        var propEnum = pair.Value;
        var enumType = propEnum.GetType();

        if (enumType == typeof(VideoProcAmpProperty))
        {
          DispatcherInvokeWithErrorHandling(() =>
          {
            ok = webCamDev.TryGetPropertyValue((VideoProcAmpProperty)propEnum, out pv);
          });
        }
        else if (enumType == typeof(CameraControlProperty))
        {
          DispatcherInvokeWithErrorHandling(() =>
          {
            ok = webCamDev.TryGetPropertyValue((CameraControlProperty)propEnum, out pv);
          });
        }
        else
        {
          throw new NotSupportedException("Unknown type of enum value " + enumType);
        }

        if (!ok)
          return property.DefaultValue;

        return property is BooleanProperty ? pv.IsAuto : pv.Value;
      }
    }

    /// <summary>
    /// A property is disabled in three cases: it is unknown, it maps to Focus on the special-cased
    /// model, or it is a range whose auto-mode companion reads anything but false.
    /// </summary>
    public bool IsPropertyEnabled(IProperty property)
    {
      lock (syncRoot)
      {
        var has = AllProperties.Any(p => p.Equals(property));

        if (!has)
        {
          trace.Warning("Unknown property {0}", property.Name);

          return false;
        }

        if (DeviceModel == DeviceModels.LogitechC922)
        {
          if (Equals(propertyPairs.SingleOrDefault(p => p.Key.Equals(property)).Value, CameraControlProperty.Focus))
            return false;
        }

        if (property is RangeProperty rangeProperty)
        {
          if (rangeProperty.AutoModeProperty is IBooleanProperty autoModeProperty)
          {
            // GetProperty re-enters syncRoot on the same thread, which lock permits. If the
            // companion reads true or null, the range counts as disabled and SetProperty on it
            // returns false.
            return (bool?)GetProperty(autoModeProperty) == false;
          }
        }

        return true;
      }
    }

    /// <summary>
    /// An exception from the marshalled action becomes Error status and a false return. Result
    /// flags set inside the action stay false when it threw.
    /// </summary>
    private bool DispatcherInvokeWithErrorHandling(Action action)
    {
      try
      {
        dispatcherThread.Invoke(action);
        return true;
      }
      catch (Exception e)
      {
        statusAndErrorPair.SetError(e);
        return false;
      }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the device is being
    /// rebuilt.
    /// </summary>
    public IEnumerable<IProperty> AllProperties
    {
      get
      {
        lock (syncRoot)
        {
          return propertyPairs.Select(pair => pair.Key).ToList();
        }
      }
    }

    /// <summary>
    /// Exact cross-multiplied check. For 1280x720 both sides give 11520, so it passes; for 640x480
    /// the sides are 5760 and 7680, so it fails.
    /// </summary>
    private static bool Is16to9Resolution(VideoResolution resolution)
    {
      return resolution.Width * 9 == resolution.Height * 16;
    }

    /// <summary>
    /// The result depends on the primary channel's resolution in CurrentMode, which takes syncRoot;
    /// the channel argument does not affect it.
    /// </summary>
    public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
    {
      if (DeviceModel == DeviceModels.LogitechC922)
      {
        var mode = CurrentMode;
        if (mode != null)
        {
          if (Is16to9Resolution(mode.PrimaryChannelDescriptor.Resolution))
          {
            return C922HorizontalFovDegrees;
          }
        }
      }

      return null;
    }

    public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
    {
      if (DeviceModel == DeviceModels.LogitechC922)
      {
        var mode = CurrentMode;
        if (mode != null)
        {
          if (Is16to9Resolution(mode.PrimaryChannelDescriptor.Resolution))
          {
            return C922VerticalFovDegrees;
          }
        }
      }

      return null;
    }

    public bool HasBuiltInPropertyDialog
    {
      get
      {
        lock (syncRoot)
        {
          return webCamDev != null;
        }
      }
    }

    public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
    {
      // The device is copied under the lock, and the lock is released before the modal dialog, so
      // other members are not blocked while it is open.
      WebCamDev dev;
      lock (syncRoot)
      {
        if (webCamDev != null)
          dev = webCamDev;
        else
          return false;
      }

      bool res = false;
      // Focus is forced again afterwards because the dialog lets the user change it; under the lock,
      // and only if the device was not destroyed while the dialog was open.
      dispatcherThread.Invoke(() => res = dev.ShowPropertiesDialog(hwndOwner, x, y));

      lock (syncRoot)
      {
        if (webCamDev != null)
          SetFocusForLogitechC922();
      }

      return res;
    }

    /// <summary>
    /// Acts only for the special-cased model. It writes Focus with Value 0 and auto off through the
    /// no-throw setter, so a rejected write goes unreported.
    /// </summary>
    private void SetFocusForLogitechC922()
    {
      if (DeviceModel == DeviceModels.LogitechC922)
      {
        var pv = new WebCamDev.PropertyValue { Value = 0, IsAuto = false };
        dispatcherThread.Invoke(() =>
        {
          webCamDev.SetPropertyValueNoThrow(CameraControlProperty.Focus, pv);
        });
      }
    }

    /// <summary>
    /// Must run on the dispatcher thread, and takes ownership of newOrOldDsDevice, disposing a
    /// different previous device. The mode and property lists are appended to, so they must be
    /// empty beforehand. Success needs Init to work and at least one mode to survive filtering;
    /// only then does status become Ready and loss polling start.
    /// </summary>
    private bool CreateWebCamDev(DsDevice newOrOldDsDevice)
    {
      trace.Information("CreateWebCamDev");

      if (!ReferenceEquals(newOrOldDsDevice, dsDevice))
      {
        if (dsDevice != null)
        {
          trace.Information("dsDevice.Dispose()");
          dsDevice.Dispose();
        }
        dsDevice = newOrOldDsDevice;
      }
      try
      {
        webCamDev = new WebCamDev(dsDevice, !forceUniformTempo, true);
        webCamDev.Init();

        CalculateSupportedModes();
        CalculateSupportedProperties();

        if (modesMap.Any())
        {
          trace.Information("CreateWebCamDev, ok!");
          statusAndErrorPair.SetNonErrorStatus(VideoSourceStatus.Ready);

          dispatcherTimer.Tag = webCamDev;
          dispatcherTimer.IsEnabled = true;

          return true;
        }
        else
        {
          trace.Warning("No supported modes");
          statusAndErrorPair.SetError(Resources.NoSupportedModes);
          return false;
        }
      }
      catch (Exception e)
      {
        trace.Warning(e, "Can't create and initialize Web Cam Device");
        statusAndErrorPair.SetError(e);

        // Undoes partial state and clears any modes or properties already added, so a later
        // renewal starts from empty lists.
        DestroyWebCamDev();
        return false;
      }
    }

    /// <summary>
    /// Stops loss polling first, then disposes the device and empties the mode and property lists.
    /// With no device present, only the clearing happens.
    /// </summary>
    private void DestroyWebCamDev()
    {
      trace.Information("DestroyWebCamDev()");

      dispatcherTimer.IsEnabled = false;
      dispatcherTimer.Tag = null;

      if (webCamDev != null)
      {
        webCamDev.Dispose();
        webCamDev = null;
      }

      ClearModes();
      ClearProperties();
    }

    private void CalculateSupportedModes()
    {
      trace.Information("CalculateSupportedModes");

      // Model-specific steps add or remove candidate pairs before the common frame-rate and width
      // filters run.
      var pairsEnumerable = webCamDev
        .GetSupportedModes()
        .SelectVideoModeAndModeInfoPairs();

      if (DeviceModel == DeviceModels.LogitechQuickCam)
      {
        pairsEnumerable = pairsEnumerable.AddQvgaResolutionIfNeeded();
      }

      if (DeviceModel == DeviceModels.LogitechC922 || DeviceModel == DeviceModels.LogitechBrio)
      {
        pairsEnumerable = pairsEnumerable.AddCustomFpsForResolutionIfNeeded(VideoResolution.HD720, 60, 30);
      }
      if (DeviceModel == DeviceModels.LogitechBrio)
      {
        pairsEnumerable = pairsEnumerable.AddCustomFpsForResolutionIfNeeded(VideoResolution.HD720, 90, 30);
        pairsEnumerable = pairsEnumerable.AddCustomFpsForResolutionIfNeeded(VideoResolution.HD1080, 60, 30);
      }

      pairsEnumerable = pairsEnumerable
        .RemoveLowFpsIfNeeded()
        .RemoveLowResolutionsIfNeeded();

      // Sorted by ascending time per frame, so faster modes come first, then by descending width.
      // For example, a 60 fps 720p mode precedes a 30 fps 1080p mode, and at equal rates a
      // 1920-wide mode precedes a 1280-wide one. The first entry becomes defaultMode.
      var pairs = pairsEnumerable
        .Where(pair => pair.Key.FramesPerSecond >= MinimumFramesPerSecond && pair.Value.Width >= VideoResolution.QVGA.Width)
        .OrderBy(pair => pair.Value.AvgTimePerFrame)
        .ThenByDescending(pair => pair.Value.Width);

      foreach (var pair in pairs)
      {
        trace.Information("- mode: Key={0} Value={1}", pair.Key, pair.Value);
        modes.Add(pair.Key);
        // Dictionary.Add throws on a repeated VideoMode key. Inside CreateWebCamDev that exception
        // lands in its catch and sets Error.
        modesMap.Add(pair.Key, pair.Value);
      }

      // Null when no mode survives, which CreateWebCamDev reports as an error.
      defaultMode = modes.FirstOrDefault();
    }

    private void ClearModes()
    {
      trace.Information($"ClearModes()");

      modes.Clear();
      modesMap.Clear();
      defaultMode = null;
      // currentMode is reset too, so after a rebuild Init must run again before streaming.
      currentMode = null;
    }

    private void CalculateSupportedProperties()
    {
      trace.Information($"CalculateSupportedProperties()");

      // Each reported control or amp property may add any number of IProperty entries. Every pair
      // keeps its enum so that SetProperty and GetProperty know which enum family to call.
      foreach (var cck in WebCamDev.AllCameraControlProperties)
      {
        var pi = webCamDev.GetPropertyInfo(cck);
        propertyPairs.AddRange(PropertyExtensions.GetPropertiesByInfo(pi, cck));
      }
      foreach (var vpk in WebCamDev.AllVideoProcAmpProperties)
      {
        var pi = webCamDev.GetPropertyInfo(vpk);
        propertyPairs.AddRange(PropertyExtensions.GetPropertiesByInfo(pi, vpk));
      }
    }

    private void ClearProperties()
    {
      trace.Information($"ClearProperties()");

      propertyPairs.Clear();
    }

    private void CreateFrameBuffer()
    {
      if (currentMode == null)
        return;

      var channel = currentMode.PrimaryChannelDescriptor;
      lock (frameBufferSync)
      {
        // forceUniformTempo chooses between ImmediateBuffer and UniformTempoBuffer. Both take the
        // primary channel's size, resolution and format and report through FrameReady.
        if (!forceUniformTempo)
        {
          frameBuffer = new ImmediateBuffer(channel.DataSizeInBytes, channel.Resolution, channel.Format);
        }
        else
        {
          frameBuffer = new UniformTempoBuffer(channel.DataSizeInBytes, channel.Resolution, channel.Format);
        }
        frameBuffer.FrameReady += OnFrameReady;
      }
    }

    private void ReleaseFrameBuffer()
    {
      lock (frameBufferSync)
      {
        if (frameBuffer != null)
        {
          frameBuffer.FrameReady -= OnFrameReady;
          frameBuffer.Dispose();
          frameBuffer = null;
        }
      }
    }

    /// <summary>
    /// Device callback that takes only frameBufferSync, never syncRoot, so frame delivery does not
    /// wait on control calls holding the main lock.
    /// </summary>
    private void OnNewFrame(double time, IntPtr pBuffer, int bufferLen)
    {
      lock (frameBufferSync)
      {
        frameBuffer?.RegisterFrame(time, pBuffer, bufferLen);
      }
    }

    /// <summary>
    /// Drops frames the buffer raises after StopStreaming has cleared the flag.
    /// </summary>
    private void OnFrameReady(object src, FrameReadyArgs args)
    {
      if (!streaming)
        return;

      PrimaryFrameReady?.Invoke(this, args);
    }

    /// <summary>
    /// syncRoot guards device, mode, property and status changes, while frameBufferSync guards only
    /// frameBuffer.
    /// </summary>
    readonly object syncRoot = new object();
    readonly TraceWriter trace;
    readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorPair;
    readonly List<VideoMode> modes = new List<VideoMode>();
    readonly Dictionary<VideoMode, WebCamDev.ModeInfo> modesMap = new Dictionary<VideoMode, WebCamDev.ModeInfo>();
    readonly DispatcherThread dispatcherThread;
    readonly List<KeyValuePair<IProperty, Enum>> propertyPairs = new List<KeyValuePair<IProperty, Enum>>();
    readonly DispatcherTimer dispatcherTimer;
    readonly bool forceUniformTempo;

    /// <summary>
    /// Replaced by CreateWebCamDev and set to null by Dispose or on device loss. While it is null,
    /// Init returns false until TryToRenewIfNeeded supplies a new device.
    /// </summary>
    DsDevice dsDevice;
    WebCamDev webCamDev;
    VideoMode defaultMode;
    VideoMode currentMode;
    /// <summary>
    /// Volatile because control threads write it and OnFrameReady reads it without a lock.
    /// </summary>
    volatile bool streaming;

    readonly object frameBufferSync = new object();
    FrameBuffer frameBuffer;
  }
}
