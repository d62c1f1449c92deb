/*
 * Exposes a nullable progress value together with a ProgressChanged event.
 */
using System;

internal interface IProgressReporter
{
    double? Progress { get; }
    event EventHandler ProgressChanged;
}
