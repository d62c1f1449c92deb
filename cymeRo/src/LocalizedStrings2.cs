using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[DebuggerNonUserCode]
internal sealed class LocalizedStrings2
{
   private static System.Resources.ResourceManager s_ResourceManager;
   private static CultureInfo s_Culture;

   internal static System.Resources.ResourceManager ResourceManager()
   {
      if (s_ResourceManager == null)
         s_ResourceManager = new System.Resources.ResourceManager(EncryptedResourceLoader.GetString(382292223), typeof(LocalizedStrings2).Assembly);
      return s_ResourceManager;
   }

   internal static CultureInfo GetCulture()
   {
      return s_Culture;
   }

   internal static void SetCulture(CultureInfo culture)
   {
      s_Culture = culture;
   }
}
