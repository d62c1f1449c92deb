/*
 * Immutable event data that carries one file name, set once in the constructor and read back
 * through the FileName property.
 */
using System;

namespace cymeRo.BusEvents
{
	/// <summary>
	/// Contains data for FileReleaseRequestedEvent.
	/// </summary>
	class RequestUnlockFileEventArgs : EventArgs
	{
		private readonly string fileName;

		public RequestUnlockFileEventArgs(string fileName) { this.fileName = fileName; }

		public string FileName { get { return fileName; } }
	}
}
