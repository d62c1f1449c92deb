/*
 * Carries one decoded standard report plus a private copy of the raw bytes it came from.
 */
using System;

namespace cymeRo.JoyCon.Internals
{
    internal class ReportEventArgs: EventArgs
    {
        public ReportEventArgs(StandardReport report, byte[] data)
        {
            Report = report;
            RawData = data;
        }

        public StandardReport Report { get; }

        public byte[] RawData { get; }
    }
}
