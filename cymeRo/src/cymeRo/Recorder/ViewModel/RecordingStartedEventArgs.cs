/*
 * Carries a started recording's file name and start moment, both fixed at construction and
 * read-only afterwards.
 */
using System;

namespace cymeRo.Recorder.ViewModel
{
	internal class RecordingStartedEventArgs : EventArgs
	{
		private readonly string fileName;

		private readonly DateTime startMoment;

		public string FileName => fileName;

		public DateTime StartMoment => startMoment;

		public RecordingStartedEventArgs(string fileName, DateTime startMoment)
		{
			this.fileName = fileName;
			this.startMoment = startMoment;
		}
	}
}
