/*
 * Supplies a shared codec cache, created once under the method's lock, and a lazily opened
 * embedded resource stream kept per thread.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

internal static class ResourceProvider
{
	private static CodecCache cache;

	[ThreadStatic]
	private static Stream resourceStream;

	[MethodImpl(MethodImplOptions.Synchronized)]
	public static CacheHandle GetStore()
	{
		if (cache == null)
		{
			cache = new CodecCache();
		}
		return new CacheHandle(cache);
	}

	public static Stream GetResourceStream()
	{
		if (resourceStream == null)
		{
			// A null result, returned when the resource is absent, leaves the field null, so the
			// next call tries again.
			resourceStream = typeof(ResourceProvider).Assembly.GetManifestResourceStream("60b5c06299a54af4a854b8d63aace9e4");
		}
		return resourceStream;
	}
}
