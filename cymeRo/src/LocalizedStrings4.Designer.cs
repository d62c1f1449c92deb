/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class LocalizedStrings4 {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (object.ReferenceEquals(resourceMan, null)) {
            resourceMan = new global::System.Resources.ResourceManager("cymeRo.Properties.Resources", typeof(LocalizedStrings4).Assembly);
        }
        return resourceMan;
    }
    internal static global::System.Globalization.CultureInfo GetCulture() {
        return resourceCulture;
    }
    internal static void SetCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }
    internal static string GetLocalizedString() {
        return GetResourceManager().GetString("Error_Old_Recording", resourceCulture);
    }
}
