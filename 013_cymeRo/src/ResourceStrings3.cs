using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

[DebuggerNonUserCode]
[GeneratedCode ( "System.Resources.Tools.StronglyTypedResourceBuilder" , "15.0.0.0" )]
internal sealed class ResourceStrings3
{
	private static ResourceManager resourceMan;
	private static CultureInfo resourceCulture;
	internal static ResourceManager GetResourceManager () { if ( resourceMan == null ) resourceMan = new ResourceManager ( StringLookup . rd ( -1322484666 ) , typeof ( ResourceStrings3 ) . Assembly ) ; return resourceMan ; }
	internal static CultureInfo GetCulture () { return resourceCulture ; }
	internal static void SetCulture (CultureInfo culture ) { resourceCulture = culture ; }
	internal static String GetMessage01 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484643 ) , resourceCulture ) ; }
	internal static String GetMessage02 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484316 ) , resourceCulture ) ; }
	internal static String GetMessage03 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484341 ) , resourceCulture ) ; }
	internal static String GetMessage04 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484333 ) , resourceCulture ) ; }
	internal static String GetMessage05 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484230 ) , resourceCulture ) ; }
	internal static String GetMessage06 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484284 ) , resourceCulture ) ; }
	internal static String GetMessage07 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484439 ) , resourceCulture ) ; }
	internal static String GetMessage08 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484468 ) , resourceCulture ) ; }
	internal static String GetMessage09 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484458 ) , resourceCulture ) ; }
	internal static String GetMessage10 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484356 ) , resourceCulture ) ; }
	internal static String GetMessage11 () { return GetResourceManager ( ) . GetString ( StringLookup . rd ( -1322484392 ) , resourceCulture ) ; }
}
