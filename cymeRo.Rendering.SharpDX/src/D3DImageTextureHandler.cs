/*
 * Shows Direct3D 11 textures in a WPF D3DImage, which only accepts Direct3D 9 surfaces, by opening
 * each shared texture on a separate Direct3D9Ex device. SetSourceTexture replaces the Direct3D 9
 * texture and its surface pointer, the Image setter moves the front-buffer event subscription to a
 * new image, and Invalidate marks the whole surface dirty. Work that touches the D3DImage must run
 * on its dispatcher thread, so calls from other threads are posted with BeginInvoke and take the
 * same lock again when they run. All mutable fields are guarded by sync.
 */
namespace cymeRo.Rendering.SharpDX
{
    using System;
    using System.Collections.Generic;
    using global::SharpDX.Direct3D9;
    using global::SharpDX.DXGI;
    using cytaRia;
    using global::SharpDX.Toolkit.Graphics;
    using System.Windows;
    using System.Windows.Interop;

    internal class D3DImageTextureHandler : global::SharpDX.Component
    {
        /// <summary>
        /// Index-aligned with d3d9Formats: B8G8R8X8 maps to X8R8G8B8 and B8G8R8A8 maps to A8R8G8B8.
        /// </summary>
        public static readonly IReadOnlyList<global::SharpDX.DXGI.Format> SupportedFormats = new []
            {
                global::SharpDX.DXGI.Format.B8G8R8X8_UNorm,
                global::SharpDX.DXGI.Format.B8G8R8A8_UNorm, 
            };

        private static readonly IReadOnlyList<global::SharpDX.Direct3D9.Format> d3d9Formats = new[]
            {
                global::SharpDX.Direct3D9.Format.X8R8G8B8,
                global::SharpDX.Direct3D9.Format.A8R8G8B8,
            };

        private readonly Direct3DEx direct3D;
        private readonly DeviceEx device;
        private readonly object sync = new object();
        /// <summary>
        /// The dirty rectangle covers the full source texture; it stays empty until a texture is
        /// set.
        /// </summary>
        private Int32Rect textureRect = Int32Rect.Empty;

        private System.Windows.Interop.D3DImage image;
        private global::SharpDX.Direct3D9.Texture textureForImage;
        /// <summary>
        /// Native pointer to level 0 of textureForImage, passed to D3DImage.SetBackBuffer;
        /// IntPtr.Zero while no texture is open.
        /// </summary>
        private IntPtr textureHandleForImage;

        #region Constructors

        public D3DImageTextureHandler(GraphicsAdapter adapter, IntPtr deviceWindowHandle)
        {
            this.direct3D = this.ToDispose(new Direct3DEx());

            this.device = this.ToDispose(CreateDevice(this.direct3D, adapter.Description.Luid, deviceWindowHandle));
        }

        /// <summary>
        /// Returns the Direct3D 9 format at the same index as the matching DXGI format, and throws
        /// ArgumentOutOfRangeException for any other format.
        /// </summary>
        private static global::SharpDX.Direct3D9.Format ConvertSupportedFormat(global::SharpDX.DXGI.Format format)
        {
            for (var i = 0; i < SupportedFormats.Count; i++)
            {
                if (SupportedFormats[i] == format)
                {
                    return d3d9Formats[i];
                }
            }

            throw new ArgumentOutOfRangeException("format");
        }

        private static DeviceEx CreateDevice(Direct3DEx direct3D, long adapterLuid, IntPtr deviceWindowHandle)
        {
            // Stays 0 in a 32-bit process; only 64-bit processes search for the adapter whose LUID
            // matches.
            var ordinal = 0;

            if (Environment.Is64BitProcess)
            {
                for (ordinal = 0; ordinal < direct3D.AdapterCount; ordinal++)
                {
                    if (direct3D.GetAdapterLuid(ordinal) == adapterLuid)
                    {
                        break;
                    }
                }

                // No adapter matched the LUID, so the loop ran off the end; the default adapter 0
                // is used.
                if (ordinal >= direct3D.AdapterCount)
                {
                    ordinal = 0;
                }
            }

            // A 1x1 windowed back buffer is enough, since the device only opens shared textures
            // and never presents anything itself.
            var desc = new PresentParameters
            {
                Windowed = true,
                SwapEffect = global::SharpDX.Direct3D9.SwapEffect.Discard,
                DeviceWindowHandle = deviceWindowHandle,
                PresentationInterval = global::SharpDX.Direct3D9.PresentInterval.Default,
                BackBufferWidth = 1,
                BackBufferHeight = 1,
            };

            var flags
                = global::SharpDX.Direct3D9.CreateFlags.FpuPreserve
                | global::SharpDX.Direct3D9.CreateFlags.Multithreaded
                | global::SharpDX.Direct3D9.CreateFlags.HardwareVertexProcessing;

            return new DeviceEx(
                direct3D, ordinal, global::SharpDX.Direct3D9.DeviceType.Hardware,
                IntPtr.Zero, flags, desc);
        }

        #endregion

        protected override void Dispose(bool disposeManagedResources)
        {
            lock (this.sync)
            {
                if (disposeManagedResources)
                {
                    // Detaching the event handler needs the image, so it is done only on the
                    // managed path.
                    this.UnsubscribeFromImage();
                }

                base.Dispose(disposeManagedResources);
            }
        }

        private void CheckNotDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(typeof(D3DImageTextureHandler).Name);
            }
        }

        /// <summary>
        /// Gets the System.Windows.Interop.D3DImage on which this D3DImageSourceHandler operates.
        /// </summary>
        public D3DImage Image
        {
            get
            {
                lock (this.sync)
                {
                    return this.image;
                }
            }

            set
            {
                lock (this.sync)
                {
                    this.CheckNotDisposed();

                    // Setting the same image again changes nothing; a new one moves the
                    // subscription and is handed the current surface.
                    if (!ReferenceEquals(value, this.image))
                    {
                        this.UnsubscribeFromImage();

                        this.image = value;

                        this.SubscribeToImage();
                        this.RefreshImage();
                    }
                }
            }
        }

        public void Invalidate()
        {
            lock (this.sync)
            {
                this.CheckNotDisposed();
                this.InvalidateImage();
            }
        }

        /// <summary>
        /// The surface is handed over only while the image reports a front buffer; otherwise the
        /// front-buffer event calls this again later.
        /// </summary>
        private void RefreshImage()
        {
            if (this.image != null && this.image.IsFrontBufferAvailable)
            {
                this.InvalidateImage(true);
            }
        }

        private void InvalidateImage(bool setBackBuffer = false)
        {
            if (this.image == null)
            {
                return;
            }

            // Off the dispatcher thread the work is posted and runs later under the lock, on
            // whatever image is current by then.
            if (!this.image.CheckAccess())
            {
                this.image.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            lock (this.sync)
                            {
                                this.InvalidateImage(setBackBuffer);
                            }
                        }));

                return;
            }

            // D3DImage needs Lock before SetBackBuffer and AddDirtyRect, and Unlock afterwards
            // even when they throw.
            this.image.Lock();
            try
            {
                if (setBackBuffer)
                {
                    this.image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, this.textureHandleForImage);
                }

                this.image.AddDirtyRect(this.textureRect);
            }
            finally
            {
                this.image.Unlock();
            }
        }

        public void SetSourceTexture(Texture2DBase source)
        {
            // The shared handle is read before taking the lock; the DXGI surface and resource
            // wrappers are released once it is read.
            IntPtr sharedSurfaceHandle;
            using (var dxgiSurface = (global::SharpDX.DXGI.Surface)source)
            using (var resource = ((global::SharpDX.ComObject)dxgiSurface).QueryInterface<global::SharpDX.DXGI.Resource>())
            {
                sharedSurfaceHandle = resource.SharedHandle;
            }

            lock (this.sync)
            {
                this.CheckNotDisposed();

                // The old texture is dropped first, so if creating the new one fails the handle
                // stays IntPtr.Zero.
                this.textureHandleForImage = IntPtr.Zero;
                this.RemoveAndDispose(ref this.textureForImage);

                try
                {
                    var sharingFormat = ConvertSupportedFormat(source.Description.Format);
                    // Passing the non-zero shared handle makes Direct3D 9 open the existing
                    // Direct3D 11 texture instead of allocating a new one, with the same size, one
                    // level and the mapped format.
                    var texture = new global::SharpDX.Direct3D9.Texture(
                        this.device,
                        source.Description.Width,
                        source.Description.Height,
                        1,
                        global::SharpDX.Direct3D9.Usage.RenderTarget,
                        sharingFormat,
                        global::SharpDX.Direct3D9.Pool.Default,
                        ref sharedSurfaceHandle);
                    this.textureForImage = this.ToDispose(texture);

                    using (var surface = this.textureForImage.GetSurfaceLevel(0))
                    {
                        this.textureHandleForImage = surface.NativePointer;
                    }

                    this.textureRect = new Int32Rect(0, 0, source.Description.Width, source.Description.Height);

                }
                finally
                {
                    // Runs whether or not creation succeeded, so the image is always handed the
                    // handle that is current now.
                    this.RefreshImage();
                }
            }
        }

        private void image_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            lock (this.sync)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                // An unsubscription may still be queued on the dispatcher, so events from a
                // replaced image are ignored.
                if (!ReferenceEquals(sender, this.image))
                {
                    return;
                }

                this.RefreshImage();
            }
        }

        private void SubscribeToImage()
        {
            if (this.image == null)
            {
                return;
            }

            if (this.image.CheckAccess())
            {
                this.image.IsFrontBufferAvailableChanged += this.image_IsFrontBufferAvailableChanged;
            }
            else
            {
                // Subscription posted to the dispatcher happens later, on the image current now.
                var newImage = this.image;
                newImage.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        lock (this.sync)
                        {
                            newImage.IsFrontBufferAvailableChanged += this.image_IsFrontBufferAvailableChanged;
                        }
                    }));
            }
        }

        private void UnsubscribeFromImage()
        {
            if (this.image == null)
            {
                return;
            }

            if (this.image.CheckAccess())
            {
                this.image.IsFrontBufferAvailableChanged -= this.image_IsFrontBufferAvailableChanged;
            }
            else
            {
                // Captured because the setter replaces this.image right after this call, before
                // the posted callback runs.
                var oldImage = this.image;
                oldImage.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        lock (this.sync)
                        {
                            oldImage.IsFrontBufferAvailableChanged -= this.image_IsFrontBufferAvailableChanged;
                        }
                    }));
            }
        }
    }
}
