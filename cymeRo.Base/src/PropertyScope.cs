/*
 * Bit flags choosing local scope, global scope, or both.
 */
using System;

namespace cymeRo.Base
{
    [Flags]
    public enum PropertyScope
    {
        Local = 0x01,
        Global = 0x02,
        /// <summary>
        /// Equals 0x03, with both bits set.
        /// </summary>
        Both = Local | Global
    }
}
