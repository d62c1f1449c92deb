/*
 * Builds a fixed snapshot of a finished recording from a session's last recording arguments. The
 * snapshot holds a record view model (file name, start, duration, size), per-source statistics for
 * the session's video mode, and an error message. The error flag is true only when a message was
 * produced. Init publishes the record on the event bus only for results without an error. Dispose
 * only raises IsDisposed, so holders such as RecordingResultsOwner can tell the results are gone.
 */
using System;
using System.Linq;
using cytaRia;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.Managers;
using cymeRo.Records.ViewModel;
using zensaNix;
using Environment = System.Environment;

namespace cymeRo.Recorder.ViewModel
{
	internal class RecordingResultsViewModel : ViewModelBase, IRecordingResults, IDisposable
	{
		private bool isDisposed;

		private readonly RecordViewModel record;

		private readonly VideoRecordStatisticsViewModel statistics;

		private readonly bool isError;

		private readonly string errorMessage;

		public bool IsDisposed
		{
			get
			{
				return isDisposed;
			}
			private set
			{
				SetPropertyValue(value, ref isDisposed, "IsDisposed");
			}
		}

		public RecordViewModel Record => record;

		public VideoRecordStatisticsViewModel Statistics => statistics;

		public bool IsError => isError;

		public string ErrorMessage => errorMessage;

		public RecordingResultsViewModel(RecordingSession session, string errorMessage = null, bool suppressPlay = false)
		{
			record = CreateRecord(session.GetLastRecordingArgs(), suppressPlay);
			statistics = CreateStatistics(session);
			this.errorMessage = GetErrorMessage(session.GetLastRecordingArgs(), errorMessage);
			isError = !string.IsNullOrEmpty(this.errorMessage);
		}

		private static RecordViewModel CreateRecord(RecordingEventArgs localResult, bool suppressPlay)
		{
			return new RecordViewModel(null, suppressPlay)
			{
				FileName = localResult.FileName,
				StartMoment = localResult.GetTimestamp(),
				Duration = localResult.Duration,
				FileSize = localResult.FileSize
			};
		}

		private static VideoRecordStatisticsViewModel CreateStatistics(RecordingSession session)
		{
			// Each model name is formatted together with its position index. The array stays null
			// when the last recording has no statistics.
			string[] sourceNames = ((session.GetLastRecordingArgs().Statistics == null) ? null : session.GetLastRecordingArgs().Statistics.ModelNames.Select((string mn, int i) => VideoSourceBundle.FormatScreenName(mn, i)).ToArray());
			// Without statistics, an empty statistics object for the session's video mode is
			// returned instead.
			if (session.GetLastRecordingArgs().Statistics == null)
			{
				return VideoRecordStatisticsViewModel.CreateEmpty(session.VideoMode);
			}
			return VideoRecordStatisticsViewModel.FromStatistics(session.GetLastRecordingArgs().Statistics, sourceNames, session.VideoMode);
		}

		/// <summary>
		/// Priority is: a non-empty caller message, then an ApplicationException's own message,
		/// then generic text for any other exception. An incomplete recording appends the localized
		/// text on a new line, so a caller message "Disk full" on an unfinished run gives "Disk
		/// full", a newline, then that text. A completed run with no exception and no message
		/// yields null.
		/// </summary>
		private static string GetErrorMessage(RecordingEventArgs result, string errorMessage)
		{
			string localErrorMessage = null;
			if (!string.IsNullOrEmpty(errorMessage))
			{
				localErrorMessage = errorMessage;
			}
			else if (result.GetException() is ApplicationException captured)
			{
				localErrorMessage = captured.Message;
			}
			else if (result.GetException() != null)
			{
				localErrorMessage = "An error occurred while starting recording: see details below.";
			}
			if (!result.GetCompleted())
			{
				if (string.IsNullOrEmpty(localErrorMessage))
				{
					localErrorMessage = LocalizedStrings3.LocalizedText092();
				}
				else
				{
					localErrorMessage = localErrorMessage + Environment.NewLine + LocalizedStrings3.LocalizedText092();
				}
			}
			return localErrorMessage;
		}

		public void Init()
		{
			if (!IsError)
			{
				EventBus service = ServiceLocator.GetService<EventBus>();
				// Publishing is skipped when no EventBus is registered.
				service?.Publish(new RecordEventArgs(Record));
			}
		}

		/// <summary>
		/// Releases nothing; it only sets the flag and raises change notification.
		/// </summary>
		public void Dispose()
		{
			IsDisposed = true;
		}
	}
}
