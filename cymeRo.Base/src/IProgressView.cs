using System;

namespace cymeRo.Base
{
	/// <summary>
	/// Progress display for long device operations. Cancel is raised when the user asks to stop.
	/// </summary>
	public interface IProgressView
	{
		string Stage { get; set; }
		string Prompt { get; set; }
		event EventHandler<EventArgs> Cancel;

		/// <summary>Shows a warning.</summary>
		/// <param name="message">Warning message to show.</param>
		/// <param name="link">Link relevant to the message.</param>
		/// <returns><c>true</c> if user agreed to continue despite the warning.</returns>
		bool Warn(string message, Uri link);
	}
}
