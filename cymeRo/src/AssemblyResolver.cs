using System;
using System.Collections.Concurrent;
using System.IO;

/// <summary>
/// Loads native helper assemblies from a folder chosen by process bitness; disposing unhooks the
/// resolve handler.
/// </summary>
internal sealed class AssemblyResolver : IDisposable
{
	private readonly AppDomain appDomain;

	private readonly ConcurrentDictionary<string, string> assemblyFolders = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

	public AssemblyResolver(AppDomain a)
	{
		appDomain = a;
		a.AssemblyResolve += new System.ResolveEventHandler(ResolveAssembly);
	}

	public void RegisterAssembly(string a, string c, string d, string e)
	{
		// The folder is under the application base: the fourth argument for 64-bit processes, the
		// third for 32-bit.
		string text = System.IO.Path.Combine(appDomain.BaseDirectory, c, System.Environment.Is64BitProcess ? e : d);
		// Registering the same name twice is allowed only when the folder matches, ignoring case;
		// a different folder throws.
		if (!assemblyFolders.TryAdd(a, text) && (!assemblyFolders.TryGetValue(a, out var value) || !text.Equals(value, System.StringComparison.InvariantCultureIgnoreCase)))
		{
			throw new System.ArgumentException(EncryptedResourceLoader.GetString(382298680) + a + EncryptedResourceLoader.GetString(382298689), EncryptedResourceLoader.GetString(382301571));
		}
	}

	public void Dispose()
	{
		appDomain.AssemblyResolve -= new System.ResolveEventHandler(ResolveAssembly);
	}

	private System.Reflection.Assembly ResolveAssembly(object a, ResolveEventArgs c)
	{
		// Empty names and names containing the given text after the first character are left to
		// other resolvers.
		if (string.IsNullOrEmpty(c.Name) || c.Name.IndexOf(EncryptedResourceLoader.GetString(382301592), System.StringComparison.InvariantCultureIgnoreCase) > 0)
		{
			return null;
		}
		foreach (System.Collections.Generic.KeyValuePair<string, string> item in assemblyFolders)
		{
			// Names are matched by prefix, so a full assembly name with version details still
			// matches its key.
			if (!c.Name.StartsWith(item.Key, System.StringComparison.InvariantCultureIgnoreCase))
			{
				continue;
			}
			string text = System.IO.Path.Combine(item.Value, item.Key + EncryptedResourceLoader.GetString(382301606));
			if (System.IO.File.Exists(text))
			{
				// Iteration order over the dictionary is not fixed, so overlapping prefixes may
				// resolve to either folder.
				return System.Reflection.Assembly.LoadFrom(text);
			}
		}
		return null;
	}
}
