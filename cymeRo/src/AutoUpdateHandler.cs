using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using cytaRia;
using cymeRo.Properties;
using cymeRo.ViewModel;
using zensaNix;

/// <summary>
/// Looks for a newer version of the program: the installer that the UpdateLocation setting names
/// (a path or a web address) is downloaded while the update window shows the progress, and when its
/// version is newer than the running one it is installed once the user confirms. With no location
/// set no update is available.
/// </summary>
internal sealed class AutoUpdateHandler : DependencyObject
{
    private static readonly TraceWriter trace = new TraceWriter(typeof(AutoUpdateHandler));

    private const string Caption = "Check for update";

    public static readonly DependencyProperty IsInProgressProperty = DependencyProperty.Register(nameof(IsInProgress), typeof(bool), typeof(AutoUpdateHandler), new PropertyMetadata(false));

    public static readonly DependencyProperty IsProgressKnownProperty = DependencyProperty.Register(nameof(IsProgressKnown), typeof(bool), typeof(AutoUpdateHandler), new PropertyMetadata(false));

    /// <summary>
    /// From 0 to 1.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress), typeof(double), typeof(AutoUpdateHandler), new PropertyMetadata(0.0));

    private readonly DelegateCommand checkForUpdateCommand;
    private readonly DelegateCommand confirmUpdateInstallationCommand;
    private readonly DelegateCommand cancelCommand;
    private string location;
    private WebClient download;
    private string installerFile;

    public AutoUpdateHandler()
    {
        checkForUpdateCommand = new DelegateCommand(CheckForUpdate, () => !IsInProgress);
        confirmUpdateInstallationCommand = new DelegateCommand(ConfirmUpdateInstallation, () => installerFile != null);
        cancelCommand = new DelegateCommand(() => download.CancelAsync(), () => IsInProgress);
    }

    public bool IsInProgress
    {
        get { return (bool)GetValue(IsInProgressProperty); }
        private set
        {
            SetValue(IsInProgressProperty, value);
            checkForUpdateCommand.InvalidateCanExecute();
            cancelCommand.InvalidateCanExecute();
        }
    }

    public bool IsProgressKnown
    {
        get { return (bool)GetValue(IsProgressKnownProperty); }
        private set { SetValue(IsProgressKnownProperty, value); }
    }

    public double Progress
    {
        get { return (double)GetValue(ProgressProperty); }
        private set { SetValue(ProgressProperty, value); }
    }

    public ICommand CheckForUpdateCommand => checkForUpdateCommand;

    /// <summary>
    /// Runs the downloaded installer and closes the program; available once a newer version has
    /// been downloaded.
    /// </summary>
    public ICommand ConfirmUpdateInstallationCommand => confirmUpdateInstallationCommand;

    public ICommand CancelCommand => cancelCommand;

    /// <summary>
    /// Asks the update window to close once the download has ended.
    /// </summary>
    public event EventHandler HideUI;

    private void CheckForUpdate()
    {
        // The installer of an earlier check is no longer offered.
        installerFile = null;
        confirmUpdateInstallationCommand.InvalidateCanExecute();
        location = Settings.GetInstance().UpdateLocation;
        if (string.IsNullOrEmpty(location))
        {
            ViewModelHelper.SafeShowMessage(Caption, "No update is available.");
            return;
        }
        // The update window starts the download through OnUIReady once its handlers are attached.
        ServiceLocator.GetRequiredService<IToggleHandler>().SetSelected(this, false);
    }

    /// <summary>
    /// Called by the update window when it is shown: downloads the installer.
    /// </summary>
    public void OnUIReady()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(location));
        download = new WebClient();
        download.DownloadProgressChanged += (sender, e) =>
        {
            IsProgressKnown = e.TotalBytesToReceive > 0;
            Progress = e.ProgressPercentage / 100.0;
        };
        download.DownloadFileCompleted += (sender, e) => OnDownloadCompleted(e, file);
        IsProgressKnown = false;
        IsInProgress = true;
        download.DownloadFileAsync(new Uri(location), file);
    }

    private void OnDownloadCompleted(AsyncCompletedEventArgs e, string file)
    {
        download.Dispose();
        IsInProgress = false;
        HideUI?.Invoke(this, EventArgs.Empty);
        if (e.Cancelled)
            return;
        if (e.Error != null)
        {
            trace.Warning(e.Error, "Update download from {0} failed", location);
            ViewModelHelper.SafeShowError(Caption, "The update could not be downloaded: " + e.Error.Message);
            return;
        }
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
        var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if (version <= ServiceLocator.GetRequiredService<IAppInfo>().GetVersion())
        {
            ViewModelHelper.SafeShowMessage(Caption, "No update is available.");
            return;
        }
        installerFile = file;
        confirmUpdateInstallationCommand.InvalidateCanExecute();
        ViewModelHelper.SafeShowMessage(Caption, string.Format("Version {0} is ready to be installed.", version));
    }

    private void ConfirmUpdateInstallation()
    {
        Process.Start(installerFile);
        // The installer replaces the program's files: the program closes (a busy module may still
        // hold the exit back).
        ServiceLocator.GetRequiredService<IAppHost>().GetMainWindow().Close();
    }
}
