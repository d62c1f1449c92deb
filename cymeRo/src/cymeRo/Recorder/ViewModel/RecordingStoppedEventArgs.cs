/*
 * Carries the outcome of a stopped recording: the local result, an optional error message and
 * optional remote results. The two optional values default to null, and all three are fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using cymeRo.Recorder.Managers;

namespace cymeRo.Recorder.ViewModel
{
	internal class RecordingStoppedEventArgs : EventArgs
	{
		private readonly RecordingEventArgs localResult;

		/// <summary>
		/// Null unless the caller supplied remote results, so readers must check before
		/// enumerating.
		/// </summary>
		private readonly IReadOnlyCollection<RecordingSession.SlaveRecordingResult2> remoteResults;

		/// <summary>
		/// Null unless the caller passed a message.
		/// </summary>
		private readonly string errorMessage;

		public RecordingEventArgs LocalResult => localResult;

		public IReadOnlyCollection<RecordingSession.SlaveRecordingResult2> RemoteResults => remoteResults;

		public string ErrorMessage => errorMessage;

		public RecordingStoppedEventArgs(RecordingEventArgs localResult, string errorMessage = null, IReadOnlyCollection<RecordingSession.SlaveRecordingResult2> remoteResults = null)
		{
			this.localResult = localResult;
			this.errorMessage = errorMessage;
			this.remoteResults = remoteResults;
		}
	}
}
