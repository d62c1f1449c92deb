/*
 * Bundles a GraphicsDevice with an IEffectDataProvider in one object; both references are set once
 * in the constructor and then exposed read-only.
 */
using System.Windows;
using SharpDX;
using SharpDX.Toolkit.Graphics;
using cytaRia;

using Device11 = SharpDX.Direct3D11.Device;

namespace zalmeRa
{
	public class SharpDXContext 
	{
		private readonly GraphicsDevice device;
		private readonly IEffectDataProvider effectDataProvider;

		public SharpDXContext(GraphicsDevice device, IEffectDataProvider effectDataProvider)
		{
			this.device = device;
			this.effectDataProvider = effectDataProvider;
		}

		public GraphicsDevice Device => device;

		public IEffectDataProvider EffectDataProvider => effectDataProvider;
	}
}
