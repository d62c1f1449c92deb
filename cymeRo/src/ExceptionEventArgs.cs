using System;

internal sealed class ExceptionEventArgs : System.EventArgs
{
	private readonly Exception exception;

	public ExceptionEventArgs(Exception exception)
	{
		this.exception = exception;
	}

	public Exception GetException()
	{
		return exception;
	}
}
