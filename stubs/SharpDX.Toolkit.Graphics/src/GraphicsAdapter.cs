// Stand-in for SharpDX.Toolkit.Graphics.GraphicsAdapter (SharpDX 2.x Toolkit, not served): the machine has no
// Direct3D 11 GPU, so the default adapter is a software one that supports no feature level.
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace SharpDX.Toolkit.Graphics
{
    public class GraphicsAdapter
    {
        public static GraphicsAdapter Default { get; } = new GraphicsAdapter();

        public AdapterDescription1 Description => new AdapterDescription1 { Description = "Software adapter (stand-in)", Flags = AdapterFlags.Software };

        public bool IsProfileSupported(FeatureLevel featureLevel) => false;
    }
}
