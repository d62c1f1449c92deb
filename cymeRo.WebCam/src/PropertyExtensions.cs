/*
 * Turns a webcam property's capability record into zero, one or two UI property objects, each
 * paired with the enum value it came from. An unsupported property yields nothing. Automatic
 * support yields a boolean auto toggle first, and manual support then yields either a two-choice
 * enumeration or a range linked to that toggle. The display name is the enum member name split at
 * capital letters.
 */
using System.Collections.Generic;
using System.Text;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using System;

namespace cymeRo.WebCam
{
    internal static class PropertyExtensions
    {
        /// <summary>
        /// This is a lazy iterator, so nothing is built until it is enumerated, and each
        /// enumeration creates fresh property objects. The auto toggle starts as true, and it stays
        /// null when auto is unsupported, so the manual property then has no linked toggle.
        /// </summary>
        public static IEnumerable<KeyValuePair<IProperty, Enum>> GetPropertiesByInfo(this WebCamDev.PropertyInfo info, Enum prop)
        {
            if (info.IsSupported)
            {
                string name = prop.GetPropertyName();
                BooleanProperty autoProperty = null;
                if (info.SupportAuto)
                {
                    autoProperty = new BooleanProperty(
                        cymeRo.WebCam.Properties.Resources.AutoPropertyPrefix + name,
                        true);

                    yield return new KeyValuePair<IProperty, Enum>(autoProperty, prop);
                }

                if (info.SupportManual)
                {
                    // A 0 to 1 range is shown as a two-choice list with resource labels. Any other
                    // range, including one with only a minimum and a maximum, becomes a
                    // RangeProperty with the device's step.
                    if (info.Min == 0 && info.Max == 1)
                    {
                        var prop2 = new EnumerationProperty(
                            name,
                            info.DefaultValue,
                            new object[]
                            {
                            0,
                            1,
                            },
                            new string[]
                            {
                            cymeRo.WebCam.Properties.Resources.PropValue0,
                            cymeRo.WebCam.Properties.Resources.PropValue1,
                            },
                            autoProperty);

                        yield return new KeyValuePair<IProperty, Enum>(prop2, prop);
                    }
                    else
                    {
                        var prop3 = new RangeProperty(
                            name,
                            info.DefaultValue,
                            info.Min,
                            info.Max,
                            info.Step,
                            autoProperty);

                        yield return new KeyValuePair<IProperty, Enum>(prop3, prop);
                    }
                }
            }
        }

        #region  Helpers

        /// <summary>
        /// Inserts a space before each capital except the first character, so "WhiteBalance"
        /// becomes "White Balance" and "ABC" becomes "A B C".
        /// </summary>
        private static string GetPropertyName(this Enum prop)
        {
            var name = prop.ToString();

            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if (char.IsUpper(c) && sb.Length != 0)
                {
                    sb.Append(' ');
                }
                sb.Append(c);
            }

            return sb.ToString();
        }
        #endregion // Helpers
    }
}
