// Stand-in for the zensaNix toolkit's EnumToDescriptionConverter (the maker's library, in no part): only the members the files call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace zensaNix.ValueConverters
{
    public static class EnumToDescriptionConverter
    {
        /// <summary>
        /// The value's [Description] text, else its name.
        /// </summary>
        public static string Convert(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description == null ? value.ToString() : description.Description;
        }

        /// <summary>
        /// Each value with its description, in the given order.
        /// </summary>
        public static IEnumerable<KeyValuePair<T, string>> ConvertValues<T>(this IEnumerable<T> values) where T : Enum
        {
            return values.Select(value => new KeyValuePair<T, string>(value, Convert(value)));
        }
    }
}
