/*
 * Lists the three stages a recorder can be in: Setup, Background and Record.
 */
namespace cymeRo.Recorder;

internal enum RecorderStage
{
    Setup,
    Background,
    Record
}
