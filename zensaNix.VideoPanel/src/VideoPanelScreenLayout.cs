// Written from the callers in cymeRo: no file of the first commit declares it.
namespace zensaNix.VideoPanel
{
    public enum VideoPanelScreenLayout
    {
        /// <summary>Nothing is shown.</summary>
        Empty,

        /// <summary>Only the primary channel is shown.</summary>
        Merged,

        /// <summary>Primary and secondary channel in two halves of equal width.</summary>
        SideBySide,

        /// <summary>Primary and secondary channel side by side, each as wide as its aspect ratio asks.</summary>
        WeightedSideBySide,
    }
}
