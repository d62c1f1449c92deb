using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using RemoteBridge;

internal static class VersionInfo
{
	private static readonly Version assemblyVersion;

	private static readonly object syncRoot;

	private static object state;

	static VersionInfo()
	{
		syncRoot = new object();
		assemblyVersion = typeof(VersionInfo).Assembly.GetName().Version;
	}

	public static bool CallBoolWithOutput(bool flag, int first, int second, out string output)
	{
		object[] array = new object[4]
		{
			(object)flag,
			(object)first,
			(object)second,
			null
		};
		ExportExecutor executor = DynamicInvoker.ffm();
		Stream stream = DynamicInvoker.ffk();
		try
		{
			return (bool)executor.bii(stream, "qM']WK7\\Ze", array);
		}
		finally
		{
			output = (string)array[3];
		}
	}

	private static abo CallBridgeWithOutput(out object output)
	{
		object[] array = new object[1] { null };
		ExportExecutor executor = DynamicInvoker.ffm();
		Stream stream = DynamicInvoker.ffk();
		try
		{
			return (abo)executor.bii(stream, "", array);
		}
		finally
		{
			output = array[0];
		}
	}
}
