/*
 * Shows live figures for a recording in progress: duration, file size, write-buffer occupancy,
 * write rate and free disk space. The constructor subscribes to a session's started, progress,
 * stopped and failed events. Started and progress share a handler that refreshes every value;
 * stopped and failed share one that clears them. Both handlers defer their work to the main
 * thread, so the fields change only there. Duration and FileSize come from a scratch record view
 * model that is created on the first update and dropped at the end, so both read null between
 * recordings.
 */
using System;
using cytaRia;
using cymeRo.Recorder.Managers;
using cymeRo.Records.ViewModel;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
	internal class RecordingStatisticsViewModel : ViewModelBase
	{
		private readonly RecordingSession3 recorderManager;

		/// <summary>
		/// Null while no recording is running, which makes Duration and FileSize return null.
		/// </summary>
		private RecordViewModel record;

		private double writeBufferOccupancy;

		private string writingByteRate;

		private string availableDiskSpace;

		public string Duration
		{
			get
			{
				RecordViewModel recordViewModel = record;
				if (recordViewModel == null)
				{
					return null;
				}
				return recordViewModel.DurationString;
			}
		}

		public string FileSize
		{
			get
			{
				RecordViewModel recordViewModel = record;
				if (recordViewModel == null)
				{
					return null;
				}
				return recordViewModel.FileSizeString;
			}
		}

		public double WriteBufferOccupancy
		{
			get
			{
				return writeBufferOccupancy;
			}
			private set
			{
				SetPropertyValue(value, ref writeBufferOccupancy, "WriteBufferOccupancy");
			}
		}

		public string WritingByteRate
		{
			get
			{
				return writingByteRate;
			}
			private set
			{
				SetPropertyValue(value, ref writingByteRate, "WritingByteRate");
			}
		}

		public string AvailableDiskSpace
		{
			get
			{
				return availableDiskSpace;
			}
			private set
			{
				SetPropertyValue(value, ref availableDiskSpace, "AvailableDiskSpace");
			}
		}

		public RecordingStatisticsViewModel(RecordingSession3 recorderManager)
		{
			this.recorderManager = recorderManager;
			recorderManager.AddRecordingStarted(recorderManager_ProgressRecording);
			recorderManager.AddRecordingProgress(recorderManager_ProgressRecording);
			recorderManager.AddRecordingStopped(recorderManager_EndRecording);
			recorderManager.AddRecordingFailed(recorderManager_EndRecording);
		}

		/// <summary>
		/// Started events also come here, so figures appear as soon as recording begins rather than
		/// at the first progress event.
		/// </summary>
		private void recorderManager_ProgressRecording(object sender, RecordingEventArgs e)
		{
			ViewModelHelper.BeginInvokeOnMainThread(delegate
			{
				Update(e);
			});
		}

		private void recorderManager_EndRecording(object sender, RecordingEventArgs e)
		{
			ViewModelHelper.BeginInvokeOnMainThread(delegate
			{
				record = null;
				// Duration and FileSize have no setters, so their change notification must be
				// raised explicitly after record changes.
				OnPropertiesChanged("Duration", "FileSize");
				WriteBufferOccupancy = 0.0;
				WritingByteRate = null;
				AvailableDiskSpace = null;
			});
		}

		private void Update(RecordingEventArgs e)
		{
			if (record == null)
			{
				record = new RecordViewModel(null, false);
			}
			// Writing into the existing scratch record keeps one instance for the whole recording.
			record.Duration = e.Duration;
			record.FileSize = e.FileSize;
			OnPropertiesChanged("Duration", "FileSize");
			WriteBufferOccupancy = e.WriteBufferOccupancy;
			UpdateWritingByteRate(e.WritingByteRate);
			UpdateAvailableDiskSpace(e.GetBytesWritten(), e.GetBytesQueued());
		}

		/// <summary>
		/// A negative rate shows localized text. Any other rate is rounded by Formatter and
		/// suffixed with "/s".
		/// </summary>
		private void UpdateWritingByteRate(long writingByteRate)
		{
			WritingByteRate = ((writingByteRate < 0) ? LocalizedStrings3.LocalizedText035() : (Formatter.RoundByteLength(writingByteRate, true) + "/s"));
		}

		/// <summary>
		/// Three cases. A negative byte count shows the undefined mark. A negative seconds value
		/// shows only the rounded bytes plus " free". Otherwise the seconds are appended in
		/// parentheses as a rounded TimeSpan; for example, 90 seconds becomes
		/// TimeSpan.FromSeconds(90) before rounding.
		/// </summary>
		private void UpdateAvailableDiskSpace(long spaceInBytes, long spaceInSeconds)
		{
			if (spaceInBytes < 0)
			{
				AvailableDiskSpace = Resources.UndefinedMark;
			}
			else if (spaceInSeconds < 0)
			{
				AvailableDiskSpace = $"{Formatter.RoundByteLength(spaceInBytes, true)} free";
			}
			else
			{
				AvailableDiskSpace = $"{Formatter.RoundByteLength(spaceInBytes, true)} free ({Formatter.RoundTimeSpan(TimeSpan.FromSeconds(spaceInSeconds))})";
			}
		}
	}
}
