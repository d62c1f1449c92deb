/*
 * Three ways device settings are applied, two of them placed before or after a mode change.
 */
namespace cymeRo.Recorder.Settings
{
    internal enum DeviceSettingsApplication
    {
        ExceptProperties, BeforeChangeMode, AfterChangeMode
    }
}
