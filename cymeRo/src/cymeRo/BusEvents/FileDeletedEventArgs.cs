using System;

namespace cymeRo.BusEvents
{
	/// <summary>
	/// Contains data for FileDeletedEvent.
	/// </summary>
	class FileDeletedEventArgs : EventArgs
	{
		/// <summary>
		/// File name is stored as given; it is not checked for null or empty.
		/// </summary>
		private readonly string fileName;

		public FileDeletedEventArgs(string fileName) { this.fileName = fileName; }

		public string FileName { get { return fileName; } }
	}
}
