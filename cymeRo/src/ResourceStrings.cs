/*
 * Holds a lazily built ResourceManager and a settable culture, and offers five static getters that
 * each return a string for a fixed key.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;

[DebuggerNonUserCode, GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
// The messages live in no resource file here (their text stays hidden), so each one is its hidden key as text, as
// EncryptedResourceLoader gives it.
internal sealed class ResourceStrings
{
	private static global::System.Resources.ResourceManager resourceMan;

	private static global::System.Globalization.CultureInfo resourceCulture;

	internal static global::System.Resources.ResourceManager ResourceManager()
	{
		global::System.Resources.ResourceManager result;
		// Creates the manager on the first call and caches it in the static field. Its base name
		// comes from EncryptedResourceLoader, and lookups use this class's assembly.
		if (object.ReferenceEquals(ResourceStrings.resourceMan, null))
		{
			global::System.Resources.ResourceManager resourceManager = new global::System.Resources.ResourceManager(EncryptedResourceLoader.GetString(382324704), (global::System.Reflection.Assembly)typeof(ResourceStrings).Assembly);
			result = (ResourceStrings.resourceMan = resourceManager);
		}
		else
		{
			result = ResourceStrings.resourceMan;
		}
		return result;
	}

	internal static global::System.Globalization.CultureInfo ResourceCulture()
	{
		// Null until SetResourceCulture is called.
		return ResourceStrings.resourceCulture;
	}

	internal static void SetResourceCulture(global::System.Globalization.CultureInfo value)
	{
		ResourceStrings.resourceCulture = value;
	}

	internal static string GetLocalizedString1()
	{
		// Each getter returns its key's text straight from EncryptedResourceLoader, without using
		// ResourceManager or resourceCulture.
		return EncryptedResourceLoader.GetString(382324725);
	}

	internal static string GetLocalizedString2()
	{
		return EncryptedResourceLoader.GetString(382324506);
	}

	internal static string GetLocalizedString3()
	{
		return EncryptedResourceLoader.GetString(382324512);
	}

	internal static string GetLocalizedString4()
	{
		return EncryptedResourceLoader.GetString(382324556);
	}

	internal static string GetLocalizedString5()
	{
		return EncryptedResourceLoader.GetString(382324580);
	}
}
