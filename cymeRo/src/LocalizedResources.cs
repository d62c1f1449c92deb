using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
// The message lives in no resource file here (its text stays hidden), so it is its hidden key as text, as
// EncryptedResourceLoader gives it.
internal sealed class LocalizedResources
{
    private static System.Resources.ResourceManager resourceManager;
    private static CultureInfo culture;

    internal static System.Resources.ResourceManager ResourceManager()
    {
        if (resourceManager == null)
        {
            resourceManager = new System.Resources.ResourceManager(EncryptedResourceLoader.GetString(382336608), typeof(LocalizedResources).Assembly);
        }
        return resourceManager;
    }

    internal static CultureInfo Culture()
    {
        return culture;
    }

    internal static void SetCulture(CultureInfo value)
    {
        culture = value;
    }

    internal static string GetText()
    {
        return EncryptedResourceLoader.GetString(382336629);
    }
}
