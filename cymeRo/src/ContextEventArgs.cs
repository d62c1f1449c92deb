/*
 * Event arguments holding one EventMessage, set at construction and returned unchanged.
 */
using System;

internal sealed class ContextEventArgs : EventArgs
{
	private readonly EventMessage context;

	public ContextEventArgs(EventMessage a)
	{
		context = a;
	}

	public EventMessage GetContext()
	{
		return context;
	}
}
