/*
 * Classifies a capture failure: a cancellation sets only IsCanceled, and any other non-null
 * exception sets HasError and is kept.
 */
using System;

sealed class CaptureErrorEventArgs : EventArgs
{
	public readonly bool IsCanceled;
	public readonly bool HasError;
	public readonly Exception Exception;

	internal CaptureErrorEventArgs(Exception error)
	{
		IsCanceled = error is OperationCanceledException;
		HasError = error != null && !IsCanceled;
		Exception = HasError ? error : null;
	}
}
