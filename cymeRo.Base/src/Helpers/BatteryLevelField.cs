using System;
using cytaRia;
using cymeRo.Base.VideoSource;

namespace cymeRo.Base.Helpers
{
	/// <summary>
	/// Holds battery level data in thread-safe manner and raises <see cref="ValueChanged"/> when the value is modified.
	/// </summary>
	public sealed class BatteryLevelField
	{
		private readonly ISourceBase source;
		private readonly object syncRoot = new object();

		private BatteryLevel level = BatteryLevel.Unknown;

		public BatteryLevelField(ISourceBase source)
		{
			this.source = source;
		}

		public BatteryLevel Value
		{
			get { lock(syncRoot) return level; }
			// Assigning an equal value raises nothing. On a change, the event is raised through
			// RaiseEventAsync with the source as sender.
			set { lock (syncRoot) { if (value != level) { level = value; RaiseValueChanged(); } } }
		}

		public event EventHandler ValueChanged;

		private void RaiseValueChanged()
		{
			DelegateHelper.RaiseEventAsync(source, ValueChanged);
		}
	}
}
