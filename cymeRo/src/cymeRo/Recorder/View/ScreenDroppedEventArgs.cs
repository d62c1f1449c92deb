/*
 * Bundles two video panel screens, a source and a target, as event data; both are fixed at
 * construction and only readable afterwards.
 */
using System;
using zensaNix.VideoPanel;

namespace cymeRo.Recorder.View
{
    class ScreenDroppedEventArgs : EventArgs
    {
        private readonly VideoPanelScreen source;
        private readonly VideoPanelScreen target;

        public VideoPanelScreen Source
        {
            get { return source; }
        }

        public VideoPanelScreen Target
        {
            get { return target; }
        }

        /// <summary>
        /// Both values are stored as passed, null included.
        /// </summary>
        public ScreenDroppedEventArgs(VideoPanelScreen source, VideoPanelScreen target)
        {
            this.source = source;
            this.target = target;
        }
    }
}
