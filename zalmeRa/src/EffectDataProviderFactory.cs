using System.IO;
using System.Reflection;

namespace zalmeRa
{
	/// <summary>
	/// Provides factory methods for default effect data provider implementations.
	/// </summary>
	public static class EffectDataProviderFactory
	{
		/// <summary>
		/// Provides default effect data provider for specified assembly.
		/// </summary>
		/// <param name="asm">
		/// Assembly for which to provide effect data provider.
		/// </param>
		/// <param name="withCache">
		/// Determines whether returned implementation should cache the result
		/// (<paramref name="withCache" /> set to <c>true</c> assumes the whole <paramref name="asm" /> (and subsequently - all built effects) is immutable, which is enough general case)
		/// </param>
		/// <param name="baseFolder">
		/// Base shaders folder.
		/// <para />
		/// Shaders are searched relative to it:
		/// <list type="bullet">
		/// <item><description> effect data (.tkb files) inside containing dir will be searched inside "baseDir" first</description></item>
		/// <item><description> then inside the .dat file next to the assembly (with filename from "asm" and ".dat" ext)</description></item>
		/// </list>
		/// </param>
		/// <returns>
		/// Default effect data provider implementation.
		/// </returns>
		public static IEffectDataProvider DefaultForAssembly(Assembly asm, bool withCache = true, string baseFolder = "Shaders")
		{
			// shader files next to the assembly (this alone could be used to easily override shaders when needed)
			IEffectDataProvider impl = FileRelativeToAssembly(asm, baseFolder)
									// or in the same directory next to asm: name of asm.dat
									.ChainedWith(ZipRelativeToAssembly(asm, asm.GetName().Name + ".dat", baseFolder));

			// with cache on top (so that it does not make another attempt when effect is not found)
			if (withCache)
			{
				// The cache caches misses too, so a name that is not found is not searched for
				// again in the file system or the archive.
				impl = impl.WithCache();
			}
			return impl;
		}

		/// <summary>
		/// Provides default file shader provider for specified assembly.
		/// </summary>
		/// <param name="asm">
		/// Assembly for which to provide file shader provider.
		/// </param>
		/// <param name="relativeDir">
		/// Directory to load shaders from,
		/// relative to <paramref name="asm" /> containing directory.
		/// </param>
		/// <returns>
		/// Default file shader provider implementation.
		/// </returns>
		public static FileEffectDataProvider FileRelativeToAssembly(Assembly asm, string relativeDir = null)
		{
			// A null folder means the assembly's own directory.
			return new FileEffectDataProvider(Path.Combine(GetDirectoryContainingAssembly(asm), relativeDir ?? string.Empty));
		}

		/// <summary>
		/// Provides default zip file shader provider for specified assembly.
		/// </summary>
		/// <param name="asm">
		/// Assembly for which to provide zip file shader provider.
		/// </param>
		/// <param name="relativeZipFilePath">
		/// Path to zip file containing shaders,
		/// relative to <paramref name="asm" /> containing directory.
		/// </param>
		/// <param name="baseZipFolder">
		/// Folder within zip file (relative to zip file root) to start search from,
		/// <para />
		/// default - null, meaning start at zip file root.
		/// </param>
		/// <returns>
		/// Default zip file shader provider implementation.
		/// </returns>
		public static ZipEffectDataProvider ZipRelativeToAssembly(Assembly asm, string relativeZipFilePath, string baseZipFolder = null)
		{
			// The archive path is relative to the assembly directory, and baseZipFolder to the
			// archive root.
			return new ZipEffectDataProvider(Path.Combine(GetDirectoryContainingAssembly(asm), relativeZipFilePath),
											baseZipFolder);
		}

		/// <summary>
		/// Provides default embedded shader provider for specified assembly.
		/// </summary>
		/// <param name="asm">
		/// Assembly for which to provide embedded shader provider.
		/// </param>
		/// <param name="resourceFolder">
		/// Optional sub folder in resources relative to default resource folder (which is namespace+'.') where shaders are stored.
		/// <para />
		/// Default - null, meaning shaders are searched for right inside default resource folder.
		/// </param>
		/// <returns>
		/// Default embedded shader provider implementation.
		/// </returns>
		public static EmbeddedEffectDataProvider EmbeddedFromAssembly(Assembly asm, string resourceFolder = null)
		{
			return new EmbeddedEffectDataProvider(asm, resourceFolder);
		}

		/// <summary>
		/// Wraps provided effect data provider <paramref name="impl"/> into caching version.
		/// </summary>
		/// <param name="impl">
		/// Effect data provider to wrap.
		/// </param>
		/// <returns>
		/// Caching wrapper of specified effect data provider.
		/// </returns>
		public static EffectDataProviderCache WithCache(this IEffectDataProvider impl)
		{
			return new EffectDataProviderCache(impl);
		}

		/// <summary>
		/// Chains primary and secondary effect data provider.
		/// 
		/// <para />
		/// At first <paramref name="primary"/> provider is consulted for effect data,
		/// if it fails, secondary provider (<paramref name="secondary"/>) is consulted.
		/// </summary>
		/// <param name="primary">
		/// Primary effect data provider.
		/// </param>
		/// <param name="secondary">
		/// Secondary effect data provider.
		/// </param>
		/// <returns>
		/// Chained effect data provider.
		/// </returns>
		public static EffectDataProviderChain ChainedWith(this IEffectDataProvider primary, IEffectDataProvider secondary)
		{
			return new EffectDataProviderChain(primary, secondary);
		}

		/// <summary>
		/// Determines and returns directory that contains specified assembly.
		/// </summary>
		/// <param name="asm">
		/// Assembly for which to obtain directory.
		/// </param>
		/// <returns>
		/// Directory that contains specified assembly.
		/// </returns>
		private static string GetDirectoryContainingAssembly(Assembly asm)
		{
			// Uses Location, so assemblies loaded from bytes with an empty location would resolve
			// relative to the working directory.
			return Path.GetDirectoryName(asm.Location);
		}
	}
}
