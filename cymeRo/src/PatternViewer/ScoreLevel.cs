/*
 * Defines three score grades whose integer values order them, Perfect highest at 300.
 */
namespace PatternViewer {
    internal enum ScoreLevel : int {
        Perfect = 300,
        Good = 200,
        Failed = 100
    }
}
