using System;

namespace cymeRo.BusEvents
{
	/// <summary>
	/// Contains data for AppStartedEvent.
	/// </summary>
	class AppStartedEvent : EventArgs
	{
	}
}
