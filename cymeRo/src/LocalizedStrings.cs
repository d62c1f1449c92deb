using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[DebuggerNonUserCode]
// The messages live in no resource file here (their text stays hidden), so each one is its hidden key as text, as
// EncryptedResourceLoader gives it.
internal sealed class LocalizedStrings
{
    private static ResourceManager resourceManager;
    private static CultureInfo resourceCulture;

    internal static ResourceManager GetResourceManager()
    {
        if (resourceManager == null)
            resourceManager = new ResourceManager(EncryptedResourceLoader.GetString(382317300), typeof(LocalizedStrings).Assembly);
        return resourceManager;
    }

    internal static CultureInfo GetResourceCulture()
    {
        return resourceCulture;
    }

    internal static void SetResourceCulture(CultureInfo culture)
    {
        resourceCulture = culture;
    }

    internal static string GetResourceText1()
    {
        return EncryptedResourceLoader.GetString(382317065);
    }

    internal static string GetResourceText2()
    {
        return EncryptedResourceLoader.GetString(382317095);
    }

    internal static string GetResourceText3()
    {
        return EncryptedResourceLoader.GetString(382317125);
    }

    internal static string GetResourceText4()
    {
        return EncryptedResourceLoader.GetString(382317183);
    }
}
