/*
 * Immutable event data that carries the old and new name of a renamed file, both set once in the
 * constructor and read back through getters.
 */
using System;

namespace cymeRo.BusEvents
{
	/// <summary>
	/// Contains data for FileRenamedEvent.
	/// </summary>
	class FileRenamedEventArgs : EventArgs
	{
		private readonly string oldFileName;
		private readonly string newFileName;

		public FileRenamedEventArgs(string oldFileName, string newFileName)
		{
			this.oldFileName = oldFileName;
			this.newFileName = newFileName;
		}

		public string OldFileName { get { return oldFileName; } }
		public string NewFileName { get { return newFileName; } }
	}
}
