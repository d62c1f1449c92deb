using System.ComponentModel;

namespace cymeRo.BusEvents
{
	/// <summary>
	/// Contains data for AppExitingEvent.
	/// </summary>
	class ExitingEventArgs : CancelEventArgs
	{
	}
}
