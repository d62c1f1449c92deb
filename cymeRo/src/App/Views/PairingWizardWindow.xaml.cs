/*
 * Window code-behind that starts the pairing view model once loaded and links closing both ways:
 * the view model's Cancel event closes the window, and closing the window executes the view
 * model's CancelCommand.
 */
using System;
using System.Windows;

using cymeRo.Recorder.ViewModel;

namespace App.Views
{
   [ViewModel(typeof(PairingWizardViewModel))]
   public sealed partial class PairingWizardWindow : Window
   {
      public PairingWizardWindow()
      {
         InitializeComponent();
      }

      private PairingWizardViewModel ViewModel
      {
         get { return DataContext as PairingWizardViewModel; }
      }

      private void OnLoaded(object sender, RoutedEventArgs e)
      {
         ViewModel?.Run();
      }

      private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         var vmOld = e.OldValue as PairingWizardViewModel;
         // Moving the handler stops a replaced view model from closing this window.
         if (vmOld != null) vmOld.Cancel -= OnCancel;
         var vmNew = e.NewValue as PairingWizardViewModel;
         if (vmNew != null) vmNew.Cancel += OnCancel;
      }

      private void OnCancel(object sender, EventArgs e)
      {
         Close();
      }

      protected override void OnClosed(EventArgs e)
      {
         ViewModel?.CancelCommand.Execute(null);
         base.OnClosed(e);
      }
   }
}
