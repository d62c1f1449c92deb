using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[DebuggerNonUserCode]
internal sealed class LocalizedStrings
{
	private static ResourceManager _resourceMan;
	private static CultureInfo _resourceCulture;

	internal static ResourceManager GetResourceManager()
	{
		if (_resourceMan == null)
		{
			_resourceMan = new ResourceManager(StringLookup.GetString(-1322490633), typeof(LocalizedStrings).Assembly);
		}
		return _resourceMan;
	}

	internal static CultureInfo GetCulture()
	{
		return _resourceCulture;
	}

	internal static void SetCulture(CultureInfo value)
	{
		_resourceCulture = value;
	}
}
