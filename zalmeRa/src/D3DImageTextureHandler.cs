using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using SharpDX;
using SharpDX.Direct3D9;

using Surface = SharpDX.Direct3D9.Surface;
using Texture = SharpDX.Direct3D9.Texture;
using PresentInterval = SharpDX.Direct3D9.PresentInterval;
using SharpDX.Toolkit.Graphics;
using Format = SharpDX.DXGI.Format;

namespace zalmeRa
{
	/// <summary>
	/// Object that hold reference on <see cref="D3DImage" /> and handles texture sharing with <see cref="GraphicsDevice" />.
	/// </summary>
	/// <remarks>
	/// It is heavily based on source code from http://msdn.microsoft.com/en-us/library/ff471334.aspx.
	/// </remarks>
	public class D3DImageTextureHandler : Component
	{
		/// <summary>
		/// List of supported formats (for back and image source).
		/// </summary>
		public static readonly IReadOnlyList<Format> SupportedFormats = new[]
		{
			Format.B8G8R8X8_UNorm,
			Format.B8G8R8A8_UNorm
		};
		/// <summary>
		/// Parallel to SupportedFormats by index: entry i is the Direct3D 9 equivalent of
		/// SupportedFormats[i]. Both lists must keep the same order and length.
		/// </summary>
		private static readonly IReadOnlyList<SharpDX.Direct3D9.Format> d3d9Formats = new[]
		{
			SharpDX.Direct3D9.Format.X8R8G8B8,
			SharpDX.Direct3D9.Format.A8R8G8B8
		};

		private static SharpDX.Direct3D9.Format ConvertSupportedFormat(Format format)
		{
			for (int i = 0; i < SupportedFormats.Count; i++)
			{
				if (SupportedFormats[i] == format)
				{
					return d3d9Formats[i];
				}
			}

			// Reached for any format outside SupportedFormats.
			throw new ArgumentOutOfRangeException("format");
		}

		/// <summary>
		/// The object's synchronization lock.
		/// </summary>
		private readonly object sync = new object();

		/// <summary>
		/// Native Direct3D 9 provider.
		/// </summary>
		private readonly Direct3DEx direct3D;

		/// <summary>
		/// Native Direct3D 9 device/
		/// </summary>
		private readonly DeviceEx device;

		/// <summary>
		/// The WPF image.
		/// </summary>
		private D3DImage image;

		/// <summary>
		/// The native Direct3D 9 texture.
		/// </summary>
		private Texture textureForImage;

		/// <summary>
		/// The texture handle.
		/// </summary>
		private IntPtr textureHandleForImage;

		/// <summary>
		/// Initializes a new instance of the <see cref="D3DImageTextureHandler"/> class.
		/// </summary>
		/// <param name="adapter">The graphics adapter.</param>
		/// <param name="deviceWindowHandle">The device window handle.</param>
		public D3DImageTextureHandler(GraphicsAdapter adapter, IntPtr deviceWindowHandle)
		{
			direct3D = ToDispose(new Direct3DEx());
			device = ToDispose(CreateDevice(direct3D, adapter.Description.Luid, deviceWindowHandle));
		}

		/// <summary>
		/// Creates a Direct3D 9 device.
		/// </summary>
		/// <param name="direct3D">The direct3D.</param>
		/// <param name="adapterLuid">The adapter LUID.</param>
		/// <param name="deviceWindowHandle">The device window handle.</param>
		/// <returns>Instance of Direct3D 9 device.</returns>
		private static DeviceEx CreateDevice(Direct3DEx direct3D, long adapterLuid, IntPtr deviceWindowHandle)
		{
			int adapterOrdinal = 0;
			// In a 32-bit process ordinal 0 is always used; in 64-bit the adapter whose LUID
			// matches the Direct3D 11 adapter is searched.
			if (Environment.Is64BitProcess)
			{
				// http://msdn.microsoft.com/en-us/library/windows/desktop/ee309114.aspx
				for (adapterOrdinal = 0; adapterOrdinal < direct3D.AdapterCount; adapterOrdinal++)
				{
					if (direct3D.GetAdapterLuid(adapterOrdinal) == adapterLuid)
						break;
				}

				// No LUID matched: falls back to the default adapter.
				if (adapterOrdinal >= direct3D.AdapterCount)
				{
					adapterOrdinal = 0;
				}
			}

			// A 1x1 windowed back buffer is enough; the device is only used to open shared
			// textures, not to present.
			var presentparams = new PresentParameters
			{
				Windowed = true,
				SwapEffect = SwapEffect.Discard,
				DeviceWindowHandle = deviceWindowHandle,
				PresentationInterval = PresentInterval.Default,
				BackBufferWidth = 1,
				BackBufferHeight = 1
			};
			// Multithreaded because the device is used from the UI thread and the rendering
			// thread; FpuPreserve keeps Direct3D 9 from changing the FPU precision of the process.
			var createflags = CreateFlags.HardwareVertexProcessing
				| CreateFlags.FpuPreserve
				| CreateFlags.Multithreaded;
			var result = new DeviceEx(
				direct3D,
				adapterOrdinal,
				DeviceType.Hardware,
				IntPtr.Zero,
				createflags,
				presentparams);
			return result;
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposeManagedResources)
		{
			lock (sync)
			{
				// Must run before base disposal, which releases the texture the image still refers
				// to.
				if (!IsDisposed & disposeManagedResources)
				{
					UnsubscribeFromImageAndResetBackBuffer();
				}

				base.Dispose(disposeManagedResources);
			}
		}

		/// <summary>
		/// Checks the object not disposed.
		/// </summary>
		private void CheckNotDisposed()
		{
			if (IsDisposed)
				throw new ObjectDisposedException(typeof(D3DImageTextureHandler).Name);
		}

		/// <summary>
		/// Gets the image.
		/// </summary>
		/// <value>
		/// The image.
		/// </value>
		public D3DImage Image
		{
			get
			{
				lock (sync)
					return image;
			}
			set
			{
				lock (sync)
				{
					CheckNotDisposed();
					if (value != image)
					{
						// The old image loses its back buffer before the new one is bound, so an
						// image never keeps a handle this handler will free.
						UnsubscribeFromImageAndResetBackBuffer();
						image = value;
						SubscribeToImage();
						RefreshImage();
					}
				}
			}
		}

		/// <summary>
		/// Invalidates the image.
		/// </summary>
		public void Invalidate()
		{
			lock (sync)
			{
				CheckNotDisposed();
				InvalidateImage();
			}
		}

		/// <summary>
		/// Refreshes the image.
		/// </summary>
		private void RefreshImage()
		{
			// Rebinds the surface only while the front buffer is available; otherwise the
			// image-side device is lost and SetBackBuffer would fail.
			if (image != null)
				PerformImageOperation(image, i => { if (i == image && i.IsFrontBufferAvailable) InvalidateImage(true); });
		}

		private void InvalidateImage(bool setBackBuffer = false)
		{
			if (image != null)
				PerformImageOperation(image, i =>
				{
					// The operation may run later on the image's dispatcher; if the image was
					// replaced meanwhile, it is skipped.
					if (i != image)
						return;
					i.Lock();
					try
					{
						if (setBackBuffer)
							i.SetBackBuffer(D3DResourceType.IDirect3DSurface9, textureHandleForImage);

						// only invalidate the back buffer
						// http://msdn.microsoft.com/en-us/library/system.windows.interop.d3dimage.addirtyrect(v=vs.110).aspx
						try
						{
							i.AddDirtyRect(textureRect);
						}
						catch (InvalidOperationException)
						{
							// this is required on win8 when swith from DX11 to DX9 level
							i.SetBackBuffer(D3DResourceType.IDirect3DSurface9, textureHandleForImage);
							i.AddDirtyRect(textureRect);
						}
					}
					finally
					{
						i.Unlock();
					}
				});
		}

		/// <summary>
		/// Sets the image texture.
		/// </summary>
		/// <param name="source">The source.</param>
		public void SetSourceTexture(Texture2DBase source)
		{
			// Opens the Direct3D 11 texture's shared handle as a Direct3D 9 texture; the source
			// must have been created with the Shared option flag.
			IntPtr sharedHandle;
			using (var surface = (SharpDX.DXGI.Surface)source)
			using (var resource = surface.QueryInterface<SharpDX.DXGI.Resource>())
				sharedHandle = resource.SharedHandle;
			lock (sync)
			{
				CheckNotDisposed();

				// invalid image setup
				textureHandleForImage = IntPtr.Zero;

				RemoveAndDispose(ref textureForImage);

				try
				{
					// get texture from handle
					var format = ConvertSupportedFormat(source.Description.Format);
					var tmp = new Texture(device, source.Description.Width, source.Description.Height, 1, Usage.RenderTarget, format, Pool.Default, ref sharedHandle);
					textureForImage = ToDispose(tmp);
					using (Surface surface = textureForImage.GetSurfaceLevel(0))
						textureHandleForImage = surface.NativePointer;
					// The whole texture is marked dirty on every invalidation.
					textureRect = new Int32Rect(0, 0, source.Description.Width, source.Description.Height);
				}
				finally
				{
					// In finally so the image is rebound or reset even when opening the texture
					// fails.
					RefreshImage();
				}
			}
		}

		// this method is called when the D3DImage goes in and out of the hardware rendering mode
		// in case if we hold reference on image device is broken in hardware mode we have to invalidate the image
		private void image_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			lock (sync)
			{
				if (IsDisposed)
					return;
				// Events from a previously assigned image are ignored.
				if (sender != image)
					return;
				RefreshImage();
			}
		}

		/// <summary>
		/// The texture rectangle marked as dirty on the image.
		/// </summary>
		private Int32Rect textureRect = Int32Rect.Empty;

		/// <summary>
		/// Subscribes to image events.
		/// </summary>
		private void SubscribeToImage()
		{
			if (image != null)
				PerformImageOperation(image, i =>
				{
					// hook the front buffer available event
					i.IsFrontBufferAvailableChanged += image_IsFrontBufferAvailableChanged;
				});
		}

		/// <summary>
		/// Unsubscribe from image events and reset image back buffer.
		/// </summary>
		private void UnsubscribeFromImageAndResetBackBuffer()
		{
			if (image != null)
				PerformImageOperation(image, i =>
				{
					// unhook the front buffer available event
					i.IsFrontBufferAvailableChanged -= image_IsFrontBufferAvailableChanged;
					i.Lock();
					try
					{
						i.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
					}
					finally
					{
						i.Unlock();
					}
				}, true);
		}

		/// <summary>
		/// Image members may only be used on their dispatcher thread; calls from other threads are
		/// queued, and the disposed state is checked again under the lock when they run.
		/// </summary>
		private void PerformImageOperation(D3DImage image, Action<D3DImage> action, bool evenIfDisposed = false)
		{
			if (IsDisposed && !evenIfDisposed)
				return;
			if (image.CheckAccess())
				action(image);
			else
				image.Dispatcher.BeginInvoke(new Action(() =>
													{
														lock (sync)
														{
															if (!IsDisposed | evenIfDisposed)
																action(image);
														}
		}));
		}
	}
}
