using System;
using cymeRo.Records.ViewModel;

internal sealed class RecordEventArgs : EventArgs
{
	public RecordViewModel Record
	{
		get
		{
			return record;
		}
		private set
		{
			record = value;
		}
	}

	private RecordViewModel record;

	public RecordEventArgs(RecordViewModel record)
	{
		Record = record;
	}
}
