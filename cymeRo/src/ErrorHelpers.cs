/*
 * Turns exceptions and failed JObject conversions into ApplicationException messages or
 * ApiResponse values, and builds member paths from property lambdas. ConvertJObject deserializes
 * and sends any failure to BuildException, which picks one of four localized templates by whether
 * a type name and a usable inner message are present. ThrowWrapped and ThrowFormatted throw the
 * same exception kind directly. GetMemberPath walks a chain of member accesses, preferring each
 * member's JsonProperty name.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
internal static class ErrorHelpers
{
    /// <summary>
    /// A null exception counts as success; only ApplicationException text, such as messages built
    /// here, reaches the response, and any other exception gives BreakAsFail without text.
    /// </summary>
    public static ApiResponse FromException (Exception exn)
    {
        if (exn == null)
        {
            return ApiResponse .Ok;
        }
        if (exn is ApplicationException)
        {
            return ApiResponse .BreakAsFailWith (exn .Message);
        }
        return ApiResponse .BreakAsFail;
    }
    public static T ConvertJObject<T> (JObject jObj, bool treatMissingAsError, string expectedObjectTypeName) where T : class
    {
        if (jObj == null)
        {
            // With no inner exception, ThrowWrapped uses the type-only message.
            if (treatMissingAsError)
            {
                ErrorHelpers .ThrowWrapped (expectedObjectTypeName);
            }
            return null;
        }
        try
        {
            return jObj .ToObject<T> ();
        }

        catch (JsonSerializationException exn)
        {
            // Serialization errors keep their message in the text because the flag is false.
            throw ErrorHelpers .BuildException (expectedObjectTypeName, exn, false);
        }

        catch (Exception exn)
        {
            // Other exceptions set the flag, so the text names only the type and the cause stays
            // in InnerException.
            throw ErrorHelpers .BuildException (expectedObjectTypeName, exn, true);
        }
    }
    public static void ThrowWrapped (string expectedObjectTypeName, Exception deserializationException = null, bool objectTypeRequiredInError = false)
    {
        throw ErrorHelpers .BuildException (expectedObjectTypeName, deserializationException, objectTypeRequiredInError);
    }
    public static void ThrowFormatted (string expectedObjectTypeName, string problemDescription) { throw new ApplicationException (string .Format (LocalizedStrings .GetResourceText4 (), expectedObjectTypeName, problemDescription)); }
    public static ApplicationException BuildException (string expectedObjectTypeName, Exception deserializationException, bool objectTypeRequiredInError = false)
    {
        string msg;
        // Example: name "Order" plus a serialization error with message m fills the fourth
        // template with "Order" and m; without an inner exception, or with the flag set, the third
        // template gets only "Order".
        if (expectedObjectTypeName == null) 
            msg = deserializationException == null || objectTypeRequiredInError ? LocalizedStrings .GetResourceText1 () : string .Format (LocalizedStrings .GetResourceText2 (), deserializationException .Message);
        else 
            msg = deserializationException == null || objectTypeRequiredInError ? string .Format (LocalizedStrings .GetResourceText3 (), expectedObjectTypeName) : string .Format (LocalizedStrings .GetResourceText4 (), expectedObjectTypeName, deserializationException .Message);
        return new ApplicationException (msg, deserializationException);
    }
    public static string GetMemberPath<TArgs, TProp> (Expression<Func<TArgs, TProp>> propExpr)
    {
        if (propExpr == null)
        {
            throw new ArgumentNullException (EncryptedResourceLoader .GetString (382320074) );
        }
        return ErrorHelpers .GetMemberPath (propExpr .Body);
    }
    /// <summary>
    /// args only lets the compiler infer TArgs; its value is never read.
    /// </summary>
    public static string GetMemberPath<TArgs, TProp> (TArgs args, Expression<Func<TArgs, TProp>> propExpr) { return ErrorHelpers .GetMemberPath<TArgs, TProp> (propExpr); }
    private static string GetMemberPath (Expression expr)
    {
        MemberExpression acs;
        // Only member access bodies are accepted; a method call or conversion at any level throws.
        if ((acs = expr as MemberExpression) == null)
        {
            throw new ArgumentOutOfRangeException (EncryptedResourceLoader .GetString (382320095), EncryptedResourceLoader .GetString (382320084));
        }
        // A JsonProperty name takes precedence, so the path matches the serialized names.
        string name = ((JsonPropertyAttribute )System.Attribute .GetCustomAttribute (acs .Member, typeof (JsonPropertyAttribute))) ?.PropertyName ?? acs .Member .Name;
        // For x => x.A.B this recurses to A, then appends the separator and B; recursion stops at
        // the lambda parameter, which never appears in the path.
        if (acs .Expression is MemberExpression)
        {
            return ErrorHelpers .GetMemberPath (acs .Expression) + EncryptedResourceLoader .GetString (382314406) + name;
        }
        else
        {
            return name;
        }

    }
}
