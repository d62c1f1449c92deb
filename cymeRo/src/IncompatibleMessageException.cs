using System;

/// <summary>
/// Thrown when a received message does not have the layout this version expects.
/// </summary>
internal sealed class IncompatibleMessageException : Exception
{
}
