/*
 * Closes the window whenever its RecordingResultsViewModel raises Close.
 */
using System;
using System.Windows;
using cymeRo.Recorder.ViewModel;

namespace App.Views
{
	public sealed partial class RecordingResultsWindow : Window
	{
		public RecordingResultsWindow()
		{
			InitializeComponent();
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Moving the handler from the old model to the new one means only the current model
			// can close the window.
			var oldModel = e.OldValue as RecordingResultsViewModel;
			if (oldModel != null)
				oldModel.Close -= OnCloseRequested;
			var newModel = e.NewValue as RecordingResultsViewModel;
			if (newModel != null)
				newModel.Close += OnCloseRequested;
		}

		private void OnCloseRequested(object sender, EventArgs e)
		{
			Close();
		}
	}
}
