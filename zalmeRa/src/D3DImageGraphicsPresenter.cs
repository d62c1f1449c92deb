/*
 * Lets WPF show Direct3D 11 rendering: the game draws into a back buffer, and Present resolves it
 * into a shared texture if needed, waits until the GPU has finished, and hands the texture to a
 * D3DImageTextureHandler, which opens it on Direct3D 9 for the D3DImage. Resize builds a new
 * render chain but keeps the old one until the next Present completes. One lock guards both chains
 * and disposal.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Device11 = SharpDX.Direct3D11.Device;
using SharpDX.Toolkit;
using SharpDX.Toolkit.Graphics;
using System.Threading;
using cytaRia;

namespace zalmeRa
{
	/// <summary>
	/// Graphics presenter that supports WPF <see cref="D3DImage"/> as target (so it can be embedded in WPF application).
	/// </summary>
	public class D3DImageGraphicsPresenter : GraphicsPresenter
	{
		private readonly object sync;

		private RenderChain renderChain;
		/// <summary>
		/// Chain replaced by Resize that the image still shows; it is disposed only after the new
		/// chain has presented a finished frame.
		/// </summary>
		private RenderChain prevRenderChain;

		/// <summary>
		/// Event query that reports when the GPU has run every command issued before it ends.
		/// </summary>
		private readonly Query queryForCompletion;

		// we have to hold reference on this weak event owner (otherwise event handler would be deleted by GC)
		private readonly ID3DImageContainer imageContainer;
		private readonly D3DImageTextureHandler imageTextureHandler;

		/// <summary>
		/// Initializes a new instance of the <see cref="D3DImageGraphicsPresenter"/> class.
		/// </summary>
		/// <param name="device">The device.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="imageContainer">Object to hold reference on (for weak events).</param>
		public D3DImageGraphicsPresenter(GraphicsDevice device, PresentationParameters parameters, ID3DImageContainer imageContainer)
			: base(device, parameters)
		{
			sync = new object();
			this.imageContainer = imageContainer;
			// DeviceWindowHandle is an object, so it is used only when it holds a boxed IntPtr;
			// otherwise IntPtr.Zero.
			var windowHandle =
				Description.DeviceWindowHandle is IntPtr
					? (IntPtr)Description.DeviceWindowHandle
					: IntPtr.Zero;
			imageTextureHandler = ToDispose(new D3DImageTextureHandler(device.Adapter, windowHandle));
			queryForCompletion = ToDispose(
				new Query(device, new QueryDescription
				{
					Type = QueryType.Event,
					Flags = QueryFlags.None
				}));

			// On this first call renderChain is null, so prevRenderChain stays null and the new
			// chain's texture is handed to the image at once.
			RecreateRenderChain();

			// set target and hook events
			imageTextureHandler.Image = imageContainer.Image;
			imageContainer.ImageChanged += ImageContainer_ImageChanged;
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposeManagedResources)
		{
			lock (sync)
			{
				if (disposeManagedResources)
				{
					imageContainer.ImageChanged -= ImageContainer_ImageChanged;
				}
				base.Dispose(disposeManagedResources);
			}
		}

		private void CheckNotDisposed()
		{
			if (IsDisposed)
				throw new ObjectDisposedException(typeof(D3DImageGraphicsPresenter).Name);
		}

		private void ImageContainer_ImageChanged(object sender, EventArgs e)
		{
			// The event can still arrive after disposal; it is ignored then.
			if (!IsDisposed)
			{
				imageTextureHandler.Image = imageContainer.Image;
			}
		}

		/// <inheritdoc/>
		public override RenderTarget2D BackBuffer
		{
			get
			{
				lock (sync)
					return renderChain.BackBuffer;
			}
		}

		/// <inheritdoc/>
		public override object NativePresenter
		{
			// There is no swap chain behind this presenter.
			get { return null; }
		}

		/// <inheritdoc/>
		public override bool IsFullScreen
		{
			get
			{
				return Description.IsFullScreen;
			}
			set
			{
				Description.IsFullScreen = value;
			}
		}

		/// <inheritdoc/>
		public override void Present()
		{
			lock (sync)
			{
				CheckNotDisposed();
				renderChain.PresentToImageSource();
				var context = (DeviceContext)GraphicsDevice;
				// Without this wait, Direct3D 9 could read the shared texture before the frame is
				// fully drawn. GetData returns false or 0 until the event is reached, so the
				// thread yields and tries again.
				context.End(queryForCompletion);
				int completed;
				while (!context.GetData(queryForCompletion, out completed) || completed == 0) { Thread.Yield(); }

				// With no pending old chain the texture is unchanged and only needs marking dirty;
				// otherwise the image switches to the new chain's texture and the old chain is
				// freed.
				if (prevRenderChain == null)
				{
					imageTextureHandler.Invalidate();
				}
				else
				{
					imageTextureHandler.SetSourceTexture(renderChain.ImageSource);
					RemoveAndDispose(ref prevRenderChain);
				}
			}
		}

		/// <inheritdoc/>
		public override bool Resize(int width, int height, Format format, Rational? refreshRate)
		{
			lock (sync)
			{
				CheckNotDisposed();
				// If the base rejects the resize, the current chain stays as it is.
				if (!base.Resize(width, height, format, refreshRate))
					return false;

				RecreateRenderChain();
				return true;
			}
		}

		/// <summary>
		/// Case trace: with no pending chain, the current one becomes pending and stays on screen.
		/// If a second Resize comes before Present, the current chain has never been shown, so it
		/// is disposed and the pending one stays visible.
		/// </summary>
		private void RecreateRenderChain()
		{
			if (prevRenderChain == null)
				prevRenderChain = renderChain;
			else
				RemoveAndDispose(ref renderChain);
			renderChain = ToDispose(new RenderChain(GraphicsDevice, Description));

			if (prevRenderChain == null)
			{
				imageTextureHandler.SetSourceTexture(renderChain.ImageSource);
			}
		}

		/// <summary>
		/// Back buffer to draw into, plus a single-sample shared target when multisampling is on.
		/// </summary>
		private class RenderChain : IDisposable
		{
			private readonly RenderTarget2D backBuffer;
			private readonly RenderTarget2D nonMsaaTarget;
			private readonly bool isMsaaEnabled;

			public RenderChain(GraphicsDevice device, PresentationParameters pparams)
			{
				// Only the formats the texture handler can map to Direct3D 9 are accepted.
				if (!D3DImageTextureHandler.SupportedFormats.Contains(pparams.BackBufferFormat))
					throw new NotSupportedException(string.Format("Format {0} is not supported for back buffer.", pparams.BackBufferFormat));
				isMsaaEnabled = (pparams.MultiSampleCount != MSAALevel.None);

				// create render target that will be converted to HACK: shader resource (should be convertible to Surface)
				backBuffer = CreateBackBuffer(device, pparams, !isMsaaEnabled);
				if (isMsaaEnabled)
				{
					nonMsaaTarget = CreateNonMsaaTarget(device, pparams);
				}
			}

			public RenderTarget2D BackBuffer
			{
				get { return backBuffer; }
			}

			public RenderTarget2D ImageSource
			{
				// The resolved target when MSAA is on, otherwise the back buffer.
				get { return nonMsaaTarget ?? backBuffer; }
			}

			public void PresentToImageSource()
			{
				if (isMsaaEnabled)
				{
					// Resolve the MSAA surface into texture
					((DeviceContext)backBuffer.GraphicsDevice).ResolveSubresource(backBuffer, 0, nonMsaaTarget, 0, backBuffer.Format);
				}
			}

			public void Dispose()
			{
				DisposableHelper.SafeDispose(nonMsaaTarget);
				DisposableHelper.SafeDispose(backBuffer);
			}

			private static RenderTarget2D CreateBackBuffer(GraphicsDevice device, PresentationParameters pparams, bool isShared)
			{
				var result = pparams.MultiSampleCount == MSAALevel.None
					? RenderTarget2D.CreateDescription(
						device,
						pparams.BackBufferWidth,
						pparams.BackBufferHeight,
						pparams.BackBufferFormat,
						TextureFlags.RenderTarget | TextureFlags.ShaderResource,
						1)
					: RenderTarget2D.CreateDescription(
						device,
						pparams.BackBufferWidth,
						pparams.BackBufferHeight,
						pparams.MultiSampleCount,
						pparams.BackBufferFormat,
						1);

				// The Shared flag gives the texture a shared handle, which SetSourceTexture uses
				// to open it on the Direct3D 9 device.
				if (isShared)
					result.OptionFlags |= ResourceOptionFlags.Shared;
				return RenderTarget2D.New(device, result);
			}

			private static RenderTarget2D CreateNonMsaaTarget(GraphicsDevice device, PresentationParameters pparams)
			{
				var result = RenderTarget2D.CreateDescription(
					device,
					pparams.BackBufferWidth,
					pparams.BackBufferHeight,
					pparams.BackBufferFormat,
					TextureFlags.RenderTarget | TextureFlags.ShaderResource,
					1);
				result.OptionFlags |= ResourceOptionFlags.Shared;
				return RenderTarget2D.New(device, result);
			}
		}
	}
}
