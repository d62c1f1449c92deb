/*
 * Exposes the camera calibration of the current video source for binding. A load command reads
 * calibration parameters from a JSON file chosen through the dialog service, a clear command
 * removes them, and Scale edits the scale held in the loaded parameters. The view model listens to
 * the current Video's PropertyChanged to re-evaluate both commands and re-raise Scale. Each load,
 * clear or scale edit goes through OnScaleChanged, which also raises the handlers registered with
 * AddChanged.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Input;
using cytaRia;
using cymeRo.CameraCalibration;

internal sealed class CameraCalibrationViewModel : zensaNix.ViewModelBase
{
    private VideoSourceViewModel _video;

    public CameraCalibrationViewModel()
    {
        LoadFromFileCommand = new zensaNix.DelegateCommand(LoadFromFileExecute, CanLoadFromFileExecute);
        ClearCommand = new zensaNix.DelegateCommand(ClearExecute, CanClearExecute);
    }

    private static readonly TraceWriter _log = new TraceWriter(typeof (CameraCalibrationViewModel));

    public VideoSourceViewModel Video
    {
        get { return _video; }
        set
        {
            // The handler is detached before the swap and attached after it, so assigning the same
            // instance again does not add a second subscription.
            if (_video != null)
            {
                _video.PropertyChanged -= OnVideoPropertyChanged;
            }
            // The dependent names are passed so bindings to IsScaleEditable and Scale refresh
            // along with Video. The commands are re-queried only when SetPropertyValue reports a
            // real change.
            var changed = SetPropertyValue(value, ref _video, "Video", "IsScaleEditable", "Scale");
            if (_video != null)
            {
                _video.PropertyChanged += OnVideoPropertyChanged;
            }
            if (changed)
            {
                ((zensaNix.DelegateCommand)LoadFromFileCommand).InvalidateCanExecute();
                ((zensaNix.DelegateCommand)ClearCommand).InvalidateCanExecute();
            }
        }
    }

    private void OnVideoPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Only a colour channel change can alter whether loading is allowed, and only a
            // parameters change can alter Scale or whether clearing is allowed.
            case "HasColorChannel":
                ((zensaNix.DelegateCommand)LoadFromFileCommand).InvalidateCanExecute();
                break;
            case "CameraParameters":
                OnPropertyChanged("Scale");
                ((zensaNix.DelegateCommand)ClearCommand).InvalidateCanExecute();
                break;
        }
    }

    public bool IsScaleEditable
    {
        get { return Video?.CameraParameters != null; }
    }
    /// <summary>
    /// With no Video or no loaded parameters the scale reads as 1 and writes are ignored, because
    /// there is no parameters object to hold the value.
    /// </summary>
    public double Scale
    {
        get { return Video?.CameraParameters?.Scale ?? 1; }
        set
        {
            if (!IsScaleEditable)
                return;
            // The value is written into the Video's parameters object itself, and listeners are
            // notified only when it differs from the stored scale.
            if (value != Video.CameraParameters.Scale)
            {
                Video.CameraParameters.Scale = value;
                OnScaleChanged();
            }
        }
    }

    public ICommand LoadFromFileCommand { get; }
    public ICommand ClearCommand { get; }

    private void LoadFromFileExecute()
    {
        // The CanExecute condition is checked again here, so a stale command state cannot load
        // parameters without a colour channel.
        if (Video?.HasColorChannel != true)
            return;
        var service = ServiceLocator.GetRequiredService<IDialogService>();
        var fileName = service.CreateDialog(StringsX.FileType_CameraCalibrationParameters, CameraParameters.FileType.FileDialogFilter);
        // A null result means no file was chosen, and nothing changes.
        if (fileName != null)
        {
            CameraParameters cameraParameters = null;
            try
            {
                cameraParameters = CameraParameters.FromJsonString(File.ReadAllText(fileName.FileName));
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged and reported through the dialog service.
                // cameraParameters stays null, so the current calibration is kept.
                _log.Warning(ex, "Camera calibration file could not be loaded.");
                service.MoveFile(StringsX.Camera_Calibration, StringsX.Camera_CalibrationParameters_Unavailable);
            }
            if (cameraParameters != null)
            {
                // Parameters must match the colour channel's configured size. For example, a file
                // for 1280x720 against a channel set to 1920x1080 is reported as a wrong
                // resolution and discarded, and the previous calibration stays.
                if (cameraParameters.ImageWidth != Video.ColorChannel.GetSettingsWidth() || cameraParameters.ImageHeight != Video.ColorChannel.GetSettingsHeight())
                {
                    service.MoveFile(StringsX.Camera_Calibration, StringsX.Camera_CalibrationParameters_WrongResolution);
                    return;
                }
                // The parameters and their file name are stored together. OnScaleChanged then
                // refreshes IsScaleEditable and Scale and raises the registered handlers.
                Video.CameraParameters = cameraParameters;
                Video.CameraParametersFileName = fileName.FileName;
                OnScaleChanged();
            }
        }
    }
    private void ClearExecute()
    {
        // Clearing with nothing loaded does nothing and raises no notifications.
        if (Video?.CameraParameters != null)
        {
            Video.CameraParameters = null;
            Video.CameraParametersFileName = null;
            OnScaleChanged();
        }
    }
    private void OnScaleChanged()
    {
        OnPropertiesChanged("IsScaleEditable", "Scale");
        _scaleChanged?.Invoke(this, EventArgs.Empty);
    }

    private bool CanLoadFromFileExecute()
    {
        return Video?.HasColorChannel == true;
    }
    private bool CanClearExecute()
    {
        return Video?.CameraParameters != null;
    }

    /// <summary>
    /// AddChanged and RemoveChanged manage a private delegate that OnScaleChanged invokes with
    /// EventArgs.Empty after a load, a clear or a scale edit.
    /// </summary>
    public void AddChanged(EventHandler handler)
    {
        _scaleChanged += handler;
    }
    public void RemoveChanged(EventHandler handler)
    {
        _scaleChanged -= handler;
    }
    private EventHandler _scaleChanged;
}
