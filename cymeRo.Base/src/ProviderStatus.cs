/*
 * Lists the states a provider can be in, and pairs each with display text through a Description
 * attribute.
 */
using System.ComponentModel;

namespace cymeRo.Base
{
    public enum ProviderStatus
    {
        /// <summary>
        /// Unknown is the default value, zero.
        /// </summary>
        [Description("")]
        Unknown,
        [Description("Installed")]
        Installed,
        [Description("Not installed")]
        NotInstalled,
        [Description("Incompatible version")]
        WrongVersion,
        [Description("Could not initialize")]
        InitializationError,
        [Description("Not supported on this OS")]
        NotSupportedForThisOsVersion
    }
}
