/*
 * Starts the app by calling cymeRo.App.Main on an STA main thread.
 */
using System;

static class StartupLauncher
{
	[STAThread]
	static void Main()
	{
		cymeRo.App.Main();
	}
}
