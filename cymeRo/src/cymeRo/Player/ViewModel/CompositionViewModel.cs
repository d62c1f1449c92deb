/*
 * Arranges the video channels of an input file into a grid of rows and columns for a WPF panel,
 * and shows a scaled preview of one composed frame. Assigning Layout copies its channel count, row
 * and column counts and header into dependency properties, then refreshes the preview. Editing
 * RowCount or ColumnCount derives the other dimension and assigns a refilled grid back to Layout.
 * A refresh runs on a background task that holds the lock on the shared VideoFileReader, opens the
 * file, seeks to the current frame and blocks until the first bitmap arrives. The bytes, or an
 * error message, return as a factory that is invoked on the dispatcher thread to build the image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using cytaRia.Imaging;
using cymeRo.Base;
using zensaNix;
using static System.FormattableString;
using BitmapInfo = cytaRia.Imaging.BitmapInfo;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace cymeRo.Player.ViewModel
{
	internal sealed class CompositionViewModel : DependencyObject, IDisposable
	{
		/// <summary>
		/// Filled with the row count, then the column count, so 2 rows by 3 columns gives
		/// "Composition [2x3]"; the registered default uses 0 and 0.
		/// </summary>
		private const string HEADER_FORMAT = "Composition [{0}x{1}]";
		/// <summary>
		/// Preview bounds in device-independent units, used both for scaling bitmaps and for
		/// trimming error text.
		/// </summary>
		private const double PREVIEW_IMAGE_MAX_HEIGHT = 200;
		private const double PREVIEW_IMAGE_MAX_WIDTH = 300;

		/// <summary>
		/// Read only when a refresh starts, so each preview shows the frame index current at that
		/// moment.
		/// </summary>
		private readonly IFrameIndexProvider frameIndexProvider;
		/// <summary>
		/// Also the lock object, so preview builds and Dispose in this class never use the reader
		/// at the same time.
		/// </summary>
		private readonly VideoFileReader videoChannelProvider;

		private string inputFilePath;
		/// <summary>
		/// True while the Layout setter writes RowCount and ColumnCount, so their change callbacks
		/// do not rebuild the grid being applied.
		/// </summary>
		private bool isSettingLayout;
		private OptionalGrid layout;

		public CompositionViewModel(IFrameIndexProvider frameIndexProvider, VideoFileReader
			videoChannelProvider)
		{
			this.frameIndexProvider = frameIndexProvider;
			this.videoChannelProvider = videoChannelProvider;
		}

		/// <summary>Gets value which indicates whether the composition is allowed.</summary>
		private static readonly DependencyPropertyKey IsEnabledPropertyKey = RegisterReadOnlyProperty(nameof(IsEnabled),
			typeof(bool), false);

		/// <summary>Identifies the <see cref="IsEnabled"/> dependency property.</summary>
		public static readonly DependencyProperty IsEnabledProperty = IsEnabledPropertyKey.DependencyProperty;

		/// <summary>Gets the maximum size of the dimension.</summary>
		private static readonly DependencyPropertyKey DimensionSizeMaximumPropertyKey = RegisterReadOnlyProperty(
			nameof(DimensionSizeMaximum), typeof(int), 1);

		/// <summary>Identifies the <see cref="DimensionSizeMaximum"/> dependency property.</summary>
		public static readonly DependencyProperty DimensionSizeMaximumProperty =
			DimensionSizeMaximumPropertyKey.DependencyProperty;

		/// <summary>Gets the preview image.</summary>
		private static readonly DependencyPropertyKey PreviewImagePropertyKey = RegisterReadOnlyProperty(
			nameof(PreviewImage), typeof(ImageSource), null);

		/// <summary>Identifies the <see cref="PreviewImage"/> dependency property.</summary>
		public static readonly DependencyProperty PreviewImageProperty = PreviewImagePropertyKey.DependencyProperty;

		/// <summary>Gets the header.</summary>
		private static readonly DependencyPropertyKey HeaderPropertyKey = RegisterReadOnlyProperty(nameof(Header),
			typeof(string), string.Format(HEADER_FORMAT, 0, 0));

		/// <summary>Identifies the <see cref="Header"/> dependency property.</summary>
		private static readonly DependencyProperty HeaderProperty = HeaderPropertyKey.DependencyProperty;

		/// <summary>Gets or sets number of rows.</summary>
		public static readonly DependencyProperty RowCountProperty =
			RegisterDimensionSizeProperty(nameof(RowCount));

		/// <summary>Gets or sets number of columns.</summary>
		public static readonly DependencyProperty ColumnCountProperty =
			RegisterDimensionSizeProperty(nameof(ColumnCount));

		/// <summary>
		/// Only the returned key can set the value, so bindings can read these properties but only
		/// this class can write them.
		/// </summary>
		private static DependencyPropertyKey RegisterReadOnlyProperty(string propertyName,
			Type propertyType,
			object defaultValue) =>
			DependencyProperty.RegisterReadOnly(propertyName,
				propertyType,
				typeof(CompositionViewModel),
				new PropertyMetadata(defaultValue));

		/// <summary>
		/// Both counts default to 1, and every change is routed through DimensionSize_Changed.
		/// </summary>
		private static DependencyProperty RegisterDimensionSizeProperty(string propertyName) =>
			DependencyProperty.Register(propertyName,
				typeof(int),
				typeof(CompositionViewModel),
				new PropertyMetadata(1, DimensionSize_Changed));

		/// <summary>Gets value which indicates whether the composition is allowed.</summary>
		public bool IsEnabled
		{
			get => (bool)GetValue(IsEnabledProperty);
			private set => SetValue(IsEnabledPropertyKey, value);
		}

		/// <summary>Gets the maximum size of the dimension.</summary>
		public int DimensionSizeMaximum
		{
			get => (int)GetValue(DimensionSizeMaximumProperty);
			private set => SetValue(DimensionSizeMaximumPropertyKey, value);
		}

		/// <summary>Gets the preview image.</summary>
		public ImageSource PreviewImage
		{
			get => (ImageSource)GetValue(PreviewImageProperty);
			private set => SetValue(PreviewImagePropertyKey, value);
		}

		/// <summary>Gets the header.</summary>
		public string Header
		{
			get => (string)GetValue(HeaderProperty);
			private set => SetValue(HeaderPropertyKey, value);
		}

		/// <summary>Occurs when the value of size dimension changed.</summary>
		private static void DimensionSize_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((CompositionViewModel)sender).SetDimensionSize(args.Property, (int)args.NewValue);
		}

		/// <summary>Sets number of rows or columns.</summary>
		private void SetDimensionSize(DependencyProperty firstDimensionSizeProperty, int firstDimensionSize)
		{
			// Skips changes made by the Layout setter itself; otherwise its RowCount write would
			// rebuild the grid partway through the update.
			if (isSettingLayout)
				return;

			var currentLayout = layout;
			if (currentLayout == null)
				return;

			var channels = currentLayout.ToArray();
			// The edited size is kept, and the other size is derived from the channel count with
			// OptionalGrid.CeilingDivide.
			var secondDimensionSize = OptionalGrid.CeilingDivide(channels.Length, firstDimensionSize);

			int rowCount;
			int columnCount;
			// The property that changed decides which dimension is fixed; any other property
			// throws.
			if (firstDimensionSizeProperty == RowCountProperty)
			{
				rowCount = firstDimensionSize;
				columnCount = secondDimensionSize;
			}
											  else if (firstDimensionSizeProperty == ColumnCountProperty)
													 {
														 rowCount = secondDimensionSize;
					 columnCount = firstDimensionSize;
				 }
				 else
					 throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
															"Unknown dependency property [{0}]." , firstDimensionSizeProperty));

			// Goes through the Layout setter, which writes the new counts back and refreshes the
			// preview; the nested count writes are ignored because of isSettingLayout.
			Layout = OptionalGrid.FillGrid(channels, rowCount, columnCount);
		}

		/// <summary>Gets or sets number of rows.</summary>
		public int RowCount
		{
			get => (int)GetValue(RowCountProperty);
			set => SetValue(RowCountProperty, value);
		}

		/// <summary>Gets or sets number of columns.</summary>
		public int ColumnCount
		{
			get => (int)GetValue(ColumnCountProperty);
			set => SetValue(ColumnCountProperty, value);
		}

		/// <summary>Changes the input file.</summary>
		public void ChangeInputFile(string filePath)
		{
			inputFilePath = filePath;
			UpdatePreviewImage();
		}

		/// <summary>Releases all used resources.</summary>
		public void Dispose()
		{
			// Waits for a running build to leave its locked section before the reader is disposed.
			lock (videoChannelProvider)
				videoChannelProvider.Dispose();
		}

		public OptionalGrid Layout
		{
			get => layout;
			set
			{
				layout = value;
				// The finally block clears this flag even if a property write throws.
				isSettingLayout = true;
				try
				{
					if (layout == null)
					{
						// Restores the registered defaults: the panel is disabled, the maximum and
						// both counts are 1, and the header is "Composition [0x0]".
						ClearValue(IsEnabledPropertyKey);
						ClearValue(DimensionSizeMaximumPropertyKey);
						ClearValue(RowCountProperty);
						ClearValue(ColumnCountProperty);
						ClearValue(HeaderPropertyKey);
					}
					else
					{
						var channelCount = layout.Count();
						DimensionSizeMaximum = channelCount;
						RowCount = layout.GetRowCount();
						ColumnCount = layout.GetColumnCount();
						// A single channel has no other arrangement, so composition is enabled
						// only for two or more channels.
						IsEnabled = channelCount > 1;
						Header = string.Format(CultureInfo.CurrentCulture, CompositionViewModel.HEADER_FORMAT,
							layout.GetRowCount(), layout.GetColumnCount());
					}
				}
				finally
				{
					isSettingLayout = false;
				}

				UpdatePreviewImage();
			}
		}

		/// <summary>
		/// The old preview is cleared at once, and the path, layout and frame index are captured
		/// when the call is made. Nothing cancels an earlier call, so when refreshes overlap, the
		/// one that finishes last sets the image.
		/// </summary>
		private async void UpdatePreviewImage()
		{
			PreviewImage = null;
			var imageSourceFactory = await CompositionViewModel.ImageSourceFactoryAsyncBuilder
				.BuildAsync(videoChannelProvider,
					inputFilePath,
					layout,
					frameIndexProvider.FrameIndex);
			// WPF image objects belong to the thread that creates them, so the factory is run on
			// the dispatcher thread that owns PreviewImage.
			await Dispatcher.BeginInvoke(new Action<CompositionViewModel.IImageSourceFactory>(UpdatePreviewImage), imageSourceFactory);
		}

		/// <summary>
		/// If the factory is null or throws, for example on an unsupported pixel format, the
		/// preview is left empty.
		/// </summary>
		private void UpdatePreviewImage(CompositionViewModel.IImageSourceFactory imageSourceFactory)
		{
			ImageSource previewImage = null;
			if (imageSourceFactory != null)
			{
				try
				{
					previewImage = imageSourceFactory.CreateImageSource();
				}
				catch (Exception)
				{
				}
			}

			PreviewImage = previewImage;
		}

		private interface IImageSourceFactory
		{
			ImageSource CreateImageSource();
		}

		/// <summary>
		/// Keeps only the bytes of the first bitmap it receives, and releases its semaphore once so
		/// that GetImageSourceFactory can return.
		/// </summary>
		private sealed class BitmapRenderer : IBitmapSink

			, IFrameSink, IDisposable
		{
			/// <summary>Describes the captured bitmap held in the byte buffer.</summary>
			private readonly BitmapInfo bitmapInfo;

			/// <summary>Byte buffer.</summary>
			private byte[] bytes;

			private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);

			/// <summary>Locker for thread-safety byte buffer permission.</summary>
			private object syncObject = new object();

			public BitmapRenderer(BitmapInfo bitmapInfo)
			{
				this.bitmapInfo = bitmapInfo;
			}

			void IBitmapSink.Submit(IBitmapInfoProvider image)
			{
				lock (syncObject)
				{
					if (bytes != null)
						return;
				}

				// Copy from buffer without locker
				byte[] buffer = null;
				// The bytes are cloned so the stored buffer stays valid after the callback
				// returns. The copy runs outside the lock so a slow copy does not hold it.
				image.Subscribe(bytes => { buffer = (byte[])bytes.Clone(); });

				lock (syncObject)
				{
					// Checked again because another Submit may have stored its buffer during the
					// copy; only the first buffer is kept, so the semaphore (maximum count one) is
					// released only once.
					if (bytes != null)
						return;

					bytes = buffer;

					semaphore.Release();
				}
			}

			public BitmapSourceFactory GetImageSourceFactory()
			{
				// Blocks the build thread until Submit has stored the first frame.
				semaphore.Wait();
				{
					return new BitmapSourceFactory(bitmapInfo, bytes);
				}
			}

			public void Dispose()
			{
				semaphore.Dispose();
			}
		}

		private sealed class BitmapRendererFactory : IBitmapLoader, IDisposable
		{
			private BitmapRenderer createdRenderer;
			private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);
			private readonly object syncObject = new Object();

			/// <summary>
			/// The renderer is assigned before the semaphore is released, so a thread woken in
			/// GetCreatedRenderer reads the new renderer.
			/// </summary>
			IBitmapSink IBitmapLoader.LoadBitmap(BitmapInfo bitmapInfo, string channelKind)
			{
				lock (syncObject)
				{
					createdRenderer = new BitmapRenderer(bitmapInfo);
					semaphore.Release();
				}

				return createdRenderer;
			}

			public BitmapRenderer GetCreatedRenderer()
			{
				semaphore.Wait();
				return createdRenderer;
			}

			public void Dispose()
			{
				semaphore.Dispose();
			}
		}

		private sealed class BitmapSourceFactory : IImageSourceFactory
		{
			private readonly BitmapInfo bitmapInfo;
			private readonly byte[] bytes;

			public BitmapSourceFactory(BitmapInfo bitmapInfo, byte[] bytes)
			{
				this.bitmapInfo = bitmapInfo;
				this.bytes = bytes;
			}

			/// <summary>
			/// Scales the bitmap down evenly to fit within 300 by 200, using the smaller of the two
			/// ratios. For example, a 1200 by 200 bitmap gives ratios 0.25 and 1, so 0.25 is used
			/// and the result is 300 by 50.
			/// </summary>
			public ImageSource CreateImageSource()
			{
				var bitmapSource = CreateBitmapSource();
				if (bitmapSource.Width <= PREVIEW_IMAGE_MAX_WIDTH && bitmapSource.Height <= PREVIEW_IMAGE_MAX_HEIGHT)
				{
					return bitmapSource;
				}

				// A zero dimension uses ratio 1 instead of dividing by zero, so the other
				// dimension decides the scale.
				var widthRatio = bitmapSource.Width == 0d ? 1d : PREVIEW_IMAGE_MAX_WIDTH / bitmapSource.Width;
				var heightRatio = bitmapSource.Height == 0d ? 1d : PREVIEW_IMAGE_MAX_HEIGHT / bitmapSource.Height;
				var ratio = Math.Min(widthRatio, heightRatio);

				var transform = new ScaleTransform(ratio, ratio);
				var translatedBitmapSource = new TransformedBitmap(bitmapSource, transform);

				return translatedBitmapSource;
			}

			private BitmapSource CreateBitmapSource()
			{
				// At 96 dots per inch the bitmap's Width and Height equal its pixel counts, which
				// are what the preview limits are compared against.
				const double DEFAULT_DOTS_PER_INCH = 96;

				var width = bitmapInfo.Width;
				var height = bitmapInfo.Height;
				var dpiX = DEFAULT_DOTS_PER_INCH;
				var dpiY = DEFAULT_DOTS_PER_INCH;
				var pixelFormat = BitmapSourceFactory.ConvertFormat(bitmapInfo.Format);
				var palette = null as System.Windows.Media.Imaging.BitmapPalette;
				var pixels = bytes;
				var stride = bitmapInfo.Stride;
				var bitmapSource =
					BitmapSource.Create(width, height, dpiX, dpiY, pixelFormat, palette, pixels, stride);

				return bitmapSource;
			}

			[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
				Justification = "Exception is unexpected.")]
			private static System.Windows.Media.PixelFormat ConvertFormat(cytaRia.Imaging.BitmapFormat fmt)
			{
				// Any format not listed throws NotSupportedException; UpdatePreviewImage catches
				// it and leaves the preview empty.
				switch (fmt)
				{
					case BitmapFormat.Bgr24:
						return System.Windows.Media.PixelFormats.Bgr24;
					case BitmapFormat.Bgra32:
						return System.Windows.Media.PixelFormats.Bgr32;
					case BitmapFormat.Gray16:
						return System.Windows.Media.PixelFormats.Gray16;
					case BitmapFormat.Rgb24:
						return System.Windows.Media.PixelFormats.Rgb24;
					default:
						throw new NotSupportedException();
				}
			}
		}

		private sealed class ErrorMessageImageSourceFactory : IImageSourceFactory
		{
			private readonly string errorMessage;

			public ErrorMessageImageSourceFactory(string errorMessage)
			{
				this.errorMessage = string.Format(CultureInfo.InvariantCulture, "Error: {0}", errorMessage);
			}

			public ImageSource CreateImageSource()
			{
				var typeface = new Typeface(SystemFonts.CaptionFontFamily, SystemFonts.CaptionFontStyle,
					SystemFonts.CaptionFontWeight, FontStretches.Normal);
				// Red text in the caption font, wrapped and trimmed with an ellipsis to fit the
				// preview bounds; DpiHelper.WidthToDevice(1) supplies the pixels-per-dip argument.
				var formattedText =
					new FormattedText(errorMessage, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight
						, typeface
						, SystemFonts.CaptionFontSize
						, System.Windows.Media.Brushes.Red
						, DpiHelper.WidthToDevice(1))
				{
					MaxTextWidth = PREVIEW_IMAGE_MAX_WIDTH,
					MaxTextHeight = PREVIEW_IMAGE_MAX_HEIGHT,
					Trimming = TextTrimming.CharacterEllipsis
				};

				var drawingVisual = new DrawingVisual();
				using (var drawingContext = drawingVisual.RenderOpen())
				{
					drawingContext.DrawText(formattedText, default(Point));
				}

				var imageSource = new DrawingImage(drawingVisual.Drawing);
				return imageSource;
			}
		}

		private sealed class ImageSourceFactoryAsyncBuilder
		{
			private readonly VideoFileReader videoChannelProvider;
			private readonly string filePath;
			private readonly OptionalGrid layout;
			private readonly int frameIndex;

			private ImageSourceFactoryAsyncBuilder(
				VideoFileReader videoChannelProvider,
				string filePath,
				OptionalGrid layout,
				int frameIndex)
			{
				this.videoChannelProvider = videoChannelProvider;
				this.filePath = filePath;
				this.layout = layout;
				this.frameIndex = frameIndex;
			}

			public static async Task<IImageSourceFactory> BuildAsync(VideoFileReader videoChannelProvider,
				string filePath
				, OptionalGrid layout
				, int frameIndex)
			{
				var builder = new ImageSourceFactoryAsyncBuilder(videoChannelProvider, filePath, layout
					, frameIndex);
				// LongRunning asks for a dedicated thread, since this work blocks on the reader's
				// lock and on semaphores.
				var imageSourceFactory = await Task.Factory.StartNew<IImageSourceFactory>(builder.StartBuildPreviewImage, TaskCreationOptions.LongRunning);
				return imageSourceFactory;
			}

			private IImageSourceFactory StartBuildPreviewImage()
			{
				try
				{
					// Monitor.Enter with lockWasTaken lets the finally block release the lock only
					// if it was actually taken.
					var @lock = this.videoChannelProvider;
					var lockWasTaken = false;
					try
					{
						Monitor.Enter(@lock, ref lockWasTaken);
						// The file is opened before the layout check, so a new input file is
						// opened even when there is no layout.
						if (videoChannelProvider.GetPath() != filePath)
							videoChannelProvider.Open(filePath);

						if (layout == null)
						{
							return null;
						}

						videoChannelProvider.FrameIndex = frameIndex;

						var renderers = videoChannelProvider.GetFrames();
						if (renderers == null)
						{
							return null;
						}

						if (!CheckLayout(renderers))
						{
							return null;
						}

						using (var rendererFactory = new BitmapRendererFactory())
						using (var session = CaptureBuilder.CreateSource(renderers, layout, rendererFactory))
						{
							// After the session is released, the thread waits first for the
							// session to request a renderer, then for that renderer's first
							// bitmap. The renderer can then be disposed because the returned
							// factory already holds the bytes.
							session.Release();
							using (var renderer = rendererFactory.GetCreatedRenderer())
							{
								var imageSourceFactory = renderer.GetImageSourceFactory();
								return imageSourceFactory;
							}
						}
					}
					finally
					{
						if (lockWasTaken)
							Monitor.Exit(@lock);
					}
				}
				catch (Exception ex)
				{
					// Any failure while opening or capturing is shown as an error-text preview
					// instead of reaching the async void caller.
					return new ErrorMessageImageSourceFactory(ex.Message);
				}
			}

			/// <summary>
			/// Each layout entry must match exactly one channel, comparing the entry's Width() and
			/// Height() with the channel's GetVendorId() and GetProductId(). If there is no match,
			/// the method returns false. If there is more than one, SingleOrDefault throws, and the
			/// caller reports that as an error image.
			/// </summary>
			private bool CheckLayout(IEnumerable<DeviceSource> channels)
			{
				foreach (var channelInfo in layout)
				{
					if (channels.SingleOrDefault(c => c.GetVendorId() == channelInfo.Width() && c.GetProductId() == channelInfo.Height()) != null) continue;

					return false;
				}

				return true;
			}
		}
	}
}
