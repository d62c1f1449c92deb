using System;

namespace cymeRo
{
	/// <summary>
	/// Published on the event bus when the devices have to be enumerated again (a camera type was
	/// switched on or off, a device was added).
	/// </summary>
	class DeviceListRefreshIsNeededEventArgs : EventArgs
	{
	}
}
