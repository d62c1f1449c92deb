using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[DebuggerNonUserCode]
[GeneratedCode ( "System.Resources.Tools.StronglyTypedResourceBuilder" , "15.0.0.0" )]
// The messages live in no resource file here (their text stays hidden), so each one is its hidden key as text, as
// EncryptedResourceLoader gives it.
internal sealed class ResourceStrings3
{
	private static ResourceManager resourceMan;
	private static CultureInfo resourceCulture;
	internal static ResourceManager GetResourceManager () { if ( resourceMan == null ) resourceMan = new ResourceManager ( EncryptedResourceLoader.GetString( -1322484666 ) , typeof ( ResourceStrings3 ) . Assembly ) ; return resourceMan ; }
	internal static CultureInfo GetCulture () { return resourceCulture ; }
	internal static void SetCulture (CultureInfo culture ) { resourceCulture = culture ; }
	internal static String BayerStreamDescription () { return EncryptedResourceLoader.GetString( -1322484643 ) ; }
	internal static String RotatedBayerStreamDescription () { return EncryptedResourceLoader.GetString( -1322484316 ) ; }
	internal static String ImageStreamDescription () { return EncryptedResourceLoader.GetString( -1322484341 ) ; }
	internal static String DepthStreamDescription () { return EncryptedResourceLoader.GetString( -1322484333 ) ; }
	internal static String DeviceStreamDescription () { return EncryptedResourceLoader.GetString( -1322484230 ) ; }
	internal static String hgr () { return EncryptedResourceLoader.GetString( -1322484284 ) ; }
	internal static String UnsupportedSensorCodeMessage () { return EncryptedResourceLoader.GetString( -1322484439 ) ; }
	internal static String BitmapStreamDescription () { return EncryptedResourceLoader.GetString( -1322484468 ) ; }
	internal static String SkeletonStreamDescription () { return EncryptedResourceLoader.GetString( -1322484458 ) ; }
	internal static String hgv () { return EncryptedResourceLoader.GetString( -1322484356 ) ; }
	internal static String YuvStreamDescription () { return EncryptedResourceLoader.GetString( -1322484392 ) ; }
}
