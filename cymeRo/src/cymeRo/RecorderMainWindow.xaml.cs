/*
 * Previews one or more cameras and records their frames to an AVI file, keeping the user's choices
 * as values under one per-user registry key. On load, stored settings are pushed into the controls
 * before any change handlers are attached, and camera selection is posted to the dispatcher.
 * SelectCameras and every later resolution, frame-rate or camera-order change go through
 * ResetCameras, which turns the combo selections into numbers and has SelectResolution replace the
 * VideoSourceArray held in vs. Each full frame raises frameIndex and, under recorderLock, is
 * handed to the AsyncAviRecorder in recorder, while each preview render refreshes rates and buffer
 * gauges from the recorder's status. Stops are posted to the dispatcher through StopRecording, so
 * a stop requested from the frame handler touches the controls only later, on the window's thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using cymeRo.Avi;
using cymeRo.VideoStream;
using System.Windows.Forms;
using DialogResult= System.Windows.Forms.DialogResult; // for conflicting System.Windows.Forms and System.Windows in .net 3.5
using MessageBox = System.Windows.MessageBox;

namespace cymeRo
{


	/// <summary>
	/// Interaction logic for RecorderMainWindow.xaml
	/// </summary>
	public partial class RecorderMainWindow : Window
	{
		/// <summary>
		/// The full path begins with Registry.CurrentUser.Name because Registry.GetValue and
		/// SetValue take a complete key name; the same key is also handed to the camera selector
		/// dialog.
		/// </summary>
		private string settingsKey = Registry.CurrentUser.Name + @"\Software\zalleLix Soft\cymeRo";
		/// <summary>
		/// Value names under settingsKey; each is read once in Window_Loaded and rewritten whenever
		/// the matching control changes.
		/// </summary>
		private string videoStorageFolderValueName = "Folder";
		private string resolutionValueName = "Resolution";
		private string fpsValueName = "FramesPerSecond";
		private string compressValueName = "Compress";
		private string compressionQualityValueName = "CompressionQuality";


		string videoStorageFolder;
		FolderBrowserDialog folderDialog;

		/// <summary>
		/// Current camera source. It is null until the first SelectResolution, and each rebuild
		/// replaces it.
		/// </summary>
		VideoSourceArray vs;
		/// <summary>
		/// Non-null only while a recording is active or has just stopped itself; frame adding and
		/// stopping both take recorderLock.
		/// </summary>
		AsyncAviRecorder recorder;
		private readonly object recorderLock = new object();
		/// <summary>
		/// Counts full frames and is never reset. vs_PreviewRendered tests it against the
		/// whole-number frame rate to refresh statistics about once a second.
		/// </summary>
		long frameIndex;

		CameraSelectorDialog cameraSelectorDialog;
		CameraDragDropHelper cameraDragDropHelper;

		public RecorderMainWindow()
		{
			InitializeComponent();

			LiveImage.LayoutTransform = new ScaleTransform(1.0, -1.0); // flip image vertically

			cameraSelectorDialog = new CameraSelectorDialog();

			DataContext = new VisibilityHelper();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The Documents folder is the default when no folder has been stored.
			videoStorageFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

			// Load settings
			object value = Registry.GetValue(settingsKey, videoStorageFolderValueName, null);
			if (value != null)
			{
				videoStorageFolder = value.ToString();
			}

			// Created once so it opens at the last chosen path each time.
			folderDialog = new FolderBrowserDialog();
			folderDialog.Description = "Select video storage folder";
			folderDialog.RootFolder = Environment.SpecialFolder.MyComputer;
			folderDialog.SelectedPath = videoStorageFolder;

			// Keeps the preview smaller than the primary screen by fixed margins, leaving room for
			// the rest of the window.
			ImageViewbox.MaxWidth = SystemParameters.PrimaryScreenWidth - 100;
			ImageViewbox.MaxHeight = SystemParameters.PrimaryScreenHeight - 300;

			// Determine version, display it in title, then detect cameras and start acquisition/display
			Version version;
			// A network-deployed application shows its deployment version; otherwise the assembly
			// version is shown.
			if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
			{
				version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
			}
			else
			{
				version = this.GetType().Assembly.GetName().Version;
			}
			this.Version.Text = version.ToString();
			VideoStorageFolderPath.Text = videoStorageFolder;

			// Index 1 (320x240) is the default. A stored string that matches none of the three
			// cases keeps that default.
			Resolution.SelectedIndex = 1;
			value = Registry.GetValue(settingsKey, resolutionValueName, null);
			if (value != null)
			{
				switch (value.ToString())
				{
					case "160x120":
						Resolution.SelectedIndex = 0;
						break;
					case "320x240":
						Resolution.SelectedIndex = 1;
						break;
					case "640x480":
						Resolution.SelectedIndex = 2;
						break;
				}
			}

			// The stored rate is compared with each item's text; with no match, index 2 stays
			// selected.
			FramesPerSecond.SelectedIndex = 2;
			value = Registry.GetValue(settingsKey, fpsValueName, null);
			if(value != null)
			{
				foreach (ComboBoxItem cbi in FramesPerSecond.Items)
				{
					if (cbi.Content.ToString() == value.ToString())
					{
						FramesPerSecond.SelectedItem = cbi;
						break;
					}
				}
			}

			CompressCheckBox.IsChecked = true;
			value = Registry.GetValue(settingsKey, compressValueName, null);
			// Compression defaults to on, and only a stored value that converts to false turns it
			// off.
			if (value != null && Convert.ToBoolean(value) == false)
			{
				CompressCheckBox.IsChecked = false;
			}
			// Called by hand because its handlers are attached only further down; it syncs the
			// dependent controls and also writes the value back to the registry.
			this.CompressChanged(CompressCheckBox, EventArgs.Empty);

			int compressionQuality = 1;
			value = Registry.GetValue(settingsKey, compressionQualityValueName, null);
			if (value != null)
			{
				compressionQuality = Convert.ToInt32(value);
			}
			CompressionQualitySlider.Value = compressionQuality;
						
			// Handlers are attached only after the values are restored, so that restoring does not
			// rebuild the cameras or rewrite settings before any camera has been chosen. Both
			// combos share one handler because either change needs a new source.
			Resolution.SelectionChanged += new SelectionChangedEventHandler(this.Resolution_SelectionChanged);
			FramesPerSecond.SelectionChanged += new SelectionChangedEventHandler(this.Resolution_SelectionChanged);

			CompressCheckBox.Checked += new RoutedEventHandler(this.CompressChanged);
			CompressCheckBox.Unchecked += new RoutedEventHandler(this.CompressChanged);
			CompressionQualitySlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(CompressionQualitySlider_ValueChanged);

			CameraControlPanel.DataContext = vs;
			// do it when idle: this relieves us from handling WPF exceptions, ugly way though
			this.Dispatcher.BeginInvoke(new NoArgDelegate(this.SelectCameras));
			}


		/// <summary>
		/// Lets the dialog update its selected cameras (it also gets settingsKey), then rebuilds
		/// the source with the current resolution and rate.
		/// </summary>
		public void SelectCameras()
		{
			cameraSelectorDialog.SelectCameras(this, settingsKey);

			ResetCameras();
		}



		/// <summary>
		/// Used by OnStopRecording to give an audible signal when a recording stops by itself.
		/// </summary>
		[DllImport("Kernel32.dll")]
		private static extern bool Beep(UInt32 dwFreq, UInt32 dwDuration);

		/// <summary>
		/// Raised once per full frame. The counter rises whether or not a recording is active. The
		/// frame is copied in as I420 data, sized by the recorder's input info.
		/// </summary>
		private void vs_FullFrameArrived(object sender, EventArgs e)
		{
			frameIndex++;

			// add frame to video recorder
			lock (recorderLock)
			if (recorder != null)
			{
				recorder.AddFrame(vs.I420Data, recorder.InputInfo.FrameSizeInBytes);

				// A recorder that disposed itself during AddFrame has stopped; StopRecording only
				// posts the cleanup, so no control is touched from here.
				if (recorder.IsDisposed)
				{
					StopRecording();
				}
			}
		}


		// must be called from the GUI thread
		private void vs_PreviewRendered(object sender, EventArgs e)
		{
			// When nothing is recording, a Dummy status lets the gauge code below run without null
			// checks.
			AviRecorderStatus s = recorder == null ? AviRecorderStatus.Dummy : recorder.Status;

			// update statistics every second
			if (vs != null)
			{
				// Truncated to whole frames: at 29.97 fps the refresh happens when frameIndex is a
				// multiple of 29. Below 1 fps this is 0, and the check skips the modulo.
				long framesPerSecond = (long)vs.ActualFPS;
				if (framesPerSecond > 0 && frameIndex % framesPerSecond == 0) 
				{
					this.ActualFPS.Text = String.Format("{0:F2}", vs.ActualFPS);
					this.MegabytesPerSecondFromCameras.Text = String.Format("{0:F1}", vs.MegabytesPerSecond);

					// display written data rate, only updated once per second
					if (s.OutputRateInMegaBytesPerSecond > 0)
					{
						this.MegabytesPerSecondToDisk.Text = string.Format("{0:F1}", s.OutputRateInMegaBytesPerSecond);
					}
					else
					{
						this.MegabytesPerSecondToDisk.Text = "Unknown";
					}

					// display compression buffer state in Seconds as tooltip
					double interimBufferSizeInFrames = s.InterimBufferSizeInFrames;
					// Frames times the frame time gives seconds: 60 frames at 33.3 ms per frame is
					// 2.0 s.
					double interimBufferSizeInSeconds = interimBufferSizeInFrames * vs.TimePerFrame.TotalSeconds;
					FreeCompressionCachePercent.ToolTip = String.Format("Buffer size: {0:F1} MB ({1:F1} seconds = {2} frames)",
						s.InterimBufferSizeInMegabytes, interimBufferSizeInSeconds, interimBufferSizeInFrames);

					// display I/O buffer in Seconds as tooltip
					double ioBufferSizeInFrames = s.IOBufferSizeInFrames;
					double ioBufferSizeInSeconds = ioBufferSizeInFrames * vs.TimePerFrame.TotalSeconds;
					FreeIOCachePercent.ToolTip = string.Format("Buffer size: {0:F1} MB ({1:F1} seconds = {2} frames)",
						s.IOBufferSizeInMegabytes, ioBufferSizeInSeconds, ioBufferSizeInFrames);
				}				
			}

			// Show status of compression buffer
			FreeCompressionCachePercent.Value = s.FreeInterimBufferPercent;
			FreeCompressionCachePercent.Visibility = s.IsRecording ? Visibility.Visible : Visibility.Hidden;
			// Less than half of the buffer free turns the gauge red.
			FreeCompressionCachePercent.Foreground = s.FreeInterimBufferPercent < 50 ? Brushes.Red : Brushes.Green;
					
			// Show status of physical I/O cache
			FreeIOCachePercent.Value = s.FreeIOBufferPercent;
			FreeIOCachePercent.Visibility = s.IsRecording ? Visibility.Visible : Visibility.Hidden;
			FreeIOCachePercent.Foreground = s.FreeIOBufferPercent < 50 ? Brushes.Red : Brushes.Green;
		}


		/// <summary>
		/// The chosen folder is saved as soon as the dialog returns OK.
		/// </summary>
		private void SelectFolder_Click(object sender, RoutedEventArgs e)
		{
			DialogResult res = folderDialog.ShowDialog();
			if (res == System.Windows.Forms.DialogResult.OK)
			{ 
				videoStorageFolder = folderDialog.SelectedPath;
				VideoStorageFolderPath.Text = videoStorageFolder;
				Registry.SetValue(settingsKey, videoStorageFolderValueName, videoStorageFolder);
			}
		}

		private void Rec_Click(object sender, RoutedEventArgs e)
		{
			// A recorder that disposed itself counts as stopped, so the button starts a new
			// recording.
			if (recorder == null || recorder.IsDisposed)
			{
				this.StartRecording();
			}
			else
			{
				StopRecording();
			}
		}

		private void StartRecording()
		{
			RecButton.Content = "Stop Video Recording";

			DateTime now = DateTime.Now;
			string rawTag = "";
			if (vs.IsRaw())
			{
				rawTag = "_RAW";
			}
			// The name is the local start time as year-month-day_hour-minute-second, followed by
			// _RAW for raw sources.
			string fileName = string.Format("video_{0:yyyy}-{0:MM}-{0:dd}_{0:HH}-{0:mm}-{0:ss}{1}.avi", now, rawTag);
			string path = videoStorageFolder + @"\" + fileName;
			VideoStorageFolderPath.Text = path;

			FrameFormat frameFormat = FrameFormat.I420;
			// The whole-number rate comes from the frame time: 33.33 ms gives 1000 / 33.33,
			// rounded to 30.
			VideoStreamInfo inputInfo = new VideoStreamInfo(frameFormat, (int)Math.Round(1000 / vs.TimePerFrame.TotalMilliseconds), vs.Width, vs.Height);

			FrameConverter frameConverter;
			// Input is always I420. Compression takes precedence, raw sources otherwise become
			// grayscale, and all others are passed through unchanged.
			if (CompressCheckBox.IsChecked == true)
				frameConverter = new FrameConverter.I420ToMjpg(inputInfo, (int)CompressionQualitySlider.Value);
			else if (vs.IsRaw())
				frameConverter = new FrameConverter.I420ToGrayScale(inputInfo);
			else
				frameConverter = new FrameConverter.Identity(inputInfo);

			// Releases a recorder left behind after it stopped itself, before replacing it.
			if (recorder != null)
			{
				recorder.Dispose();
			}

			recorder = new AsyncAviRecorder(frameConverter, path);
		}



		/// <summary>
		/// Lets any caller, the frame handler included, request a stop; the work runs later on the
		/// dispatcher thread.
		/// </summary>
		private void StopRecording()
		{
			this.Dispatcher.BeginInvoke(new NoArgDelegate(this.OnStopRecording));
		}


		private void OnStopRecording()
		{
			// Stop recording
			string suddenStopCause = null;
			// SuddenStopCause is read after Dispose. A non-empty cause means the recorder ended on
			// its own, which triggers the beep and the warning below.
			lock (recorderLock)
			if (recorder != null)
			{
				recorder.Dispose();
				suddenStopCause = recorder.SuddenStopCause;
				recorder = null;
			}

			RecButton.Content = "Start Video Recording";
							
			if (!String.IsNullOrEmpty(suddenStopCause))
			{
				// haven't verified *actual* driver buffer overrun, but this indicates a dropped frame(s)
				Beep(1000, 800); // 1000Hz for 800 ms
				MessageBox.Show(this, suddenStopCause, "Sudden stop of recording", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}


		/// <summary>
		/// Opens the link's URI through the shell and marks the event handled, so WPF does not try
		/// to navigate itself.
		/// </summary>
		private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Hyperlink link = (Hyperlink)sender;
			string navigateUri = link.NavigateUri.ToString();
			Process.Start(new ProcessStartInfo(navigateUri));
			e.Handled = true;
		}


		private void Window_Closing(object sender, CancelEventArgs e)
		{
		}

		/// <summary>
		/// Tear-down order is drag helper, then camera source (stopped before disposal), then
		/// recorder.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{
			if (cameraDragDropHelper != null)
			{
				cameraDragDropHelper.Dispose();
				cameraDragDropHelper = null;
			}

			// free resources, close DirectShow graph etc
			if (vs != null)
			{
				vs.Stop();
				vs.Dispose();
				vs = null;
			}

			if (recorder != null)
			{
				recorder.Dispose();
				recorder = null;
			}
		}



		/// <summary>
		/// Shared by the resolution and frame-rate combos; either change rebuilds the cameras.
		/// </summary>
		private void Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.ResetCameras();
		}





		/// <summary>
		/// Used to post parameterless methods to the dispatcher.
		/// </summary>
		private delegate void NoArgDelegate();


		/// <summary>
		/// Saves the checkbox state on every change, including the direct call at load. The quality
		/// slider and the disk-rate display are active only while compression is on.
		/// </summary>
		private void CompressChanged(object sender, EventArgs e)
		{
			Registry.SetValue(settingsKey, compressValueName, CompressCheckBox.IsChecked);

			this.CompressionQualitySlider.IsEnabled = CompressCheckBox.IsChecked == true;

			// If compression is off, compression size and compression ratio are meaningless
			this.CompressedRateLabel.Visibility = this.MegabytesPerSecondToDisk.Visibility =
				this.CompressionQualitySlider.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

			var brush = this.CompressionQualitySlider.IsEnabled ? SystemColors.WindowTextBrush : SystemColors.GrayTextBrush;
			this.CompressionQualityLeftText.Foreground = this.CompressionQualityRightText.Foreground = brush;	
		}


		/// <summary>
		/// Indexes 0 to 2 map to the same sizes as the strings matched in Window_Loaded. The rate
		/// is parsed from the selected item's text. If anything throws, three message boxes appear
		/// and the settings are not saved.
		/// </summary>
		private void ResetCameras()
		{
			try
			{
				int w, h;
				switch (Resolution.SelectedIndex)
				{
					case 0:
						w = 160;
						h = 120;
						break;
					case 1:
						w = 320;
						h = 240;
						break;
					case 2:
						w = 640;
						h = 480;
						break;
					default:
						throw new NotSupportedException();
				}

				ComboBoxItem cbi = (ComboBoxItem)FramesPerSecond.SelectedValue;
				int fps = int.Parse(cbi.Content.ToString());

				// Plug cameras
				SelectResolution(w, h, fps);

				// Save settings
				Registry.SetValue(settingsKey, resolutionValueName, String.Format("{0}x{1}", w, h));
				Registry.SetValue(settingsKey, fpsValueName, fps.ToString());
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				MessageBox.Show(this,
					"It is possible that your camera does not support selected resolution/framerate. Try different resolution/framerate.",
					"Error", MessageBoxButton.OK, MessageBoxImage.Information);
				MessageBox.Show(this,
					"It is also possible that your USB/FireWire cable is not plugged firmly, or there was a temporary camera driver glitch. Replugging your camera or restarting zalleLix Recorder may fix the problem.",
					"Error", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Releases the drag helper and unhooks the old source before building a new one.
		/// Exceptions from the constructor reach ResetCameras, but the finally block still removes
		/// and disposes the old source's preview elements.
		/// </summary>
		void SelectResolution(int w, int h, double fps)
		{
			if (cameraDragDropHelper != null)
			{
				cameraDragDropHelper.Dispose();
				cameraDragDropHelper = null;
			}

			// The old source is kept so its preview elements can be removed from the grid after
			// the swap.
			VideoSourceArray oldVs = vs;
			if (vs != null)
			{
				vs.Stop();
				vs.FullFrameArrived -= this.vs_FullFrameArrived;
				vs.PreviewRendered -= this.vs_PreviewRendered;
				vs = null;
			}

			CameraControlPanel.DataContext = null;
			LiveImage.Source = null;

			try
			{
				vs = new VideoSourceArray(cameraSelectorDialog.SelectedCameras, w, h, fps);
				vs.FullFrameArrived += new EventHandler(this.vs_FullFrameArrived);
				vs.PreviewRendered += new EventHandler(this.vs_PreviewRendered);

				CameraControlPanel.DataContext = vs;

				if (vs.Count > 0)
				{
					// Images
					// Note: I don't know how to make WPF Grid get unpredicatable number of OBs and an empty layout so
					// we need to pre-allocate 4 cols and 1 row and then add items to them
					int colsToAdd = vs.Count - PerCameraInfo.ColumnDefinitions.Count;
					// Fits the grid to the camera count. With 4 columns and 2 cameras, colsToAdd
					// is -2 and columns 2 and 3 are removed; with 6 cameras, 2 columns are added.
					if (colsToAdd < 0)
					{
						PerCameraInfo.ColumnDefinitions.RemoveRange(vs.Count, -colsToAdd);
					}
					else
					{
						for (int i = 0; i < colsToAdd; i++)
						{
							PerCameraInfo.ColumnDefinitions.Add(new ColumnDefinition());
						}
					}

					// Show preview for each camera
					for (int i = 0; i < vs.Count; i++)
					{
						// Each camera gets one column, with its preview in row 0 and its text in
						// row 1.
						Grid.SetRow(vs.Previews[i].Viewbox, 0);
						Grid.SetColumn(vs.Previews[i].Viewbox, i);
						PerCameraInfo.Children.Add(vs.Previews[i].Viewbox);

						// EFI and Actual FPS
						Grid.SetRow(vs.Previews[i].TextBlock, 1);
						Grid.SetColumn(vs.Previews[i].TextBlock, i);
						PerCameraInfo.Children.Add(vs.Previews[i].TextBlock);
					}
				}
				else
				{
					// With no cameras the grid columns are dropped and a message replaces the main
					// image.
					PerCameraInfo.ColumnDefinitions.Clear();
					TextBlock noCamera = new TextBlock();
					noCamera.Text = "No cameras detected. Please connect camera(s) and restart zalleLix Recorder.";
					ImageViewbox.Child = noCamera;
				}
			}
			finally
			{
				// free resources
				if (oldVs != null)
				{
					// Old preview elements are removed from the grid before the old source is
					// disposed.
					foreach (var p in oldVs.Previews)
					{
						PerCameraInfo.Children.Remove(p.Viewbox);
						PerCameraInfo.Children.Remove(p.TextBlock);
					}

					oldVs.Dispose();
				}

				CalibrationModeCheckbox.Visibility = vs != null && vs.SupportsCalibrationMode ? Visibility.Visible : Visibility.Collapsed;

				if (vs != null && vs.Count > 1)
				{
					// Drag-and-drop reordering is offered only with two or more cameras; a drop
					// calls SwapCameras.
					cameraDragDropHelper = new CameraDragDropHelper(vs.Previews, this.SwapCameras);
				}
				DragDropHint.Visibility = vs != null && vs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

				CameraNotConnectedText.Visibility = vs == null || vs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

				this.UpdateLayout();
			}

			// Run is posted at ApplicationIdle, so the source starts only after the layout above
			// has been processed.
			this.Dispatcher.BeginInvoke(new NoArgDelegate(vs.Run), DispatcherPriority.ApplicationIdle);
		}

		private void CompressionQualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The slider value is truncated to an integer and saved on every change.
			int compressionQuality = (int)CompressionQualitySlider.Value;
			Registry.SetValue(settingsKey, compressionQualityValueName, compressionQuality);
		}


		/// <summary>
		/// Swaps the order inside the selector dialog, then rebuilds so the previews and the
		/// recording follow the new order.
		/// </summary>
		void SwapCameras(int fromIndex, int toIndex)
		{
			cameraSelectorDialog.SwapCameras(fromIndex, toIndex);
			this.ResetCameras();
		}
	}
}
