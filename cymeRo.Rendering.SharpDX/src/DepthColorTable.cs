/*
 * Holds a list of colours together with a lower and an upper depth bound, and exposes them
 * read-only.
 */
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace cymeRo.Rendering.SharpDX
{
    public sealed class DepthColorTable
    {
        private readonly IReadOnlyList<Color> colors;
        private readonly ushort lowerBound;
        private readonly ushort upperBound;

        public DepthColorTable(IReadOnlyList<Color> colors, ushort lowerBound, ushort upperBound)
        {
            // The list is copied, so later changes to the caller's list do not show here. A null
            // list throws, and the bounds are not checked against each other.
            this.colors = colors.ToList().AsReadOnly();
            this.lowerBound = lowerBound;
            this.upperBound = upperBound;
        }

        public IReadOnlyList<Color> Colors => colors;
        public ushort LowerBound => lowerBound;
        public ushort UpperBound => upperBound;
    }
}
