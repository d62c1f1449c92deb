/*
 * Drives a USB camera through WinUSB and exposes it as an IVideoSource. PsEyeDevice keeps the
 * device status, the chosen mode and the property values, and passes register work to the nested
 * Protocol class, which talks to the camera with one-byte vendor control transfers. Callers go
 * through Init with a mode, then StartStreaming and StopStreaming, then Deinit or Dispose; a
 * device left in Error is recreated on the next Init. While streaming, a ReadLoop thread keeps two
 * bulk reads pending and feeds each one to a FrameAccumulator, which rebuilds whole frames from
 * 2048-byte packets and raises PrimaryFrameReady through the thread pool. Property values are kept
 * in a map even when the camera is not initialized, and each Init writes them to the hardware.
 */
using MadWizard.WinUSBNet;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace cymeRo.PsEye
{
  /// <summary>
  /// Status goes from Unknown to Ready or Error when the USB device is created, to Initialized on a
  /// successful Init, to Streaming on StartStreaming and back to Initialized on StopStreaming, to
  /// Ready on Deinit and to Unknown on Dispose. Failures caught during creation, Init,
  /// StartStreaming or reading set Error, and the next Init clears it by recreating the device.
  /// </summary>
  internal class PsEyeDevice : IVideoSource
  {
    /// <summary>
    /// Static description shared by every instance. It holds the model name from resources, two
    /// flags passed as they stand, and an image resource path of the form
    /// /AssemblyName;component/Properties/ps-eye.jpg. The path is built from this assembly's own
    /// name, so it points into this assembly.
    /// </summary>
    internal static readonly VideoDeviceModelInfo DeviceModel = new VideoDeviceModelInfo(
      Properties.Resources.ModelName,
      true,
      false,
      string.Format(
        "/{0};component/Properties/ps-eye.jpg",
        typeof(PsEyeDevice).Assembly.GetName().Name),
      null,
      null
    );

    /// <summary>
    /// Read from Protocol, so the value is defined in one place.
    /// </summary>
    internal static Guid DeviceGuid
    {
      get { return Protocol.DeviceGuid; }
    }

    /// <summary>
    /// Compared with the count passed to SetPsEyeCamerasCountOnTheSameUsbController. A count of 3
    /// or more on one controller raises a warning, and 2 or fewer clears it.
    /// </summary>
    private const int MAX_CAMERAS_ON_THE_SAME_USB_CONTROLLER = 2;

    /// <summary>
    /// Each instance traces under the full type name followed by its device path, so messages from
    /// several cameras can be told apart.
    /// </summary>
    private readonly TraceWriter trace;

    /// <summary>
    /// Sync
    /// </summary>
    private readonly object sync = new object();

    /// <summary>
    /// Device path
    /// </summary>
    private readonly string devicePath;

    /// <summary>
    /// Device descriptor, it allow to recreate USB Device after some failure and to read USB hierarchy.  
    /// </summary>
    private readonly USBDeviceInfo deviceInfo;

    /// <summary>
    /// USB Device IO wrapper
    /// </summary>
    private USBDevice usbDevice;

    /// <summary>
    /// Register-level access to the camera. It is created right after usbDevice in CreateUsbDevice
    /// and set back to null together with it, so it is null whenever no USB device is open.
    /// </summary>
    private Protocol protocol;

    /// <summary>
    /// Stopwatch for timestamping
    /// </summary>
    private readonly IChronometer chronometer = Chronometers.Default;

    /// <summary>
    /// Reading loop context
    /// </summary>
    private ReadLoop readLoop;

    /// <summary>
    /// Status + Error message duet
    /// </summary>
    private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorMessagePair;

    /// <summary>
    /// Values
    /// </summary>
    private readonly IDictionary<IProperty, object> propertyValuesMap = new Dictionary<IProperty, object>();

    /// <summary>
    /// Setters that write property values to the device
    /// </summary>
    private static readonly IDictionary<IProperty, Action<Protocol, object>> propertySettersMap = new Dictionary<IProperty, Action<Protocol, object>>()
    {
      { PsEyeProperties.AutoGain, (p, v) => p.SetAutoGain((bool)v) },
      { PsEyeProperties.AutoWhiteBalance, (p, v) => p.SetAutoWhiteBalance((bool)v) },
      { PsEyeProperties.Brightness, (p, v) => p.SetBrightness((byte)v) },
      { PsEyeProperties.Contrast, (p, v) => p.SetContrast((byte)v) },
      { PsEyeProperties.Gain, (p, v) => p.SetGain((byte)v) },
      { PsEyeProperties.Exposure, (p, v) => p.SetExposure((byte)v) },
      { PsEyeProperties.RedBalance, (p, v) => p.SetRedBalance((byte)v) },
      { PsEyeProperties.BlueBalance, (p, v) => p.SetBlueBalance((byte)v) },
      { PsEyeProperties.Hue, (p, v) => p.SetHue((byte)v) },
      { PsEyeProperties.Sharpness, (p, v) => p.SetSharpness((byte)v) },
      { PsEyeProperties.AntiFlicker, (p, v) => p.SetAntiFlickerMode((AntiFlickerMode)v) },
    };

    /// <summary>
    /// Current mode
    /// </summary>
    private VideoMode mode;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="deviceInfo"></param>
    public PsEyeDevice(USBDeviceInfo deviceInfo)
    {
      trace = new TraceWriter($"{typeof(PsEyeDevice).FullName} [Device={deviceInfo.DevicePath}]");
      trace.Information("Object creating");

      this.deviceInfo = deviceInfo;
      this.devicePath = deviceInfo.DevicePath;
      // Error is given as the status that errors set.
      this.statusAndErrorMessagePair = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);

      // The constructor does not throw for USB failures, because CreateUsbDevice catches them. A
      // new instance therefore starts in Ready or Error, and callers read Status to tell which.
      CreateUsbDevice();

      trace.Information("Object created");
    }

    #region Device lifetime

    /// <summary>
    /// Low-level initialization. Sets <see cref="Status"/> to Ready or Error
    /// </summary>
    /// <returns>Boolean status</returns>
    private bool CreateUsbDevice()
    {
      // The constructor and TryToRenewIfNeeded both rely on this method not throwing. Any
      // exception from opening the device or building Protocol is passed to SetError, and the
      // method returns false.
      try
      {
        trace.Information("Win USB device creating");
        // A failure here is caught and leaves the status as Error instead of throwing from
        // the constructor.
        usbDevice = new USBDevice(deviceInfo);
        trace.Information("Device instance ID: {0}", deviceInfo.DeviceInstanceId);
        // Protocol only stores the USBDevice reference; nothing is sent to the camera until Init.
        protocol = new Protocol(usbDevice);
        trace.Information("Win USB device created");

        statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
        return true;
      }
      catch (Exception exc)
      {
        trace.Warning(exc, "Win USB device creation failed");
        statusAndErrorMessagePair.SetError(exc);
        return false;
      }
    }

    /// <summary>
    /// Destroys USB device
    /// </summary>
    private void DestroyUsbDevice()
    {
      // Streaming is stopped first so the read thread stops using the pipe before the USBDevice
      // under it is disposed. StopStreaming takes the same lock, which works from Dispose and
      // TryToRenewIfNeeded because Monitor locks are reentrant on one thread.
      StopStreaming();

      if (usbDevice != null)
      {
        try
        {
          trace.Information("Win USB device disposing");
          usbDevice.Dispose();
          trace.Information("Win USB device disposed");
        }
        catch (Exception exc)
        {
          // A failing Dispose is only logged. The fields are still cleared below, so a later
          // CreateUsbDevice starts from nothing.
          trace.Warning(exc, "Exception during USBDevice disposing");
        }
        usbDevice = null;
        protocol = null;
      }

      // Unknown is set through SetNonErrorStatus whatever the previous status was. In
      // TryToRenewIfNeeded, CreateUsbDevice sets the next status right after.
      statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Unknown);
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
      // Dispose can be called more than once. A second call finds no read loop and no USB device
      // and only sets Unknown again.
      lock (sync)
      {
        trace.Information("Disposing");
        DestroyUsbDevice();
        trace.Information("Disposed");
      }
    }


    #endregion

    #region IVideoSource


    /// <summary>
    /// Init stuffs if device is in failured state
    /// </summary>
    /// <returns>true</returns>
    /// <returns>false if device is in error state and attempt to renew it has been failed</returns>
    internal bool TryToRenewIfNeeded()
    {
      // Called from Init before each initialization. An Error status leads to a full destroy and
      // recreate from the stored USBDeviceInfo. Any other status keeps the device and clears the
      // current warning, including one set by SetPsEyeCamerasCountOnTheSameUsbController.
      lock (sync)
      {
        if (Status == VideoSourceStatus.Error)
        {
          DestroyUsbDevice();
          return CreateUsbDevice();
        }
        else
        {
          statusAndErrorMessagePair.ClearWarning();
          return true;
        }
      }
    }

    /// <summary>
    /// Shows warning in case of too many devices on the same controller and configures device number for Advanced dialog.
    /// </summary>
    /// <param name="count"></param>
    /// <param name="controllerIndex"></param>
    internal void SetPsEyeCamerasCountOnTheSameUsbController(int count, int controllerIndex)
    {
      // The controller lookup walks the device tree under the lock. A null result means no PCI
      // ancestor was found, and then no warning is raised whatever the count.
      string controllerId = this.UsbControllerId;

      if (count > MAX_CAMERAS_ON_THE_SAME_USB_CONTROLLER && !string.IsNullOrEmpty(controllerId))
      {
        string warningMessage = string.Format(Properties.Resources.TooManyCamerasOnTheSameController, MAX_CAMERAS_ON_THE_SAME_USB_CONTROLLER, controllerIndex);
        trace.Warning(warningMessage);
        statusAndErrorMessagePair.SetWarning(warningMessage);
      }
      else
      {
        statusAndErrorMessagePair.ClearWarning();
      }
    }

    /// <summary>
    /// Model name
    /// </summary>
    public string ModelName
    {
      get { return DeviceModel.Name; }
    }

    /// <summary>
    /// Model image resource name
    /// </summary>
    public string ModelImageResourceName
    {
      get { return DeviceModel.ImageResourceName; }
    }


    /// <summary>
    /// Device path
    /// </summary>
    public string DevicePath
    {
      get { return devicePath; }
    }

    /// <summary>
    /// USB Controller ID
    /// </summary>
    internal string UsbControllerId
    {
      get
      {
        lock (sync)
        {
          // Walks from this device's own node up through its parents. The first node whose
          // instance id starts with PCI, in any letter case, is returned as the controller. The
          // loop ends when a node has no parent.
          for (var x = CmDeviceNode.FromDeviceId(this.deviceInfo.DeviceInstanceId); x != null; x = x.Parent)
          {
            var usbControllerId = x.DeviceId;
            if (usbControllerId != null && usbControllerId.StartsWith("PCI", StringComparison.InvariantCultureIgnoreCase))
            {
              trace.Information("UsbControllerId = {0}", usbControllerId);
              return usbControllerId;
            }
          }

          {
            // Reached when no node on the path up matched.
            trace.Warning("Can't find USB Controller");
            return null;
          }
        }
      }
    }


    /// <summary>
    /// Current mode
    /// </summary>
    public VideoMode CurrentMode
    {
      // Read and written under the shared lock. Init sets it before touching the device, even when
      // that Init then fails, and Deinit clears it. StartStreaming reads the channel and frame
      // rate from it.
      get
      {
        lock (sync)
        {
          return mode;
        }
      }
      private set
      {
        lock (sync)
        {
          mode = value;
        }
      }
    }


    /// <summary>
    /// Device status
    /// </summary>
    public VideoSourceStatus Status
    {
      get { return statusAndErrorMessagePair.Status; }
    }

    /// <summary>
    /// Error message for he current Status
    /// </summary>
    public string ErrorMessage
    {
      get { return statusAndErrorMessagePair.ErrorMessage; }
    }

    /// <summary>
    /// Status changed event
    /// </summary>
    public event EventHandler StatusChanged
    {
      // Subscribers attach directly to the status pair's Changed event, so they also hear the
      // Error set after a read-loop halt.
      add { statusAndErrorMessagePair.Changed += value; }
      remove { statusAndErrorMessagePair.Changed -= value; }
    }

    /// <summary>
    /// Supported modes
    /// </summary>
    public IEnumerable<VideoMode> SupportedModes
    {
      get
      {
        // Only modes from 20 to 60 frames per second inclusive are offered. The widest resolution
        // comes first and, within one width, the higher frame rate comes first; a 75 fps mode is
        // left out while a 60 fps one is kept. The 60 limit also keeps the list within the
        // FrameAccumulator timestamp tables, whose highest key is 60.
        return PsEyeModes.All
                         .Where(mode => 20 <= mode.FramesPerSecond && mode.FramesPerSecond <= 60)
                         .OrderByDescending(mode => mode.PrimaryChannelDescriptor.Resolution.Width)
                         .ThenByDescending(mode => mode.FramesPerSecond);
      }
    }

    /// <summary>
    /// Default mode
    /// </summary>
    public VideoMode DefaultMode
    {
      get { return PsEyeModes.Bayer640x480at60; }
    }

    /// <summary>
    /// All properties
    /// </summary>
    public IEnumerable<IProperty> AllProperties
    {
      get
      {
        // This order is separate from the one Init uses to restore values, which puts Gain and
        // Exposure first.
        yield return PsEyeProperties.CalibrationDarkening;
        yield return PsEyeProperties.AutoGain;
        yield return PsEyeProperties.Gain;
        yield return PsEyeProperties.Exposure;
        yield return PsEyeProperties.Brightness;
        yield return PsEyeProperties.Contrast;
        yield return PsEyeProperties.AutoWhiteBalance;
        yield return PsEyeProperties.Hue;
        yield return PsEyeProperties.RedBalance;
        yield return PsEyeProperties.BlueBalance;
        yield return PsEyeProperties.Sharpness;
        yield return PsEyeProperties.AntiFlicker;
      }
    }


    /// <summary>
    /// Is it somewhere in between of Init and Deinit calls?
    /// </summary>
    private bool IsInitialized
    {
      // Property writes reach the hardware only in these two states. In any other state
      // SetPropertyImpl just stores the value for the next Init.
      get { return Status == VideoSourceStatus.Initialized || Status == VideoSourceStatus.Streaming; }
    }

    /// <summary>
    /// Sets property
    /// </summary>
    /// <param name="property"></param>
    /// <param name="value"></param>
    /// <returns>Action result. True if success otherwise False</returns>
    public bool SetProperty(IProperty property, object value)
    {
      // This is the checked entry point: it refuses any property that IsPropertyEnabled reports as
      // disabled, such as Gain while darkening is on. Init and the darkening logic call
      // SetPropertyImpl directly and skip that check.
      trace.Information("SetProperty: {0} to {1}", property.Name, value);

      lock (sync)
      {
        if (!IsPropertyEnabled(property))
        {
          trace.Warning("Can't set property '{0}' because it's disabled now", property);
          return false;
        }

        trace.Information("Set value '{0}' of property '{1}'", value, property);

        return SetPropertyImpl(property, value);
      }
    }


    /// <summary>
    /// For ordinary properties, it returns true only when the value was accepted and, if the camera
    /// is initialized, written; the map changes only on success. The darkening branch updates the
    /// map even when some of its writes failed.
    /// </summary>
    private bool SetPropertyImpl(IProperty property, object value)
    {
      // Calibration darkening forces manual gain 0 and a fixed exposure, then keeps the user's
      // previous gain, exposure and auto-gain in the map so switching back to None restores them.
      if (PsEyeProperties.CalibrationDarkening.Equals(property))
      {
        // The type is checked with is before unboxing, so a value of the wrong type returns false
        // instead of throwing.
        if (!(value is DarkeningMode))
        {
          trace.Warning("Invalid type of value '{0}' of property '{1}'", value, property);
          return false;
        }
        DarkeningMode darkeningMode = (DarkeningMode)value;

        // The current auto gain, gain and exposure come from the map. While darkening is on, the
        // map holds the user's saved values rather than the forced ones, so switching between two
        // non-None modes keeps the saved values.
        bool autoGain = (bool)GetPropertyImpl(PsEyeProperties.AutoGain);
        object oldGainValue = GetPropertyImpl(PsEyeProperties.Gain);
        int gain;
        // A stored value that cannot be read as an int stops the change before anything is
        // written.
        if (!RangeProperty.TryCastValue(oldGainValue, out gain))
        {
          trace.Warning("Current value '{0}' of property '{1}' has invalid type.", oldGainValue, PsEyeProperties.Gain);
          return false;
        }
        var oldExposureValue = GetPropertyImpl(PsEyeProperties.Exposure);
        int exposure;
        if (!RangeProperty.TryCastValue(oldExposureValue, out exposure))
        {
          trace.Warning("Current value '{0}' of property '{1}' has invalid type.", oldExposureValue, PsEyeProperties.Exposure);
          return false;
        }

        // success records whether every write went through. Each later write is still tried after
        // an earlier one fails.
        bool success = true;
        // Example: with gain 20, exposure 100 and auto gain on, choosing High writes auto gain
        // off, gain 0 and exposure 30, and leaves 20, 100 and true in the map. Choosing None later
        // writes exposure 100, gain 20 and auto gain true back.
        if (darkeningMode == DarkeningMode.None)
        {
          // With darkening None the saved values are written back; exposure and gain come first
          // while auto gain is still off, auto gain last.
          if (!SetPropertyImpl(PsEyeProperties.Exposure, exposure))
            success = false;
          if (!SetPropertyImpl(PsEyeProperties.Gain, gain))
            success = false;
          if (!SetPropertyImpl(PsEyeProperties.AutoGain, autoGain))
            success = false;
        }
        else
        {
          // High darkening uses exposure 30 and any other non-None mode uses 60.
          int fixedExposure = darkeningMode == DarkeningMode.High ? 30 : 60;

          // Auto gain is switched off before gain and exposure get their fixed values.
          if (!SetPropertyImpl(PsEyeProperties.AutoGain, false))
            success = false;
          if (!SetPropertyImpl(PsEyeProperties.Gain, 0))
            success = false;
          if (!SetPropertyImpl(PsEyeProperties.Exposure, fixedExposure))
            success = false;
        }

        // The darkening mode itself is stored even when some writes failed, and IsPropertyEnabled
        // reads it from here.
        propertyValuesMap[property] = value;

        if (darkeningMode != DarkeningMode.None)
        {
          // Save previous values, when mode had been switched to On
          propertyValuesMap[PsEyeProperties.Exposure] = exposure;
          propertyValuesMap[PsEyeProperties.Gain] = gain;
          propertyValuesMap[PsEyeProperties.AutoGain] = autoGain;
        }

        return success;
      }
      else
      {
        // Cast value
        var propertyTypes = property.GetType();
        // Values are normalized by the property's exact runtime type, so a subclass of
        // BooleanProperty or RangeProperty would skip this step.
        if (propertyTypes == typeof(BooleanProperty))
        {
          bool castedValue;
          if (!BooleanProperty.TryCastValue(value, out castedValue))
          {
            trace.Warning("Invalid type of value '{0}' of property '{1}'", value, property);
            return false;
          }
          value = castedValue;
        }
        else if (propertyTypes == typeof(RangeProperty))
        {
          int castedValue;
          if (!RangeProperty.TryCastValue(value, out castedValue))
          {
            trace.Warning("Invalid type of value '{0}' of property '{1}'", value, property);
            return false;
          }
          // The setters in propertySettersMap unbox with (byte), which needs a boxed byte exactly,
          // so the int is narrowed here. Unboxing a boxed int to byte would throw
          // InvalidCastException.
          value = (byte)castedValue;
        }

        // Validation sees the normalized bool or byte for these two property types. Values of any
        // other property type pass through as given, so they must already be the exact boxed type
        // their setter casts to.
        if (!property.IsValueCorrect(value))
        {
          trace.Warning("Incorrect value '{0}' of property '{1}'", value, property);
          return false;
        }

        // When the camera is not initialized, nothing is sent and the value is only stored for
        // Init to write later.
        if (IsInitialized)
        {
          try
          {
            // propertySettersMap has one entry per writable property. CalibrationDarkening has
            // none because it is handled above. A property with no entry makes the indexer throw
            // KeyNotFoundException, which is caught here and returns false like any device error.
            propertySettersMap[property](protocol, value);
          }
          catch (Exception exc)
          {
            trace.Warning(exc, "Exception during property set");
            // After a failed write the map keeps the previous value, so GetProperty does not
            // report a value that never reached the camera.
            return false;
          }

        }
        propertyValuesMap[property] = value;
        return true;
      }
    }

    /// <summary>
    /// Returns property
    /// </summary>
    /// <param name="property"></param>
    /// <returns></returns>
    public object GetProperty(IProperty property)
    {
      // Taken under the lock so a read does not interleave with a darkening change that rewrites
      // several map entries.
      lock (sync)
      {
        return GetPropertyImpl(property);
      }
    }

    /// <summary>
    /// Returns the stored value, or the property's DefaultValue when nothing has been set yet. It
    /// is used by GetProperty, by the darkening branch and by Init's restore loop.
    /// </summary>
    private object GetPropertyImpl(IProperty property)
    {
      object value;
      if (propertyValuesMap.TryGetValue(property, out value))
        return value;
      else
        return property.DefaultValue;
    }

    private DarkeningMode DarkeningMode
    {
      // Unboxes the stored or default value as DarkeningMode, so the default value of
      // CalibrationDarkening must be a boxed DarkeningMode.
      get { return (DarkeningMode)GetPropertyImpl(PsEyeProperties.CalibrationDarkening); }
    }

    /// <summary>
    /// Manual Gain must be disabled in when Auto Gain is set
    /// Manual Exposure must be disabled in when Auto Gain is set
    /// </summary>
    /// <param name="property"></param>
    /// <returns></returns>
    public bool IsPropertyEnabled(IProperty property)
    {
      lock (sync)
      {
        // While darkening is on, the three controls it forces are reported as disabled, so
        // SetProperty refuses changes that would overwrite the saved values.
        if (DarkeningMode != DarkeningMode.None)
        {
          if (PsEyeProperties.AutoGain.Equals(property) || PsEyeProperties.Gain.Equals(property) || PsEyeProperties.Exposure.Equals(property))
            return false;
        }
        // Otherwise a property is enabled unless it has an auto-mode property whose current value
        // is true. A property without an auto-mode property is enabled.
        if (property.AutoModeProperty == null)
          return true;
        // The auto-mode property's value, from the map or its default, is unboxed as bool.
        var value = (bool)GetPropertyImpl(property.AutoModeProperty);
        return !value;
      }
    }


    /// <summary>
    /// Initializes device
    /// </summary>
    /// <param name="mode">Desired video mode</param>
    /// <returns>Sets <see cref="Status"/> to Ready or Error</returns>
    public bool Init(VideoMode mode)
    {
      lock (sync)
      {
        trace.Information("Initializing mode '{0}'", mode);
        // The mode is stored first, so CurrentMode holds it even when the steps below fail.
        this.CurrentMode = mode;

        // A device in Error is recreated here. If that fails, Init returns false and the status
        // stays Error.
        if (!TryToRenewIfNeeded())
        {
          trace.Information("Initialization failed because device is in error state");
          return false;
        }

        try
        {
          // VGA takes InitBayer640x480 and QVGA takes Init320x240, which runs PreInit first. Any
          // other resolution throws NotSupportedException, which the catch below turns into Error.
          if (mode.PrimaryChannelDescriptor.Resolution == VideoResolution.VGA)
            protocol.InitBayer640x480();
          else if (mode.PrimaryChannelDescriptor.Resolution == VideoResolution.QVGA)
            protocol.Init320x240();
          else
            throw new NotSupportedException(string.Format(Properties.Resources.ModeIsNotSupported, mode.Name));

          // SetFrameRate looks the mode up in modeToFrameRateMap. A mode without an entry throws
          // KeyNotFoundException and ends in Error the same way.
          protocol.SetFrameRate(mode);
          // Edge enhancement is zeroed, and auto gain and auto white balance are switched off, as
          // a common baseline. The restore loop below then writes the stored or default values of
          // those properties over it.
          protocol.TurnOffEdgeEnhancement();
          // Common setup
          protocol.SetAutoGain(false);
          protocol.SetAutoWhiteBalance(false);

          statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
        }
        catch (Exception exc)
        {
          trace.Warning(exc, "Initialization failed because of exception");
          statusAndErrorMessagePair.SetError(exc);
          return false;
        }
      }

      // Restore properties
      // We need it because after initialization all properties has been reseted to default values
      var orderOfRestoring = new IProperty[]
      {
        PsEyeProperties.Gain,
        PsEyeProperties.Exposure,
        PsEyeProperties.AutoGain,
        PsEyeProperties.CalibrationDarkening,
        PsEyeProperties.RedBalance,
        PsEyeProperties.BlueBalance,
        PsEyeProperties.Hue,
        PsEyeProperties.AutoWhiteBalance,
        PsEyeProperties.Brightness,
        PsEyeProperties.Contrast,
        PsEyeProperties.Sharpness,
        PsEyeProperties.AntiFlicker,
      };

      // The lock is already released here. Each value goes through SetPropertyImpl, which skips
      // IsPropertyEnabled, so disabled properties are written too. With darkening on, the saved
      // Gain, Exposure and AutoGain are written first; then darkening forces its fixed values
      // again and saves the same user values back into the map. The first property that fails
      // stops the loop, and Init returns false while the status stays Initialized.
      foreach (var property in orderOfRestoring)
      {
        var value = GetPropertyImpl(property);
        if (!SetPropertyImpl(property, value))
        {
          trace.Information("Initialization failed: can't set value of property {0}", property);
          return false;
        }
      }
      trace.Information("Initialized mode '{0}'", mode);
      return true;
    }

    /// <summary>
    /// Starts streaming
    /// </summary>
    /// <returns>Sets <see cref="Status"/> to Ready, Initialized, or Error</returns>
    public bool StartStreaming()
    {
      // Returns true without doing anything when a read loop already exists. It needs a prior
      // successful Init: without one, CurrentMode or protocol can be null, and the resulting
      // exception is caught and sets the status to Error.
      lock (sync)
      {
        if (readLoop == null)
        {
          trace.Information("StartStreaming()");

          try
          {
            // Turn on LED
            protocol.StartStreaming();

            // The ReadLoop constructor starts reading at once, before the status below becomes
            // Streaming. It throws for a frame rate missing from the timestamp tables, an
            // unsupported format or a missing bulk IN pipe, and the catch below handles each of
            // these.
            readLoop = new ReadLoop(
              CurrentMode.PrimaryChannelDescriptor,
              CurrentMode.FramesPerSecond,
              usbDevice,
              OnFrameReady,
              OnReadLoopHalt);
            statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
          }
          catch (Exception exc)
          {
            trace.Warning(exc, "StartStreaming() failed");
            statusAndErrorMessagePair.SetError(exc);
            return false;
          }

          trace.Information("StartStreaming() done");
        }
        return true;
      }
    }

    /// <summary>
    /// Stops streaming
    /// </summary>
    public void StopStreaming()
    {
      // Can be called in any state and more than once; with no read loop, it only adjusts the
      // status.
      lock (sync)
      {
        if (readLoop != null)
        {
          trace.Information("StopStreaming()");

          // Disposing the loop gives the read thread up to one second to end, then waits up to one
          // second for frames still being delivered, and blocks the caller meanwhile.
          readLoop.Dispose();
          readLoop = null;

          // The null check covers a protocol that was never created or was already cleared. A
          // failure to stop the camera is only logged, because reading has already stopped.
          if (protocol != null)
          {
            try
            {
              protocol.StopStreaming();
            }
            catch (Exception exc)
            {
              trace.Warning(exc, "StopStreaming() failed");
              // It is not fatal exception
            }
          }
        }
        // Streaming drops back to Initialized even when there was no loop to stop. Other statuses,
        // Error included, are left as they are.
        if (Status == VideoSourceStatus.Streaming)
          statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);

        trace.Information("StopStreaming() done");
      }
    }

    /// <summary>
    /// Resets protocol
    /// </summary>
    public void Deinit()
    {
      // StopStreaming runs first with its own locking. Then the mode is cleared and the status
      // returns to Ready unless it is Error or Unknown, so a failed device stays in Error until
      // the next Init renews it, and a disposed one stays Unknown.
      StopStreaming();
      lock (sync)
      {
        trace.Information("Deinit()");
        this.CurrentMode = null;

        // Restore status
        if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
        {
          statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
        }
      }
    }


    /// <summary>
    /// Occurs when new frame is ready
    /// </summary>
    public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

    /// <summary>
    /// Occurs when new frame from secondary channel is ready ready
    /// </summary>
    /// <remarks>Preset doesn't support secondary channel. Never triggers.</remarks>
    public event EventHandler<FrameReadyArgs> SecondaryFrameReady { add { } remove { } }


    /// <summary>
    /// Returns 63 degrees for any channel
    /// </summary>
    /// <param name="channel"></param>
    /// <returns></returns>
    public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
    {
      // Fixed values that are the same for every channel and mode; the channel argument is not
      // used.
      return 63;
    }

    /// <summary>
    /// Returns 49.4 degrees for any channel
    /// </summary>
    /// <param name="channel"></param>
    /// <returns></returns>
    public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
    {
      return 49.4;
    }

    /// <summary>
    /// Built-in property dialog is unsupported
    /// </summary>
    public bool HasBuiltInPropertyDialog
    {
      get { return false; }
    }


    /// <summary>
    /// Built-in property dialog is unsupported
    /// </summary>
    public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
    {
      return false;
    }

    #endregion

    /// <summary>
    /// Runs on a thread-pool thread through the accumulator's BeginInvoke, not on the read thread.
    /// frameData is null for a frame the accumulator dropped, and the event is still raised for it.
    /// frameNumber comes from the camera's own timestamps, while the millisecond value is read from
    /// the chronometer at delivery, so it includes the delivery delay.
    /// </summary>
    private void OnFrameReady(byte[] frameData, ChannelDescriptor channel, long? frameNumber)
    {
      var handler = PrimaryFrameReady;
      if (handler != null)
      {
        var args = new FrameReadyArgs(
          frameData,
          channel.Resolution,
          channel.Format,
          (long)chronometer.Value.TotalMilliseconds,
          frameNumber);

        // frameData goes back into the accumulator's buffer pool once this call returns and is
        // refilled with a later frame. A handler that keeps the pixels must copy them before
        // returning.
        handler(this, args);
      }
    }

    /// <summary>
    /// Called on the read thread when reading or frame processing throws; the loop then ends.
    /// StopStreaming disposes the loop and joins that same thread, so the work is passed to
    /// DelegateHelper.InvokeAsync instead of running inline. Because StopStreaming runs before
    /// SetError, the status ends as Error, not Initialized.
    /// </summary>
    private void OnReadLoopHalt(Exception exc)
    {
      DelegateHelper.InvokeAsync(() =>
      {
        trace.Warning(exc, "Read loop halted");

        StopStreaming();
        statusAndErrorMessagePair.SetError(exc);
      });
    }

    #region ReadLoop

    /// <summary>
    /// Owns the reading thread for one streaming session. StartStreaming creates it, it starts
    /// reading at once, and StopStreaming disposes it. Each session gets a new ReadLoop and a new
    /// FrameAccumulator, so frame state never carries over.
    /// </summary>
    private class ReadLoop : IDisposable
    {
      /// <summary>
      /// An endpoint address with the USB direction bit set, meaning endpoint 1 in the IN
      /// direction.
      /// </summary>
      private const byte BulkInAddress = 0x81;
      private readonly TraceWriter trace;
      private readonly Action<Exception> haltCallback;

      private readonly USBPipe pipe;
      private readonly FrameAccumulator accumulator;
      private Thread readThread;
      private readonly ManualResetEvent stopRequest = new ManualResetEvent(false);
      /// <summary>
      /// Two reads stay queued at the device, so one can complete while the data of the other is
      /// being processed.
      /// </summary>
      private const int PARALLEL_READ_COUNT = 2;

      public ReadLoop(ChannelDescriptor channel, int framesPerSecond, USBDevice device, Action<byte[], ChannelDescriptor, long?> frameReadyCallback, Action<Exception> haltCallback)
      {
        trace = new TraceWriter($"{typeof(ReadLoop).FullName} [Device={device.Descriptor.PathName}]");
        this.haltCallback = haltCallback;

        // Single throws InvalidOperationException when there is no such IN pipe or more than one,
        // which stops the constructor before any thread starts.
        this.pipe = device.Pipes.Where(p => p.Address == BulkInAddress && p.IsIn).Single();
        // The accumulator is built before the thread so that Loop can size its read buffers from
        // PortionSize.
        this.accumulator = new FrameAccumulator(channel, framesPerSecond, frameReadyCallback);

        trace.Information("Read loop thread starting");

        // A background thread does not keep the process alive if Dispose is never called.
        this.readThread = new Thread(Loop)
          {
            IsBackground = true,
            Name = $"PSEye reading thread {device.Descriptor.PathName}",
          };
        readThread.Start();

        trace.Information("Read loop thread started");
      }

      public void Dispose()
      {
        if (readThread != null)
        {
          trace.Information("Disposing");

          // Wakes Loop through its extra wait handle. WaitAny returns the lowest signaled index,
          // so a read that has already completed is handled before the stop request is seen.
          stopRequest.Set();

          // The thread gets 1000 ms to leave Loop after the stop request; the abort case below is
          // only logged.
          ThreadHelper.JoinOrAbort(readThread, 1000);
          if (ThreadHelper.IsAborted(readThread))
          {
            trace.Warning("Read thread ({0}) could not end in a timely manner and has been aborted.", readThread.ManagedThreadId);
          }
          // Clearing the field makes a second Dispose do nothing.
          readThread = null;
          // Deliveries still queued on the thread pool would reach the handlers after streaming
          // has stopped, even after an Init to another mode, so they are waited for as well.
          accumulator.WaitForDeliveries(1000);

          trace.Information("Disposed");
        }
      }

      private void Loop()
      {
        trace.Information("Loop begin");

        // Slot i pairs a pending read, its buffer and its wait handle. The last wait-handle slot
        // holds stopRequest, so with two reads the array is read 0, read 1, stop.
        var asyncReadings = new IAsyncResult[PARALLEL_READ_COUNT];
        var buffers = new byte[asyncReadings.Length][];
        var waitHandles = new WaitHandle[asyncReadings.Length + 1];

        for (int i = 0; i < asyncReadings.Length; ++i)
        {
          // Each buffer holds PortionSize bytes, one frame's worth of packets with their headers;
          // for a 640x480 Bayer frame that is 309012 bytes.
          buffers[i] = new byte[accumulator.PortionSize];
        }
        waitHandles[asyncReadings.Length] = stopRequest;
        // Index of the earliest pending read; reads are consumed strictly in turn, 0, 1, 0, 1.
        int oldest = 0;

        while (true)
        {
          try
          {
            // Every empty slot is refilled, so two reads are pending each time WaitAny is entered.
            for (int i = 0; i < asyncReadings.Length; ++i)
            {
              if (asyncReadings[i] == null)
              {
                asyncReadings[i] = pipe.BeginRead(buffers[i], 0, buffers[i].Length, null, null);
                waitHandles[i] = asyncReadings[i].AsyncWaitHandle;
              }
            }

            int index = WaitHandle.WaitAny(waitHandles);
            if (index == asyncReadings.Length)
              break; // stopRequest is set
            // Reads complete in the order they were begun, so the oldest one is taken: WaitAny
            // returns the lowest completed slot, which may hold the later of two completed reads.
            index = oldest;
            oldest = (oldest + 1) % asyncReadings.Length;

            // If WaitAny woke for the newer read, EndRead on the oldest slot blocks until that
            // read is done. It returns the byte count actually received, which may be less than
            // the buffer size.
            int count = pipe.EndRead(asyncReadings[index]);
            // The slot is emptied so the next pass starts a fresh read into the same buffer, after
            // Process below has finished with it.
            asyncReadings[index] = null;

            // Process runs on this thread and can block here when both frame buffers are still
            // held by slow handlers, which also delays the next read.
            accumulator.Process(buffers[index], count);
          }
          catch (ThreadAbortException)
          {
            // Listed before the general catch so an abort is rethrown unchanged and not reported
            // through haltCallback.
            throw;
          }
          catch (Exception exc)
          {
            trace.Warning(exc, "Exception in thread ID={0}", Thread.CurrentThread.ManagedThreadId);
            // Any other exception, from the pipe or from processing, ends streaming. The owner is
            // told through haltCallback, and the loop exits without retrying.
            haltCallback(exc);
            break;
          }
        }

        trace.Information("Loop end");
      }
    }

    #endregion

    #region Protocol

    /// <summary>
    /// Wraps each camera access in one-byte vendor control transfers. Bridge registers are written
    /// directly, and sensor registers are reached through the bridge with a register number, a
    /// value and an operation code, followed by a status poll. Its only state is the device and a
    /// one-byte scratch buffer, so calls must come from one thread at a time.
    /// </summary>
    private class Protocol
    {
      private const byte USB_DIR_OUT = 0;
      private const byte USB_DIR_IN = 0x80;
      /// <summary>
      /// USB request-type bits: direction is bit 7 and type is bits 5 and 6, so vendor is 0x40 and
      /// a vendor IN request uses 0xC0.
      /// </summary>
      private const byte USB_TYPE_VENDOR = (0x02 << 5);


      public static readonly Guid DeviceGuid = new Guid("{4cff9941-d72f-4951-9291-03d8fc97fe30}");

      private readonly USBDevice device;

      public Protocol(USBDevice device)
      {
        this.device = device;
      }

      #region Bulk Transfer
      /// <summary>
      /// ReadRegister and WriteRegister use SubAddress, Write, Read, Operation and Status. Address
      /// is written once in PreInit.
      /// </summary>
      private enum LowLevelRegister
      {
        Address = 0xf1,
        SubAddress = 0xf2,
        Write = 0xf3,
        Read = 0xf4,
        Operation = 0xf5,
        Status = 0xf6,

        Led1 = 0x21,
        Led2 = 0x23,

        FrameRate = 0xe5,

        ResetBridge1 = 0xe7,
        Streaming = 0xe0,
      }
      /// <summary>
      /// Shared by ReadByte and WriteByte, so a second thread calling in at the same time would
      /// overwrite the byte being sent or received.
      /// </summary>
      private readonly byte[] singleByteBuffer = new byte[1];

      private byte ReadByte(LowLevelRegister register)
      {
        singleByteBuffer[0] = 0;
        // Vendor request 1 with value 0 and the register number in the index field; the answer is
        // one byte. The buffer is zeroed first, so a transfer that fills nothing leaves 0 rather
        // than the previous byte.
        device.ControlIn(USB_DIR_IN | USB_TYPE_VENDOR, 1, 0, (int)register, singleByteBuffer);
        return singleByteBuffer[0];
      }

      private void WriteByte(LowLevelRegister register, byte value)
      {
        singleByteBuffer[0] = value;
        device.ControlOut(USB_DIR_OUT | USB_TYPE_VENDOR, 1, 0, (int)register, singleByteBuffer);
      }


      private void WriteBytes(IEnumerable<KeyValuePair<byte, byte>> data)
      {
        foreach (var kv in data)
        {
          // Keys are cast to LowLevelRegister without checking, so any byte works as a bridge
          // register number, whether or not the enum names it.
          WriteByte((LowLevelRegister)kv.Key, kv.Value);
        }
      }

      /// <summary>
      /// Polls the status register up to five times with no delay. 0 means done and 0x03 means poll
      /// again; any other value throws IOException with the value and the attempt number. Five 0x03
      /// readings in a row throw the cannot-read error.
      /// </summary>
      private void CheckStatus()
      {
        const int RetryCount = 5;

        for (int i = 0; i < RetryCount; ++i)
        {
          byte status = ReadByte(LowLevelRegister.Status);

          switch (status)
          {
            case 0x03: break;
            case 0: return;
            default: throw new System.IO.IOException(string.Format(Properties.Resources.InvalidStatus, status, i + 1));
          }
        }
        throw new System.IO.IOException(Properties.Resources.CantReadStatus);
      }

      /// <summary>
      /// Reads one sensor register. Its number goes to SubAddress, then the Write2 and Read2
      /// operations each wait on CheckStatus, and the result is read from the Read register.
      /// </summary>
      private byte ReadRegister(byte register)
      {
        WriteByte(LowLevelRegister.SubAddress, register);
        WriteByte(LowLevelRegister.Operation, (byte)RegisterOperation.Write2);
        CheckStatus();
        WriteByte(LowLevelRegister.Operation, (byte)RegisterOperation.Read2);
        CheckStatus();
        return ReadByte(LowLevelRegister.Read);
      }

      /// <summary>
      /// Writes one sensor register: number to SubAddress, value to Write, then the Write3
      /// operation. CheckStatus throws if the camera does not report success.
      /// </summary>
      private void WriteRegister(byte register, byte value)
      {
        WriteByte(LowLevelRegister.SubAddress, register);
        WriteByte(LowLevelRegister.Write, value);
        WriteByte(LowLevelRegister.Operation, (byte)RegisterOperation.Write3);
        CheckStatus();
      }

      /// <summary>
      /// Applies a sensor table in list order. A pair with key 0xff does not write its value to
      /// register 0xff. Instead it reads the register named by the value and then writes 0x00 to
      /// 0xff, the same read-then-clear step SetAntiFlickerMode does by hand.
      /// </summary>
      private void WriteRegisters(IEnumerable<KeyValuePair<byte, byte>> data)
      {
        foreach (var kv in data)
        {
          if (kv.Key != 0xff)
          {
            WriteRegister(kv.Key, kv.Value);
          }
          else
          {
            ReadRegister(kv.Value);
            WriteRegister(0xff, 0x00);
          }
        }
      }
      #endregion

      #region High-level wrappers
      private enum RegisterOperation : byte
      {
        Write2 = 0x33,
        Write3 = 0x37,
        Read2 = 0xf9
      }

      /// <summary>
      /// Changes bit 0x80 of two bridge bytes by read-modify-write, keeping their other bits.
      /// Led1's bit is set first, Led2's bit follows the requested state, and when switching off,
      /// Led1's bit is cleared last.
      /// </summary>
      private void SetLed(bool on)
      {
        byte data;

        data = ReadByte(LowLevelRegister.Led1);
        data |= 0x80;
        WriteByte(LowLevelRegister.Led1, data);

        data = ReadByte(LowLevelRegister.Led2);
        if (on)
          data |= 0x80;
        else
          data &= 0x7f;
        WriteByte(LowLevelRegister.Led2, data);

        if (!on)
        {
          data = ReadByte(LowLevelRegister.Led1);
          data &= 0x7f;
          WriteByte(LowLevelRegister.Led1, data);
        }
      }

      /// <summary>
      /// it puts the camera into a known state and initiates
      /// it does not start streaming through isochronous endpoint
      /// </summary>
      private void PreInit()
      {
        // Only Init320x240 runs this sequence; InitBayer640x480 writes its own tables. The closing
        // StopStreaming leaves streaming off until StartStreaming.
        WriteByte(LowLevelRegister.ResetBridge1, 0x3a);

        WriteByte(LowLevelRegister.Streaming, 0x08);

        WriteByte(LowLevelRegister.Address, 0x42);

        WriteRegister(0x12, 0x80);

        // Bridge table first, with direct byte writes, then the sensor table through register
        // operations. Each is written in list order, repeated pairs included.
        WriteBytes(bridge_init_ov772x);
        WriteRegisters(sensor_init_ov772x);

        StopStreaming();
      }

      public void Init320x240()
      {
        PreInit();

        WriteBytes(bridge_start_ov772x_qvga);
        WriteRegisters(sensor_start_ov772x_qvga);
      }

      /// <summary>
      /// Writes the two alt tables, bridge then sensor, without calling PreInit.
      /// </summary>
      public void InitBayer640x480()
      {
        WriteBytes(alt_bridge_init_ov772x);
        WriteRegisters(alt_sensor_init_ov772x);
      }

      /// <summary>
      /// FrameRate register values for each mode
      /// </summary>
      private struct FrameRateDescr
      {
        /// <summary>
        /// Clock divisor register to be written at address 11, e.g 1
        /// </summary>
        public readonly byte R11;
        /// <summary>
        /// PLL multiplier register to be written at address 0x0d, e.g. 129
        /// </summary>
        public readonly byte R0d;
        /// <summary>
        /// USB packet count per frame to be written at address e5, e.g. 2
        /// </summary>
        public readonly byte Re5;

        public FrameRateDescr(byte r11, byte r0d, byte re5)
        {
          R11 = r11;
          R0d = r0d;
          Re5 = re5;
        }
      }

      /// <summary>
      /// One entry per mode, keyed by the VideoMode instances from PsEyeModes. Lookups use
      /// VideoMode's own equality, so a mode built elsewhere matches only if it compares equal.
      /// </summary>
      private static readonly IDictionary<VideoMode, FrameRateDescr> modeToFrameRateMap = new Dictionary<VideoMode, FrameRateDescr>()
      {
        { PsEyeModes.Yuyv320x240at125, new FrameRateDescr(0x02, 0x81, 0x02) },
        { PsEyeModes.Yuyv320x240at100, new FrameRateDescr(0x02, 0xc1, 0x04) },
        { PsEyeModes.Yuyv320x240at75, new FrameRateDescr(0x03, 0xc1, 0x04) },
        { PsEyeModes.Yuyv320x240at60, new FrameRateDescr(0x04, 0xc1, 0x04) },
        { PsEyeModes.Yuyv320x240at50, new FrameRateDescr(0x02, 0x41, 0x04) },
        { PsEyeModes.Yuyv320x240at37_5, new FrameRateDescr(0x03, 0x41, 0x04) },
        { PsEyeModes.Yuyv320x240at30, new FrameRateDescr(0x04, 0x41, 0x04) },
        { PsEyeModes.Bayer640x480at75, new FrameRateDescr(0x01, 0x81, 0x02) },
        { PsEyeModes.Bayer640x480at60, new FrameRateDescr(0x01, 0xc1, 0x04) },
        { PsEyeModes.Bayer640x480at50, new FrameRateDescr(0x01, 0x41, 0x02) },
        { PsEyeModes.Bayer640x480at40, new FrameRateDescr(0x02, 0xc1, 0x04) },
        { PsEyeModes.Bayer640x480at30, new FrameRateDescr(0x04, 0x81, 0x02) },
        { PsEyeModes.Bayer640x480at25, new FrameRateDescr(0x03, 0x41, 0x02) },
        { PsEyeModes.Bayer640x480at15, new FrameRateDescr(0x03, 0x41, 0x04) },
      };

      /// <summary>
      /// Writes two sensor registers, 0x11 and 0x0d, then the bridge frame-rate byte, all three
      /// taken from the mode's FrameRateDescr.
      /// </summary>
      public void SetFrameRate(VideoMode mode)
      {
        FrameRateDescr frameRateDescr = modeToFrameRateMap[mode];

        WriteRegister(0x11, frameRateDescr.R11);
        WriteRegister(0x0d, frameRateDescr.R0d);
        WriteByte(LowLevelRegister.FrameRate, frameRateDescr.Re5);
      }

      public void SetBrightness(byte value)
      {
        WriteRegister(0x9b, value);
      }

      public void SetContrast(byte value)
      {
        WriteRegister(0x9c, value);
      }

      /// <summary>
      /// Keeps the low four bits, and bits 4 and 5 pick an upper nibble of 0x0, 0x3, 0x7 or 0xf.
      /// For example, 0x25 writes 0x75 and 0x3a writes 0xfa. Bits 6 and 7 of the input are dropped,
      /// so 0x45 writes 0x05.
      /// </summary>
      public void SetGain(byte value)
      {
        switch (value & 0x30)
        {
          case 0x00:
            value &= 0x0f;
            break;
          case 0x10:
            value &= 0x0f;
            value |= 0x30;
            break;
          case 0x20:
            value &= 0x0f;
            value |= 0x70;
            break;
          default: /*0x30*/
            value &= 0x0f;
            value |= 0xf0;
            break;
        }
        WriteRegister(0x00, value);
      }

      /// <summary>
      /// Splits the 8-bit value over two registers: bit 7 goes to 0x08, and the low seven bits
      /// shifted left by one go to 0x10. For example, 200 (0xC8) writes 1 to 0x08 and 0x90 to 0x10,
      /// since 400 narrows to 144.
      /// </summary>
      public void SetExposure(byte value)
      {
        WriteRegister(0x08, (byte)(value >> 7));
        WriteRegister(0x10, (byte)(value << 1));
      }

      public void SetRedBalance(byte value)
      {
        WriteRegister(0x43, value);
      }

      public void SetBlueBalance(byte value)
      {
        WriteRegister(0x42, value);
      }

      public void SetHue(byte value)
      {
        WriteRegister(0x01, value);
      }

      /// <summary>
      /// Writes 0xf7 or 0xf0 to register 0x13, and sets or clears the two low bits of 0x64 while
      /// keeping its other bits, which is why 0x64 is read first.
      /// </summary>
      public void SetAutoGain(bool value)
      {
        byte ctr1 = value ? (byte)0xf7 : (byte)0xf0;
        byte ctr2 = ReadRegister(0x64);
        if (value)
        {
          ctr2 |= 0x03;
        }
        else
        {
          ctr2 &= 0xfc;
        }

        WriteRegister(0x13, ctr1);
        WriteRegister(0x64, ctr2);
      }

      public void SetAutoWhiteBalance(bool value)
      {
        byte data = value ? (byte)0xe0 : (byte)0xaa;
        WriteRegister(0x63, data);
      }

      /// <summary>
      /// The same value goes to both registers.
      /// </summary>
      public void SetSharpness(byte value)
      {
        WriteRegister(0x91, value);
        WriteRegister(0x8e, value);
      }

      /// <summary>
      /// Zeroes four sensor registers during Init, before the property restore.
      /// </summary>
      public void TurnOffEdgeEnhancement()
      {
        WriteRegister(0x8f, 0x00);
        WriteRegister(0x90, 0x00);
        WriteRegister(0x92, 0x00);
        WriteRegister(0x93, 0x00);
      }

      public void SetHflip(bool value)
      {
        byte data = ReadRegister(0x0c);
        if (value)
        {
          data &= 0xbf;
        }
        else
        {
          data |= 0x40;
        }
        WriteRegister(0x0c, data);
      }

      public void SetAntiFlickerMode(AntiFlickerMode value)
      {
        // Register 0x13 is read first so only bit 0x20 changes. The 0xff write after each read
        // repeats the step WriteRegisters performs for 0xff entries. The 50 Hz choice sets bit
        // 0x01 of 0x42, and any other enabled mode clears it.
        byte ctr = ReadRegister(0x13);
        WriteRegister(0xff, 0x00);
        if (value == AntiFlickerMode.DisableAntiFlicker)
        {
          WriteRegister(0x13, (byte)(ctr & 0xdf));
        }
        else
        {
          WriteRegister(0x13, (byte)(ctr | 0x20));

          // 0x42 must be written after mode 0x13 due to a firmware bug
          ctr = ReadRegister(0x42);
          WriteRegister(0xff, 0x00);
          if (value == AntiFlickerMode.AntiFlicker50Hz)
          {
            ctr |= 0x01;
          }
          else
          {
            ctr &= 0xfe;
          }
          WriteRegister(0x42, ctr);
        }
      }

      /// <summary>
      /// Writes the bridge streaming byte first, then the LED bits through SetLed; StopStreaming
      /// reverses both with a different streaming value.
      /// </summary>
      public void StartStreaming()
      {
        WriteByte(LowLevelRegister.Streaming, 0x00);
        SetLed(true);
      }

      public void StopStreaming()
      {
        WriteByte(LowLevelRegister.Streaming, 0x09);
        SetLed(false);
      }
      #endregion
      #region Common Settings
      public const bool DefaultAutoGain = true;
      public const bool DefaultAutoWhiteBalance = true;
      public const bool DefaultHflip = false;
      public const AntiFlickerMode DefaultAntiFlicker = AntiFlickerMode.DisableAntiFlicker;
      #endregion

      #region Init data
      /// <summary>
      /// Bridge pairs written by PreInit with WriteBytes: the key is the bridge register and the
      /// value is the byte, in list order.
      /// </summary>
      private static readonly IList<KeyValuePair<byte, byte>> bridge_init_ov772x = new List<KeyValuePair<byte, byte>>()
      {
        new KeyValuePair<byte, byte>(0xc2,0x0c),
        new KeyValuePair<byte, byte>(0x88,0xf8),
        new KeyValuePair<byte, byte>(0xc3,0x69),
        new KeyValuePair<byte, byte>(0x89,0xff),
        new KeyValuePair<byte, byte>(0x76,0x03),
        new KeyValuePair<byte, byte>(0x92,0x01),
        new KeyValuePair<byte, byte>(0x93,0x18),
        new KeyValuePair<byte, byte>(0x94,0x10),
        new KeyValuePair<byte, byte>(0x95,0x10),
        new KeyValuePair<byte, byte>(0xe2,0x00),
        new KeyValuePair<byte, byte>(0xe7,0x3e),
        new KeyValuePair<byte, byte>(0x96,0x00),
        new KeyValuePair<byte, byte>(0x97,0x20),
        new KeyValuePair<byte, byte>(0x97,0x20),
        new KeyValuePair<byte, byte>(0x97,0x20),
        new KeyValuePair<byte, byte>(0x97,0x0a),
        new KeyValuePair<byte, byte>(0x97,0x3f),
        new KeyValuePair<byte, byte>(0x97,0x4a),
        new KeyValuePair<byte, byte>(0x97,0x20),
        new KeyValuePair<byte, byte>(0x97,0x15),
        new KeyValuePair<byte, byte>(0x97,0x0b),
        new KeyValuePair<byte, byte>(0x8e,0x40),
        new KeyValuePair<byte, byte>(0x1f,0x81),
        new KeyValuePair<byte, byte>(0x34,0x05),
        new KeyValuePair<byte, byte>(0xe3,0x04),
        new KeyValuePair<byte, byte>(0x88,0x00),    // JPEG
        new KeyValuePair<byte, byte>(0x89,0x00),
        new KeyValuePair<byte, byte>(0x76,0x00),
        new KeyValuePair<byte, byte>(0xe7,0x2e),

        new KeyValuePair<byte, byte>(0x31,0xf9),
        new KeyValuePair<byte, byte>(0x25,0x42),
        new KeyValuePair<byte, byte>(0x21,0xf0),

        new KeyValuePair<byte, byte>(0x1c,0x00),
        new KeyValuePair<byte, byte>(0x1d,0x40),
        new KeyValuePair<byte, byte>(0x1d,0x02),    // no yuv2rgb
        new KeyValuePair<byte, byte>(0x1d,0x00),    // no rgb gamma
        new KeyValuePair<byte, byte>(0x1d,0x02),
        new KeyValuePair<byte, byte>(0x1d,0x58),
        new KeyValuePair<byte, byte>(0x1d,0x00),
        new KeyValuePair<byte, byte>(0x1c,0x0a),
        new KeyValuePair<byte, byte>(0x1d,0x08),    // now with BLUE instead of RED
        new KeyValuePair<byte, byte>(0x1d,0x0e),
        new KeyValuePair<byte, byte>(0x8d,0x1c),    // uses UYVY now
        new KeyValuePair<byte, byte>(0x8e,0x80),
        new KeyValuePair<byte, byte>(0xe5,0x04),
        new KeyValuePair<byte, byte>(0xC0, 0x50),   //resethb
        new KeyValuePair<byte, byte>(0xC1, 0x3C),   //resetvb
        new KeyValuePair<byte, byte>(0xC2, 0x0C),   //reset
      };

      /// <summary>
      /// Sensor pairs applied by PreInit through WriteRegisters, so each pair costs a full register
      /// write with a status check.
      /// </summary>
      private static readonly IList<KeyValuePair<byte, byte>> sensor_init_ov772x = new List<KeyValuePair<byte, byte>>()
      {
        new KeyValuePair<byte, byte>(0x12,0x80),    // reset
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x11,0x01),    // pixel clock divided by 1*2 // Input System Clock
        new KeyValuePair<byte, byte>(0x3d,0x03),
        new KeyValuePair<byte, byte>(0x17,0x26),
        new KeyValuePair<byte, byte>(0x18,0xa0),
        new KeyValuePair<byte, byte>(0x19,0x07),
        new KeyValuePair<byte, byte>(0x1a,0xf0),
        new KeyValuePair<byte, byte>(0x32,0x00),
        new KeyValuePair<byte, byte>(0x29,0xa0),
        new KeyValuePair<byte, byte>(0x2c,0xf0),
        new KeyValuePair<byte, byte>(0x65,0x20),
        new KeyValuePair<byte, byte>(0x11,0x01),
        new KeyValuePair<byte, byte>(0x42,0x7f),
        new KeyValuePair<byte, byte>(0x63,0xaa),
        new KeyValuePair<byte, byte>(0x64,0xff),
        new KeyValuePair<byte, byte>(0x66,0x00),
        new KeyValuePair<byte, byte>(0x13,0xf0),
        new KeyValuePair<byte, byte>(0x0d,0x41),
        new KeyValuePair<byte, byte>(0x0f,0xc5),
        new KeyValuePair<byte, byte>(0x14,0x11),
        new KeyValuePair<byte, byte>(0x22,0x7f),
        new KeyValuePair<byte, byte>(0x23,0x03),
        new KeyValuePair<byte, byte>(0x24,0x40),
        new KeyValuePair<byte, byte>(0x25,0x30),
        new KeyValuePair<byte, byte>(0x26,0xa1),
        new KeyValuePair<byte, byte>(0x2a,0x00),
        new KeyValuePair<byte, byte>(0x2b,0x00),
        new KeyValuePair<byte, byte>(0x6b,0xaa),
        new KeyValuePair<byte, byte>(0x13,0xff),   /* AWB on */
        new KeyValuePair<byte, byte>(0x90,0x05),
        new KeyValuePair<byte, byte>(0x91,0x01),
        new KeyValuePair<byte, byte>(0x92,0x03),
        new KeyValuePair<byte, byte>(0x93,0x00),
        new KeyValuePair<byte, byte>(0x94,0x60),
        new KeyValuePair<byte, byte>(0x95,0x3c),
        new KeyValuePair<byte, byte>(0x96,0x24),
        new KeyValuePair<byte, byte>(0x97,0x1e),
        new KeyValuePair<byte, byte>(0x98,0x62),
        new KeyValuePair<byte, byte>(0x99,0x80),
        new KeyValuePair<byte, byte>(0x9a,0x1e),
        new KeyValuePair<byte, byte>(0x9b,0x08),
        new KeyValuePair<byte, byte>(0x9c,0x20),
        new KeyValuePair<byte, byte>(0x9e,0x81),
        new KeyValuePair<byte, byte>(0xa6,0x04),
        new KeyValuePair<byte, byte>(0x7e,0x0c),
        new KeyValuePair<byte, byte>(0x7f,0x16),
        new KeyValuePair<byte, byte>(0x80,0x2a),
        new KeyValuePair<byte, byte>(0x81,0x4e),
        new KeyValuePair<byte, byte>(0x82,0x61),
        new KeyValuePair<byte, byte>(0x83,0x6f),
        new KeyValuePair<byte, byte>(0x84,0x7b),
        new KeyValuePair<byte, byte>(0x85,0x86),
        new KeyValuePair<byte, byte>(0x86,0x8e),
        new KeyValuePair<byte, byte>(0x87,0x97),
        new KeyValuePair<byte, byte>(0x88,0xa4),
        new KeyValuePair<byte, byte>(0x89,0xaf),
        new KeyValuePair<byte, byte>(0x8a,0xc5),
        new KeyValuePair<byte, byte>(0x8b,0xd7),
        new KeyValuePair<byte, byte>(0x8c,0xe8),
        new KeyValuePair<byte, byte>(0x8d,0x20),
        new KeyValuePair<byte, byte>(0x0c,0x90),
        new KeyValuePair<byte, byte>(0x2b,0x00),
        new KeyValuePair<byte, byte>(0x22,0x7f),
        new KeyValuePair<byte, byte>(0x23,0x03),
        new KeyValuePair<byte, byte>(0x11,0x01),
        new KeyValuePair<byte, byte>(0x0c,0xd0),
        new KeyValuePair<byte, byte>(0x64,0xff),   /* AWB on */
        new KeyValuePair<byte, byte>(0x0d,0x41),
        new KeyValuePair<byte, byte>(0x14,0x41),
        new KeyValuePair<byte, byte>(0x0e,0xcd),
        new KeyValuePair<byte, byte>(0xac,0xbf),
        new KeyValuePair<byte, byte>(0x8e,0x00),
        new KeyValuePair<byte, byte>(0x0c,0xd0),
      };

      /// <summary>
      /// Bridge pairs written by Init320x240 after PreInit.
      /// </summary>
      private static readonly IList<KeyValuePair<byte, byte>> bridge_start_ov772x_qvga = new List<KeyValuePair<byte, byte>>()
      {
        new KeyValuePair<byte, byte>(0x1c,0x00),
        new KeyValuePair<byte, byte>(0x1d,0x40),
        new KeyValuePair<byte, byte>(0x1d,0x02),
        new KeyValuePair<byte, byte>(0x1d,0x00),
        new KeyValuePair<byte, byte>(0x1d,0x01),
        new KeyValuePair<byte, byte>(0x1d,0x4b),
        new KeyValuePair<byte, byte>(0x1d,0x00),

        new KeyValuePair<byte, byte>(0xc0,0x28),
        new KeyValuePair<byte, byte>(0xc1,0x1e),
      };

      /// <summary>
      /// Sensor pairs written by Init320x240 after the bridge pairs above.
      /// </summary>
      private static readonly IList<KeyValuePair<byte, byte>> sensor_start_ov772x_qvga = new List<KeyValuePair<byte, byte>>()
      {
        new KeyValuePair<byte, byte>(0x12, 0x40),
        new KeyValuePair<byte, byte>(0x17, 0x3f),
        new KeyValuePair<byte, byte>(0x18, 0x50),
        new KeyValuePair<byte, byte>(0x19, 0x03),
        new KeyValuePair<byte, byte>(0x1a, 0x78),
        new KeyValuePair<byte, byte>(0x29, 0x50),
        new KeyValuePair<byte, byte>(0x2c, 0x78),
        new KeyValuePair<byte, byte>(0x65, 0x2f),
      };

      /// <summary>
      /// Bridge pairs for InitBayer640x480, written with WriteBytes. Keys 0xf1 and 0xe7 are the
      /// Address and ResetBridge1 bytes named in LowLevelRegister.
      /// </summary>
      private static readonly IList<KeyValuePair<byte, byte>> alt_bridge_init_ov772x = new List<KeyValuePair<byte, byte>>()
      {
        new KeyValuePair<byte, byte>(0xe7, 0x3a),
        new KeyValuePair<byte, byte>(0xf1, 0x60),
        new KeyValuePair<byte, byte>(0xf1, 0x60),
        new KeyValuePair<byte, byte>(0xf1, 0x60),
        new KeyValuePair<byte, byte>(0xf1, 0x42),
        new KeyValuePair<byte, byte>(0xc2, 0x0C),
        new KeyValuePair<byte, byte>(0x88, 0xf8),
        new KeyValuePair<byte, byte>(0xc3, 0x69),
        new KeyValuePair<byte, byte>(0x89, 0xff),
        new KeyValuePair<byte, byte>(0x76, 0x03),
        new KeyValuePair<byte, byte>(0x92, 0x01),
        new KeyValuePair<byte, byte>(0x93, 0x18),
        new KeyValuePair<byte, byte>(0x94, 0x10),
        new KeyValuePair<byte, byte>(0x95, 0x10),
        new KeyValuePair<byte, byte>(0xe2, 0x00),
        new KeyValuePair<byte, byte>(0xe7, 0x3e),
        new KeyValuePair<byte, byte>(0x1c, 0x0a),
        new KeyValuePair<byte, byte>(0x1d, 0x08),
        new KeyValuePair<byte, byte>(0x1d, 0x0e),
        new KeyValuePair<byte, byte>(0x96, 0x00),
        new KeyValuePair<byte, byte>(0x97, 0x20),
        new KeyValuePair<byte, byte>(0x97, 0x20),
        new KeyValuePair<byte, byte>(0x97, 0x20),
        new KeyValuePair<byte, byte>(0x97, 0x0a),
        new KeyValuePair<byte, byte>(0x97, 0x3f),
        new KeyValuePair<byte, byte>(0x97, 0x4a),
        new KeyValuePair<byte, byte>(0x97, 0x20),
        new KeyValuePair<byte, byte>(0x97, 0x15),
        new KeyValuePair<byte, byte>(0x97, 0x0b),
        new KeyValuePair<byte, byte>(0x8e, 0x40),
        new KeyValuePair<byte, byte>(0x1f, 0x81),
        new KeyValuePair<byte, byte>(0xc0, 0x50),
        new KeyValuePair<byte, byte>(0xc1, 0x3c),
        new KeyValuePair<byte, byte>(0xc2, 0x01),
        new KeyValuePair<byte, byte>(0xc3, 0x01),
        new KeyValuePair<byte, byte>(0x50, 0x89),
        new KeyValuePair<byte, byte>(0x88, 0x08),
        new KeyValuePair<byte, byte>(0x8d, 0x00),    // uses UYVY by default
        new KeyValuePair<byte, byte>(0x8e, 0x00),
        new KeyValuePair<byte, byte>(0x1c, 0x00),
        new KeyValuePair<byte, byte>(0x1d, 0x00),
        new KeyValuePair<byte, byte>(0x1d, 0x02),     // jpeg
        new KeyValuePair<byte, byte>(0x1d, 0x00),     // jpeg
        new KeyValuePair<byte, byte>(0x1d, 0x01),
        new KeyValuePair<byte, byte>(0x1d, 0x2c),
        new KeyValuePair<byte, byte>(0x1d, 0x00),
        new KeyValuePair<byte, byte>(0x34, 0x05),
        new KeyValuePair<byte, byte>(0xe3, 0x04),
        new KeyValuePair<byte, byte>(0x89, 0x00),
        new KeyValuePair<byte, byte>(0x76, 0x00),
        new KeyValuePair<byte, byte>(0xe7, 0x2e),
        new KeyValuePair<byte, byte>(0x31, 0xf9),
        new KeyValuePair<byte, byte>(0x25, 0x42),
        new KeyValuePair<byte, byte>(0x21, 0xf0),
        new KeyValuePair<byte, byte>(0xe5, 0x04)
      };

      /// <summary>
      /// Sensor pairs written by InitBayer640x480 after the bridge table above.
      /// </summary>
      private static readonly IList<KeyValuePair<byte, byte>> alt_sensor_init_ov772x = new List<KeyValuePair<byte, byte>>()
      {
        new KeyValuePair<byte, byte>(0x12,0x80),    // reset
        new KeyValuePair<byte, byte>(0x3d,0x00),
        new KeyValuePair<byte, byte>(0x12,0x01),
        new KeyValuePair<byte, byte>(0x11,0x01),
        new KeyValuePair<byte, byte>(0x14,0x40),
        new KeyValuePair<byte, byte>(0x15,0x00),
        new KeyValuePair<byte, byte>(0x64,0x87),
        new KeyValuePair<byte, byte>(0x66,0x00),
        new KeyValuePair<byte, byte>(0x67,0x03),
        new KeyValuePair<byte, byte>(0x17,0x26),
        new KeyValuePair<byte, byte>(0x18,0xa0),
        new KeyValuePair<byte, byte>(0x19,0x07),
        new KeyValuePair<byte, byte>(0x1a,0xf0),
        new KeyValuePair<byte, byte>(0x29,0xa0),
        new KeyValuePair<byte, byte>(0x2a,0x00),
        new KeyValuePair<byte, byte>(0x2c,0xf0),
        new KeyValuePair<byte, byte>(0x20,0x10),     /* Banding_Filter lower byte 0x10 60hz*/
        new KeyValuePair<byte, byte>(0x4e,0x0f),
        new KeyValuePair<byte, byte>(0x3e,0xf3),
        new KeyValuePair<byte, byte>(0x0d,0x41),      /* Enable auto adjust frame rate; fr_adj_en1 */
        new KeyValuePair<byte, byte>(0x32,0x00),      /* Banding_Filter upper byte 0x00 */
        new KeyValuePair<byte, byte>(0x13,0xf0),      /* Enable AEC/AGC/AWB */
        new KeyValuePair<byte, byte>(0x22,0x7f),
        new KeyValuePair<byte, byte>(0x23,0x03),
        new KeyValuePair<byte, byte>(0x24,0x40),
        new KeyValuePair<byte, byte>(0x25,0x30),
        new KeyValuePair<byte, byte>(0x26,0xa1),
        new KeyValuePair<byte, byte>(0x2a,0x00),
        new KeyValuePair<byte, byte>(0x2b,0x00),
        new KeyValuePair<byte, byte>(0x13,0xf7),    // AWB on
        new KeyValuePair<byte, byte>(0x0c,0xC0),
        new KeyValuePair<byte, byte>(0xa6,0x41),    // more sensitive banding detection
        new KeyValuePair<byte, byte>(0xa9,0x00),
        new KeyValuePair<byte, byte>(0x11,0x00),
        new KeyValuePair<byte, byte>(0x0d,0x41),
      };

      #endregion

    }
    #endregion

    #region FrameAccumulator

    /// <summary>
    /// Accumulates frames from packets
    /// </summary>
    private class FrameAccumulator
    {
      private static readonly TraceWriter trace = new TraceWriter(typeof(FrameAccumulator));

      /// <summary>
      /// Two frame buffers circulate: one is filled by the read thread while the other may be held
      /// by a frame handler. When both are held, the read thread waits in
      /// SetFreeDataBufferAsNewCurrent until a handler finishes.
      /// </summary>
      private const int DATA_BUFFERS_BAG_SIZE = 2;
      /// <summary>
      /// Created once, so every BeginInvoke reuses the same completion delegate.
      /// </summary>
      private readonly AsyncCallback onFrameReadyCallbackDone;
      /// <summary>
      /// Must be greater than 2048-12
      /// </summary>
      public readonly int PortionSize;
      private readonly ChannelDescriptor channel;
      private readonly System.Action<byte[], ChannelDescriptor, long?> frameReadyCallback;

      private readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> bagOfDataBuffers
        = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
      /// <summary>
      /// Set whenever a buffer returns to the bag, so a read thread waiting for one wakes up.
      /// </summary>
      private readonly ManualResetEvent oneMoreBagAvailableSignal = new ManualResetEvent(false);
      /// <summary>
      /// Frames handed to the thread pool whose delivery has not finished yet.
      /// </summary>
      private int deliveriesInFlight;
      /// <summary>
      /// The buffer being filled; a frame counts as complete only when currentDataOffset reaches
      /// the buffer's full length.
      /// </summary>
      private byte[] currentDataBuffer;
      private int currentDataOffset;
      /// <summary>
      /// The first 30 frame events, dropped ones included, are not delivered. Their timestamps
      /// still set the zero point for frame numbers.
      /// </summary>
      private int skipFirstFrames = 30;
      /// <summary>
      /// Camera timestamp of the first complete frame seen, or of a later smaller one; frame
      /// numbers count from it.
      /// </summary>
      private uint? firstTimestamp;
      /// <summary>
      /// Camera clock ticks between two frames at the chosen resolution and rate, taken from the
      /// tables below.
      /// </summary>
      private readonly uint timestampStep;

      /// <summary>
      /// Keyed by integer frames per second; a rate missing here makes the constructor throw
      /// KeyNotFoundException.
      /// </summary>
      private static readonly IDictionary<int, uint> timestampStepsByFpsVGA
        = new Dictionary<int, uint>()
            {
              {60, 499800},  // clock filled in incorrectly in vga mode
              {50, 599760},
              {40, 749700},
              {30, 999600},  // <-- this one is off
              {25, 1199520},  // <-- (clock filled in incorrectly in vga mode) so maybe steps are different for each right and left frame?
            };

      /// <summary>
      /// The same lookup for QVGA; only the rates listed here can be streamed at that resolution.
      /// </summary>
      private static readonly IDictionary<int, uint> timestampStepsByFpsQVGA
        = new Dictionary<int, uint>()
            {
              {60, 500400},  // this is used by LabView, but is slightly off?
              {50, 600480},
              {37, 800640},
              {30, 1000800},
            };
      /// <summary>
      /// Together with lastFid, it identifies the frame being assembled; a packet with a different
      /// value of either starts a new frame.
      /// </summary>
      private uint lastTimestamp;
      private int lastFid = 0;
      /// <summary>
      /// Starts as Last so the first packet of a session is not counted as an interrupted frame.
      /// </summary>
      private PacketType lastPacketType = PacketType.Last;

      /// <summary>
      /// Bits of the second header byte of each packet.
      /// </summary>
      [Flags]
      private enum PacketFlags : byte
      {
        None = 0,
        Error = 0x40,
        Pts = 0x04,
        Eof = 0x02,
        Fid = 0x01,
      }

      /// <summary>
      /// Role of a packet within a frame, decided in Process from timestamp, FID and EOF.
      /// </summary>
      private enum PacketType
      {
        Inter = 0,
        First = 1,
        Last = 2
      }

      public FrameAccumulator(ChannelDescriptor channel, int framesPerSecond, Action<byte[], ChannelDescriptor, long?> frameReadyCallback)
      {
        this.onFrameReadyCallbackDone = OnFrameReadyCallbackDone;

        this.channel = channel;
        this.frameReadyCallback = frameReadyCallback;
        this.timestampStep = GetTimestampStep(channel.Resolution, framesPerSecond);
        int frameSize = GetFrameSize(channel);
        // PortionSize is fixed from the frame size here, and ReadLoop sizes its read buffers from
        // it.
        this.PortionSize = CalcPortionSize(frameSize);

        FillBuffersBag(this.bagOfDataBuffers, frameSize);
        // Takes the first buffer from the bag, leaving one spare.
        SetFreeDataBufferAsNewCurrent();
      }

      private static void FillBuffersBag(System.Collections.Concurrent.ConcurrentQueue<byte[]> bag, int frameSize)
      {
        for (int i = 0; i < DATA_BUFFERS_BAG_SIZE; ++i)
        {
          bag.Enqueue(new byte[frameSize]);
        }
      }

      /// <summary>
      /// YUYV uses two bytes per pixel, so 320x240 gives 153600 bytes. Any other format throws
      /// NotSupportedException, which ends StartStreaming in Error.
      /// </summary>
      private static int GetFrameSize(ChannelDescriptor channel)
      {
        int bytesPerPixel;
        switch (channel.Format)
        {
          // Bayer is stored at 1 byte per pixel, e.g. 640x480 gives 307200 bytes.
          case VideoFormat.BayerGrbg:
            bytesPerPixel = 1;
            break;
          case VideoFormat.Yuyv:
            bytesPerPixel = 2;
            break;
          default:
            throw new NotSupportedException($"Video format '{channel.Format}' is not supported");
        }
        return channel.Resolution.TotalPixels * bytesPerPixel;
      }

      /// <summary>
      /// Picks the table by resolution and indexes it by frame rate. An unlisted rate throws
      /// KeyNotFoundException, and any other resolution throws NotSupportedException.
      /// </summary>
      private static uint GetTimestampStep(VideoResolution resolution, int framesPerSecond)
      {
        if (resolution == VideoResolution.VGA)
          return timestampStepsByFpsVGA[framesPerSecond];
        else if (resolution == VideoResolution.QVGA)
          return timestampStepsByFpsQVGA[framesPerSecond];
        else
          throw new NotSupportedException($"Resolution {resolution} is not supported here");
      }

      /// <summary>
      /// Splits one read into 2048-byte packets, the last possibly shorter, each starting with a
      /// 12-byte header. Byte 0 is the header length and must be 12, byte 1 holds the flags, and
      /// bytes 2 to 5 hold the timestamp. Packets that fail these checks are skipped without ending
      /// the current frame.
      /// </summary>
      public void Process(byte[] portion, int length)
      {
        for (int offset = 0; offset < length; offset += 2048)
        {
          int size = Math.Min(length - offset, 2048);
          const int EVERY_PACKET_AS_SEPARATE_FRAME = 12;
          if (size < EVERY_PACKET_AS_SEPARATE_FRAME
            || portion[offset] != EVERY_PACKET_AS_SEPARATE_FRAME)
          {
            // WE GOT SOME NOT CONFORMING PACKET SIZE FRAME OR UNAPPROPRIATE ATTIBUTES, DISCARD AND LETS TRY NEXT
            continue;
          }
          PacketFlags flags = (PacketFlags)portion[offset + 1];
          if ((flags & PacketFlags.Error) != 0)
          {
            // An error packet carries no usable data. If it also marks end of frame, the current
            // frame is closed and delivered only if it is already full.
            if ((flags & PacketFlags.Eof) != 0)
            {
              AppendPacket(PacketType.Last, null, 0, 0);
            }
            continue;
          }

          if ((flags & PacketFlags.Pts) == 0)
          {
            // WE've GOT A DATA PACKET BUT NO TIMESTAMP, DISCARD AND LETS TRY NEXT
            continue;
          }

          // Little-endian: bytes 0x10, 0x20, 0x30, 0x40 at offsets 2 to 5 give 0x40302010.
          uint timestamp = (uint)((portion[offset + 5] << 24) | (portion[offset + 4] << 16) | (portion[offset + 3] << 8) | portion[offset + 2]);

          // FID is the lowest flag bit and is compared with the previous packet's value.
          int fid = ((flags & PacketFlags.Fid) != 0) ? 1 : 0;

          PacketType packetType = PacketType.Inter;

          // A change of timestamp or FID starts a new frame. A packet with the same timestamp and
          // FID and the EOF flag is the last one, and anything else is interior.
          if ((timestamp != lastTimestamp) || fid != lastFid)
          {
            // NEW IMAGE DETECTED
            if (lastPacketType == PacketType.Inter)
            {
              // BECAUSE THE LAST PACKET WAS AN INTERIOR PACKET (meaning no timing is available for it),
              // CONSIDER IT TO BE THE END OF A FRAME (from before)
              // AND DELIVER THE PREVIOUS FRAME BUFFER
              AppendPacket(PacketType.Last, null, 0, 0);
            }
            lastTimestamp = timestamp;
            lastFid = fid;
            packetType = PacketType.First;
          }
          else if ((flags & PacketFlags.Eof) != 0)
          {
            packetType = PacketType.Last;
          }

          // The header is stripped, so a full 2048-byte packet adds 2036 bytes of payload.
          AppendPacket(packetType, portion, offset + 12, size - 12);
        }
      }

      /// <summary>
      /// Counts the bytes a whole frame takes on the wire when each 2048-byte packet carries 2036
      /// payload bytes. For example, 307200 bytes need 150 full packets (305400 payload bytes) plus
      /// one packet of 12 + 1800, giving 307200 + 1812 = 309012.
      /// </summary>
      private static int CalcPortionSize(int frameSize)
      {
        const int actualDataSizeInPacket = 2048 - 12;

        int divisor = frameSize / actualDataSizeInPacket;
        int totalPacketsSize = 2048 * divisor;
        int reminder = frameSize - divisor * actualDataSizeInPacket;
        if (reminder > 0)
          totalPacketsSize += 12 + reminder;

        return totalPacketsSize;
      }

      private void AppendPacket(PacketType packetType, byte[] portion, int offset, int length)
      {
        // A new frame arriving while the previous one was not closed by a Last packet means that
        // frame was cut short, so an empty frame event is raised for it before writing restarts at
        // 0.
        if (packetType == PacketType.First)
        {
          if (lastPacketType != PacketType.Last)
          {
            OnFrameReady(null, null);
          }
          currentDataOffset = 0;
        }

        if (portion != null && length > 0)
        {
          // Payload beyond the buffer's end is dropped, so an overlong frame fills the buffer
          // exactly and is delivered when its last packet arrives.
          int len = Math.Min(currentDataBuffer.Length - currentDataOffset, length);
          if (len > 0)
          {
            Buffer.BlockCopy(portion, offset, currentDataBuffer, currentDataOffset, len);
            currentDataOffset += len;
          }
        }

        if (packetType == PacketType.Last)
        {
          // Only an exactly full buffer counts as a frame. A short one is reported with null data
          // and a null timestamp, and the next frame overwrites its bytes.
          if (currentDataOffset == currentDataBuffer.Length)
          {
            OnFrameReady(currentDataBuffer, lastTimestamp);
          }
          else
          {
            OnFrameReady(null, null);
          }
          // Clearing the timestamp makes the next packet with a nonzero timestamp start a new
          // frame, even if the camera repeats the old value.
          lastTimestamp = 0;
        }

        lastPacketType = packetType;
      }

      /// <summary>
      /// Computes the frame number, applies the start-up skip, then hands the frame to the callback
      /// on the thread pool with the buffer as async state, so OnFrameReadyCallbackDone can return
      /// it to the bag.
      /// </summary>
      private void OnFrameReady(byte[] dataOrNull, uint? timestamp)
      {
        // Resetting the position here also discards a partial frame when the data is null.
        currentDataOffset = 0;

        long? frameNumber = null;
        if (timestamp != null)
        {
          // Example at VGA 60 fps, step 499800: with a first timestamp of 1000000, a frame stamped
          // 2000000 gets number 1000000 / 499800 = 2 by integer division. A timestamp below the
          // first one, such as after the 32-bit clock wraps, resets the zero point and gives 0.
          if (firstTimestamp == null || firstTimestamp.Value > timestamp.Value)
          {
            firstTimestamp = timestamp;
            frameNumber = 0;
          }
          else
          {
            uint deltaTimestamp = timestamp.Value - firstTimestamp.Value;
            frameNumber = deltaTimestamp / timestampStep;
          }
        }

        // No BeginInvoke happens for a skipped frame, so the same buffer is reused for the next
        // frame.
        if (skipFirstFrames > 0)
        {
          skipFirstFrames--;
          return;
        }

        // The counter rises before the hand-off and falls in OnFrameReadyCallbackDone, so
        // WaitForDeliveries can tell when none of this accumulator's frames are still being
        // delivered.
        Interlocked.Increment(ref deliveriesInFlight);
        frameReadyCallback.BeginInvoke(dataOrNull, channel, frameNumber, onFrameReadyCallbackDone, dataOrNull);

        // A delivered buffer belongs to the handler until the callback completes, so a fresh one
        // is taken. For null frames, the current buffer stays.
        if (dataOrNull != null)
          SetFreeDataBufferAsNewCurrent();
      }

      /// <summary>
      /// Runs on the thread-pool thread after the handler returns. Only frames that carried a
      /// buffer as async state return it to the bag, and the signal wakes a read thread waiting for
      /// one.
      /// </summary>
      private void OnFrameReadyCallbackDone(IAsyncResult asyncResult)
      {
        Interlocked.Decrement(ref deliveriesInFlight);
        frameReadyCallback.EndInvoke(asyncResult);

        if (asyncResult.AsyncState != null)
        {
          byte[] dataForReuse = (byte[])asyncResult.AsyncState;
          bagOfDataBuffers.Enqueue(dataForReuse);
          oneMoreBagAvailableSignal.Set();
        }
      }

      /// <summary>
      /// Waits until the frames already handed to the thread pool have been delivered.
      /// </summary>
      public void WaitForDeliveries(int millisecondsTimeout)
      {
        // Waits until the counter reaches 0 or the timeout passes. The result of SpinUntil is
        // ignored, so a timeout just returns.
        SpinWait.SpinUntil(() => Volatile.Read(ref deliveriesInFlight) == 0, millisecondsTimeout);
      }

      private void SetFreeDataBufferAsNewCurrent()
      {
        while (true)
        {
          // The event is reset before the queue is tried. A buffer returned between a failed
          // dequeue and WaitOne still sets it, so the wait cannot miss that buffer.
          this.oneMoreBagAvailableSignal.Reset();
          if (bagOfDataBuffers.TryDequeue(out currentDataBuffer))
          {
            currentDataOffset = 0;
            break;
          }
          this.oneMoreBagAvailableSignal.WaitOne();
        }
      }
    }
    #endregion
  }
}
