/*
 * Presents a video source's locally used properties to the front end, with commands to request
 * setup, reset every property value and open the device's own property dialog. The property view
 * models are built once and their change notifications feed into InvalidateProperties, which
 * re-probes each property, refreshes command availability and raises PropertiesInvalidated
 * asynchronously. A volatile flag keeps invalidation from re-entering while properties are being
 * invalidated or reset. Dispose only sets a flag that stops reacting to property changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Interop;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
  internal class DevicePropertiesContextImpl : ViewModelBase, IDevicePropertiesContext, IDisposable
  {
    private readonly ISourceBase source;

    /// <summary>
    /// Set while properties are invalidated or reset, so change events they raise do not start
    /// another round of invalidation.
    /// </summary>
    private volatile bool invalidatingProperties;

    private bool isDisposed;

    private bool isDeviceEnabled;

    private readonly DelegateCommand setupCommand;

    private readonly DelegateCommand resetPropertiesCommand;

    private readonly DelegateCommand showPropertyDialogCommand;

    private readonly IEnumerable<LocalPropertyViewModel> properties;

    public DevicePropertiesContextImpl(IVideoSource videoSource)
        : this((ISourceBase)videoSource)
    {
        // The chained constructor has already assigned the stub; it is replaced with a working
        // command only when the source offers a built-in dialog.
        this.showPropertyDialogCommand = (videoSource.HasBuiltInPropertyDialog ? new DelegateCommand(new Action(this.ShowPropertyDialog)) : DevicePropertiesContextImpl.StubCommand);
    }


    public DevicePropertiesContextImpl(ISourceBase source)
    {
      this.source = source;
      this.properties = this.CreateProperties();
      this.setupCommand = new DelegateCommand(new Action(this.RequestSetup), new Func<bool>(this.CanRequestSetup));
      this.showPropertyDialogCommand = DevicePropertiesContextImpl.StubCommand;
      // Evaluated on each CanExecute query, so reset is available only while at least one property
      // is enabled.
      this.resetPropertiesCommand = new DelegateCommand(new Action(this.ResetPropertyValues), () => this.HasAnyEnabledProperties);
    }

    /// <summary>
    /// Shared command whose CanExecute is always false, so CanRequestSetup ignores the dialog path
    /// for sources without one.
    /// </summary>
    private static readonly DelegateCommand StubCommand = new DelegateCommand(() => { }, () => false);

    #region IDisposable Members

    public void Dispose()
    {
      this.isDisposed = true;
    }

    #endregion

    public bool IsDeviceEnabled
    {
      get { return this.isDeviceEnabled; }
      set
      {
        if (value != this.isDeviceEnabled)
        {
          this.isDeviceEnabled = value;
          OnPropertyChanged("IsDeviceEnabled");
          // Setup availability depends on the device being enabled.
          this.setupCommand.InvalidateCanExecute();
        }
      }
    }

    public ICommand SetupCommand { get { return this.setupCommand; } }

    public ICommand ResetPropertiesCommand { get { return this.resetPropertiesCommand; } }

    public ICommand ShowPropertyDialogCommand { get { return this.showPropertyDialogCommand; } }

    public bool HasAnyEnabledProperties { get { return this.Properties.Any(p => p.IsEnabled); } }

    public IEnumerable<LocalPropertyViewModel> Properties { get { return this.properties; } }

    public IEnumerable<LocalPropertyViewModel> EasilyAccessibleProperties { get { return this.properties.Where(p => p.IsEasilyAccessible); } }

    #region IDevicePropertiesContext Members

    public event EventHandler SetupRequested;

    public event EventHandler PropertiesInvalidated;

    public void InvalidateProperties()
    {
      // A nested call during the loop below returns here instead of recursing.
      if (this.invalidatingProperties) return;

      this.invalidatingProperties = true;
      try
      {
        foreach (var prop in this.Properties)
          prop.Invalidate();
      }
      finally
      {
        this.invalidatingProperties = false;
      }

      // HasAnyEnabledProperties is computed, not stored, so its change must be announced by hand
      // after the probing.
      OnPropertyChanged("HasAnyEnabledProperties");
      this.setupCommand.InvalidateCanExecute();
      this.resetPropertiesCommand.InvalidateCanExecute();

      this.RaiseEventAsync(this.PropertiesInvalidated);
    }

    #endregion

    private void ResetPropertyValues()
    {
      // Suppresses the per-property change handling during the resets, so one invalidation runs at
      // the end instead of one per property.
      this.invalidatingProperties = true;
      try
      {
        foreach (var prop in this.Properties)
          prop.ResetValue();
      }
      finally
      {
        this.invalidatingProperties = false;
      }

      this.InvalidateProperties();
    }

    private void ShowPropertyDialog()
    {
      // The main window handle is read before queueing and passed to the dialog; properties are
      // invalidated once that call returns, since their values may have changed.
      var handle = new WindowInteropHelper(ServiceLocator.GetRequiredService<IAppHost>().GetMainWindow()).Handle;

      ViewModelHelper.BeginInvokeOnMainThread(() =>
      {
        ((IVideoSource)this.source).ShowBuiltInPropertyDialog(handle, 0, 0);
        this.InvalidateProperties();
      });
    }

    private IEnumerable<LocalPropertyViewModel> CreateProperties()
    {
      var propVMs = this.source
          .AllProperties
          .Where(p => (p.Usage & PropertyUsage.Local) == PropertyUsage.Local)
          .Select(p => new LocalPropertyViewModel(this.source, p)).ToArray();

      foreach (var prop in propVMs)
      {
        prop.PropertyChanged += this.property_PropertyChanged;
      }

      return propVMs;
    }

    private void property_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (isDisposed)
        return;

      if (invalidatingProperties)
        return;

      if (e.PropertyName == "IsEnabled")
      {
        // The property just got enabled or disabled. This means the front end needs to be
        // hidden or shown. In order to do that, it must figure out which properties are enabled.
        // The way it does that is to probe the IsEnabled property of every property. So we need
        // to allow it that, and then let it know that the probing has completed.
        this.InvalidateProperties();
      }
    }

    #region SetupCommand handling

    private void RequestSetup()
    {
      // Checked again because Execute can be called without a prior CanExecute query.
      if (CanRequestSetup())
        this.RaiseEvent(this.SetupRequested);
    }

    private bool CanRequestSetup()
    {
      // For example, an enabled device with no enabled properties and no built-in dialog gets
      // false, as the stub command cannot execute.
      return this.IsDeviceEnabled
          && (this.HasAnyEnabledProperties
              || this.ShowPropertyDialogCommand.CanExecute(null));
    }

    #endregion

  }
}
