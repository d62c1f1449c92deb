/*
 * Ties a recording-results object to its record's file on disk and to its navigation entry. If the
 * results already have a record, the file is watched at once; otherwise the owner waits for a
 * "Record" property change, detaches, and then starts watching. Deleting the watched file disposes
 * the owner, which collapses the navigation entry and disposes the results. Renaming copies the
 * new file name back into the record.
 */
using System;
using System.ComponentModel;
using cytaRia;
using cymeRo.Records.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
	internal class RecordingResultsOwner : IDisposable
	{
		private readonly IRecordingResults recordingResults;

		private readonly IToggleHandler navigationService;

		/// <summary>
		/// Stays null until a record is available, so Dispose may run with no watcher.
		/// </summary>
		private RecordEventsListener recordWatcher;

		public RecordingResultsOwner(IRecordingResults recordingResults, IToggleHandler navigationService)
		{
			this.recordingResults = recordingResults;
			this.navigationService = navigationService;
			if (recordingResults.Record != null)
			{
				WatchRecord();
			}
			else
			{
				recordingResults.PropertyChanged += recordingResults_PropertyChanged;
			}
		}

		public void Dispose()
		{
			// Needed when the record never arrived and the handler is still attached.
			recordingResults.PropertyChanged -= recordingResults_PropertyChanged;
			DisposableHelper.SafeDispose(recordWatcher);
			if (navigationService != null)
			{
				navigationService.SetExpanded(recordingResults, false);
			}
			DisposableHelper.SafeDispose(recordingResults);
		}

		/// <summary>
		/// Skips selection once the results were disposed, for example after the record file was
		/// deleted. A null navigationService makes every view call a no-op.
		/// </summary>
		public void OpenViewIfNotDisposed()
		{
			if (!recordingResults.IsDisposed && navigationService != null)
			{
				navigationService.SetSelected(recordingResults, true);
			}
		}

		public void HideView()
		{
			if (navigationService != null)
			{
				navigationService.SetExpanded(recordingResults, false);
			}
		}

		private void recordingResults_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Record" && recordingResults.Record != null)
			{
				// Detaching before watching keeps a later "Record" change from creating a second
				// listener.
				recordingResults.PropertyChanged -= recordingResults_PropertyChanged;
				WatchRecord();
			}
		}

		private void WatchRecord()
		{
			recordWatcher = new RecordEventsListener(recordingResults.Record.FileName);
			recordWatcher.Deleted += recordWatcher_Deleted;
			recordWatcher.Renamed += recordWatcher_Renamed;
		}

		private void recordWatcher_Deleted(object sender, EventArgs e)
		{
			Dispose();
		}

		private void recordWatcher_Renamed(object sender, EventArgs e)
		{
			recordingResults.Record.FileName = recordWatcher.RecordFileName;
		}
	}
}
