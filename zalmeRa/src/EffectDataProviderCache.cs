using System.Collections.Concurrent;

using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
	/// <summary>
	/// Caching <see cref="IEffectDataProvider"/>, that caches all effect data read from real data provider.
	/// 
	/// <para />
	/// This class is thread-safe assuming <see cref="EffectDataProviderCache.impl"/> is thread-safe
	/// </summary>
	public class EffectDataProviderCache : EffectDataProviderBase
	{
		private readonly IEffectDataProvider impl;
		private readonly ConcurrentDictionary<string, EffectData> cache = new ConcurrentDictionary<string, EffectData>();

		/// <summary>
		/// Constructs instance.
		/// 
		/// <para/>
		/// This class is thread-safe assuming <paramref name="impl" /> is thread-safe
		/// </summary>
		/// <param name="impl">
		/// Actual effect data provider implementation.
		/// </param>
		public EffectDataProviderCache(IEffectDataProvider impl)
		{
			this.impl = impl;
		}

		/// <inheritdoc />
		protected override EffectData TryGetEffectData(string effectName)
		{
			// like cache.GetOrAdd, but allows to cache null references
			// (it is safe because I assume that Effect data is not modified after acquired; or at least not very often)
			EffectData cached;
			// Fast path for cached names, including cached misses stored as null, which GetOrAdd
			// could not tell from absence.
			if (!cache.TryGetValue(effectName, out cached))
			{
				// Under a race the loader may run twice; the value already stored is kept.
				cached = cache.AddOrUpdate(
					effectName,
					TryGetEffectDataFromImpl,
					(_, value) => value);
			}
			return cached;
		}

		private EffectData TryGetEffectDataFromImpl(string effectName)
		{
			EffectData tmp;
			// A miss is cached as null, so a file added later is not picked up for this name.
			if (!impl.TryGetEffectData(effectName, out tmp))
				return null;
			return tmp;
		}
	}
}
