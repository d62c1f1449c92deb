/*
 * Adds an extension method that reads one attribute of a chosen type from a reflected member.
 */
using System;
using System.Reflection;

namespace cytaRia
{
    public static class ReflectionHelper
    {
        public static TAttribute GetCustomAttribute<TAttribute>(this MemberInfo memberInfo) where TAttribute: Attribute
        {
            // Gives null when the attribute is absent and throws when it appears more than once.
            return (TAttribute)Attribute.GetCustomAttribute(memberInfo, typeof(TAttribute));
        }
    }
}
