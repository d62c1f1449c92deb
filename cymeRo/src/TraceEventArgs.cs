/*
 * Event arguments carrying a trace level and a message, both fixed at construction and returned
 * unchanged.
 */
using System;
using System.Diagnostics;

internal sealed class TraceEventArgs : EventArgs
{
	private readonly TraceLevel traceLevel;

	private readonly string message;

	public TraceEventArgs(TraceLevel a, string c)
	{
		traceLevel = a;
		message = c;
	}

	public TraceLevel GetTraceLevel()
	{
		return traceLevel;
	}

	public string GetMessage()
	{
		return message;
	}
}
