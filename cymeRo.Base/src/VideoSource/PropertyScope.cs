namespace cymeRo.Base.VideoSource
{
    using System;

    /// <summary>
    /// Scope for device properties.
    /// </summary>
    [Flags]
    public enum PropertyScope
    {
        /// <summary>
        /// Property value depends on <see cref="IDeviceInitializationContext.ChannelId"/>.
        /// </summary>
        Local = 0x01,

        /// <summary>
        /// Property value does not depend on <see cref="IDeviceInitializationContext.ChannelId"/>.
        /// </summary>
        Global = 0x02,

        /// <summary>
        /// Combination of <see cref="Global"/> and <see cref="Local"/>.
        /// </summary>
        Both = Local | Global
    }
}
