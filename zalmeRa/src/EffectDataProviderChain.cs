using System;

using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
	/// <summary>
	/// Double staged <see cref="IEffectDataProvider"/>.
	/// Provides effect data from primary provider (if possible), otherwise - from secondary.
	/// </summary>
	public class EffectDataProviderChain : EffectDataProviderBase
	{
		private readonly IEffectDataProvider primaryProvider;
		private readonly IEffectDataProvider secondaryProvider;


		/// <summary>
		/// Constructs chained data provider.
		/// </summary>
		/// <param name="primaryProvider">
		/// Primary data provider.
		/// </param>
		/// <param name="secondaryProvider">
		/// Secondary effect data provider.
		/// </param>
		public EffectDataProviderChain(IEffectDataProvider primaryProvider, IEffectDataProvider secondaryProvider)
		{
			this.primaryProvider = primaryProvider;
			this.secondaryProvider = secondaryProvider;
		}

		/// <inheritdoc />
		protected override EffectData TryGetEffectData(string effectName)
		{
			EffectData effect;
			// The secondary is consulted only on a miss in the primary.
			if (!primaryProvider.TryGetEffectData(effectName, out effect))
				if (!secondaryProvider.TryGetEffectData(effectName, out effect))
					return null;
			return effect;
		}
	}
}
