/*
 * Window code-behind that starts the PairingWizardViewModel once the window is loaded, and closes
 * the window when that view model raises Cancel. The Cancel subscription follows DataContext
 * changes, moving from the old view model to the new one. Closing the window then runs the view
 * model's CancelCommand.
 */
using cymeRo.Recorder.ViewModel;

using System;
using System.Windows;

namespace Views {
  /// <summary>
  /// Interaction logic for PairingWizardWindow.xaml
  /// </summary>
  [Serializer(typeof(PairingWizardViewModel))]
  public sealed partial class PairingWizardWindow : System.Windows.Window {
    public PairingWizardWindow() {
      this.InitializeComponent();
    }

    private PairingWizardViewModel GetVM() {
      return DataContext as PairingWizardViewModel;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
      if (e.OldValue is PairingWizardViewModel oldVm)
        oldVm.Cancel -= this.OnVmCancel;

      if (e.NewValue is PairingWizardViewModel newVm)
        newVm.Cancel += this.OnVmCancel;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
      GetVM()?.Run();
    }

    private void OnVmCancel(object sender, EventArgs e) {
      this.Close();
    }

    protected override void OnClosed(EventArgs e) {
      // Runs both when the user closes the window and when the window closes through OnVmCancel.
      GetVM()?.CancelCommand.Execute(null);
      base.OnClosed(e);
    }
  }
}
