/*
 * Resolves assemblies the runtime fails to find by looking in folders registered per assembly name
 * under the AppDomain's base directory. The folder used is the 64-bit or the 32-bit subfolder,
 * chosen by the current process. The constructor hooks the domain's AssemblyResolve event and
 * Dispose unhooks it, so registrations only take effect between those two calls. RegisterAssembly
 * fills a concurrent name-to-folder map, and ResolveAssembly scans that map on each failed load.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

internal sealed class AssemblyResolver : IDisposable
{
	private readonly AppDomain appDomain;

	private readonly ConcurrentDictionary<string, string> assemblyFolders = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

	public AssemblyResolver(AppDomain domain)
	{
		appDomain = domain;
		domain.AssemblyResolve += new System.ResolveEventHandler(ResolveAssembly);
	}

	public void RegisterAssembly(string assemblyName, string folder, string folder32, string folder64)
	{
		string assemblyFolder = System.IO.Path.Combine(appDomain.BaseDirectory, folder, System.Environment.Is64BitProcess ? folder64 : folder32);
		// Registering a name again is allowed only with the same folder, ignoring case; a
		// different folder for an existing name throws ArgumentException.
		if (!assemblyFolders.TryAdd(assemblyName, assemblyFolder) && (!assemblyFolders.TryGetValue(assemblyName, out var value) || !assemblyFolder.Equals(value, System.StringComparison.InvariantCultureIgnoreCase)))
		{
			throw new System.ArgumentException(EncryptedResourceLoader.GetString(382298680) + assemblyName + EncryptedResourceLoader.GetString(382298689), EncryptedResourceLoader.GetString(382301571));
		}
	}

	public void Dispose()
	{
		// A new delegate for the same method and instance equals the one added in the constructor,
		// so this detaches it.
		appDomain.AssemblyResolve -= new System.ResolveEventHandler(ResolveAssembly);
	}

	private System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs args)
	{
		// Empty names, and names containing a fixed substring after their first character, are
		// declined with null.
		if (string.IsNullOrEmpty(args.Name) || args.Name.IndexOf(EncryptedResourceLoader.GetString(382301592), System.StringComparison.InvariantCultureIgnoreCase) > 0)
		{
			return null;
		}
		foreach (System.Collections.Generic.KeyValuePair<string, string> registration in assemblyFolders)
		{
			// Matching is by prefix of the requested full name, and the first registration whose
			// file exists wins, in dictionary enumeration order.
			if (!args.Name.StartsWith(registration.Key, System.StringComparison.InvariantCultureIgnoreCase))
			{
				continue;
			}
			// The file name comes from the registered key plus a fixed suffix, not from the
			// requested name.
			string assemblyPath = System.IO.Path.Combine(registration.Value, registration.Key + EncryptedResourceLoader.GetString(382301606));
			if (System.IO.File.Exists(assemblyPath))
			{
				return System.Reflection.Assembly.LoadFrom(assemblyPath);
			}
		}
		return null;
	}
}
