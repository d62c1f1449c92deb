/*
 * Handles an API command that exports a recording's colour stream to an AVI file through the
 * player's export view model. The command arguments arrive as JSON and are bound to the nested
 * argument classes. CreateExportVideo opens the recording once to read the colour stream index and
 * frame counts, then builds and validates a camera grid and a frame range from them. Finally, on
 * the dispatcher, it applies the codec and quality choices and starts the export task. Validation
 * failures are raised through ErrorHelpers with the JSON member path of the offending argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using cymeRo.Core.Player.Export;
using cymeRo.Player.ViewModel;
using cymeRo.ViewModel;
using Newtonsoft.Json;
using SharpAvi.Codecs;

internal sealed partial class VideoExporter : ViewModelHostBase
{
	/// <summary>
	/// JSON-bound request body. Only outputFilePath is required, so Json.NET rejects a request
	/// without it. Every other member stays null when absent, which lets later steps substitute
	/// defaults.
	/// </summary>
	private class ExportVideoArguments
	{
		private string _InputPath;

		private string _OutputPath;

		private ExportVideoArgumentsLayout _Layout;

		private int? _StartFrame;

		private int? _EndFrame;

		private string _Codec;

		private int? _Quality;

		[JsonProperty("inputFilePath")]
		public string InputPath
		{
			get
			{
				return _InputPath;
			}
			set
			{
				_InputPath = value;
			}
		}

		[JsonProperty("outputFilePath", Required = Required.Always)]
		public string OutputPath
		{
			get
			{
				return _OutputPath;
			}
			set
			{
				_OutputPath = value;
			}
		}

		[JsonProperty("layout")]
		public ExportVideoArgumentsLayout Layout
		{
			get
			{
				return _Layout;
			}
			set
			{
				_Layout = value;
			}
		}

		[JsonProperty("startFrame")]
		public int? StartFrame
		{
			get
			{
				return _StartFrame;
			}
			set
			{
				_StartFrame = value;
			}
		}

		[JsonProperty("endFrame")]
		public int? EndFrame
		{
			get
			{
				return _EndFrame;
			}
			set
			{
				_EndFrame = value;
			}
		}

		[JsonProperty("codec")]
		public string Codec
		{
			get
			{
				return _Codec;
			}
			set
			{
				_Codec = value;
			}
		}

		[JsonProperty("quality")]
		public int? Quality
		{
			get
			{
				return _Quality;
			}
			set
			{
				_Quality = value;
			}
		}
	}

	/// <summary>
	/// Optional grid description: an explicit camera order, plus either, both or neither of columns
	/// and rows. CreateLayout derives whichever count is missing.
	/// </summary>
	private class ExportVideoArgumentsLayout
	{
		private int[] _CameraOrder;

		private int? _Columns;

		private int? _Rows;

		[JsonProperty("cameraOrder")]
		public int[] CameraOrder
		{
			get
			{
				return _CameraOrder;
			}
			set
			{
				_CameraOrder = value;
			}
		}

		[JsonProperty("columns")]
		public int? Columns
		{
			get
			{
				return _Columns;
			}
			set
			{
				_Columns = value;
			}
		}

		[JsonProperty("rows")]
		public int? Rows
		{
			get
			{
				return _Rows;
			}
			set
			{
				_Rows = value;
			}
		}
	}

	private struct VideoInfo
	{
		/// <summary>
		/// Index of the colour stream among the recording's frame entries; it is passed to
		/// CreateLayout as its Width.
		/// </summary>
		public int ColorCameraIndex;

		/// <summary>
		/// Number of entries in the colour stream's frame list; it is passed to CreateLayout as its
		/// Height and so bounds the camera order values.
		/// </summary>
		public int FrameCount;

		/// <summary>
		/// Reader-wide frame count, used only to bound the requested frame range.
		/// </summary>
		public int TotalFrames;
	}

	public VideoExporter(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
		: base(dispatcher, mainWindowViewModel)
	{
	}

	public static bool HasKnownExtension(string InputPath)
	{
		// Case-insensitive suffix test against a single resource-held extension.
		return InputPath.EndsWith(EncryptedResourceLoader.GetString(382305180), StringComparison.InvariantCultureIgnoreCase);
	}

	private ExportViewModel GetExportViewModel()
	{
		return GetViewModel().Player.Export;
	}

	public override ApiResponse CreateProcessor(CallbackArgs Args)
	{
		// Only one command name is routed; any other name raises NotSupportedException naming the
		// command.
		if (Args.GetCommandName() == EncryptedResourceLoader.GetString(382306291))
		{
			return CreateExportVideo(Args);
		}
		throw new NotSupportedException(string.Concat(EncryptedResourceLoader.GetString(382305169), Args.GetCommandName(), EncryptedResourceLoader.GetString(382305186)));
	}

	/// <summary>
	/// Exports the colour cameras of the recording (the player's open one when the request names none) to
	/// an AVI video in the background; the recording and the arguments are checked here, the export's
	/// settings are set and the task started on the dispatcher, without the export's dialogs.
	/// </summary>
	private ApiResponse CreateExportVideo(CallbackArgs Args)
	{
		ExportVideoArguments arguments = Args.GetArguments<ExportVideoArguments>(true);
		string inputPath = arguments.InputPath ?? GetViewModel().Player.FileName;
		// The recording is opened and closed here only to read its counts; RunTask receives the
		// path again rather than the open reader.
		VideoInfo info = TryOpenKinectStudio(inputPath);
		OptionalGrid layout = CreateLayout(arguments, info.ColorCameraIndex, info.FrameCount);
		FrameRange range = GetFrameRange(arguments, info.TotalFrames);
		// Layout and range have already thrown on bad input by this point. Only the codec and
		// quality checks run on the dispatcher, because they write to the export view model ahead
		// of RunTask.
		return InvokeActionOnDispatcher(delegate
		{
			CodecSettingAndCheck(arguments);
			GetExportViewModel().RunTask(inputPath, layout, null, range, arguments.OutputPath, ExportFormat.Avi, true);
		});
	}

	private static VideoInfo TryOpenKinectStudio(string FilePath)
	{
		Stream Stream = null;
		FrameReader kinectStudioClip;
		try
		{
			Stream = File.OpenRead(FilePath);
			kinectStudioClip = new FrameReader(Stream, true);
		}
		catch (Exception ex)
		{
			// If opening or constructing the reader throws, the stream may already exist and must
			// be disposed here, because the using blocks below are never reached. The inner
			// message is appended to the wrapped exception.
			Stream?.Dispose();
			throw new ApplicationException(EncryptedResourceLoader.GetString(382305117) + ex.Message);
		}
		using (Stream)
		{
			using (kinectStudioClip)
			{
				int colorIndex = FrameExtensions.FindStreamIndex(kinectStudioClip.GetRecordingInfo(), SensorType.Color);
				// A recording without a colour stream is rejected before any counts are read.
				if (colorIndex < 0)
				{
					throw new ApplicationException(EncryptedResourceLoader.GetString(382305139));
				}
				int colorFrameCount = kinectStudioClip.GetRecordingInfo().GetFrameEntries()[colorIndex].GetFrameList().Count;
				VideoInfo info = default(VideoInfo);
				info.ColorCameraIndex = colorIndex;
				info.FrameCount = colorFrameCount;
				info.TotalFrames = kinectStudioClip.FrameCount;
				return info;
			}
		}
	}

	private static OptionalGrid CreateLayout(ExportVideoArguments Args, int Width, int Height)
	{
		ExportVideoArgumentsLayout layout = Args.Layout;
		// Camera order is validated before the column and row checks, since
		// GenerateLayoutImageRects throws its own errors first.
		IReadOnlyList<FrameSize> Rects = GenerateLayoutImageRects(Args, Width, Height).ToArray();
		// Lifted comparison on int?: a null Columns or Rows compares false and passes this check.
		if (layout != null && layout.Columns < 1)
		{
			ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.Layout.Columns), EncryptedResourceLoader.GetString(382304959));
		}
		if (layout != null && layout.Rows < 1)
		{
			ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.Layout.Rows), EncryptedResourceLoader.GetString(382305004));
		}
		// With no layout, or with neither count given, the frames are laid out as a plain
		// sequence.
		if (layout?.Rows == null && layout?.Columns == null)
		{
			return OptionalGrid.FromSequence(Rects);
		}
		if (layout.Rows == null)
		{
			// Ceiling division: 5 frames in 2 columns gives (5 + 2 - 1) / 2 = 3 rows.
			int? NumRows = (Rects.Count + layout.Columns - 1) / layout.Columns;
			return OptionalGrid.FillGrid(Rects, NumRows.Value, layout.Columns.Value);
		}
		if (layout.Columns == null)
		{
			int? NumCols = (Rects.Count + layout.Rows - 1) / layout.Rows;
			return OptionalGrid.FillGrid(Rects, layout.Rows.Value, NumCols.Value);
		}
		// When both counts are given, rows and columns are passed exactly as requested.
		return OptionalGrid.FillGrid(Rects, layout.Rows.Value, layout.Columns.Value);
	}

	private static IEnumerable<FrameSize> GenerateLayoutImageRects(ExportVideoArguments Args, int Width, int Height)
	{
		int[] CameraOrder = Args.Layout?.CameraOrder;
		// An empty or missing order falls through to every index from 0 to Height - 1, in
		// ascending order.
		if (CameraOrder != null && CameraOrder.Length != 0)
		{
			string path = ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.Layout.CameraOrder);
			if (CameraOrder.Any((int x) => x < 0))
			{
				ErrorHelpers.ThrowFormatted(path, EncryptedResourceLoader.GetString(382304796));
			}
			int outOfRange = CameraOrder.Where((int x) => x >= Height).FirstOrDefault();
			if (outOfRange != 0)
			{
				ErrorHelpers.ThrowFormatted(path, string.Format(EncryptedResourceLoader.GetString(382304842), outOfRange, Height));
			}
			// The cast to int? makes FirstOrDefault yield null when nothing repeats, so a
			// duplicated 0 stays distinguishable. For [2, 0, 2], the element at index 0 is found
			// again in the tail [0, 2], giving 2.
			int? duplicate = CameraOrder.Cast<int?>().Where((int? v, int i) => CameraOrder.Skip(i + 1).Contains(v.Value)).FirstOrDefault();
			if (duplicate.HasValue)
			{
				ErrorHelpers.ThrowFormatted(path, string.Format(EncryptedResourceLoader.GetString(382307762), duplicate));
			}
			// Each entry becomes a FrameSize with the same Width and the entry as its second
			// value, kept in the caller's order.
			return CameraOrder.Select((int i) => new FrameSize(Width, i)).ToArray();
		}
		return Enumerable.Range(0, Height).Select((int i) => new FrameSize(Width, i)).ToArray();
	}

	private static FrameRange GetFrameRange(ExportVideoArguments Args, int FrameCount)
	{
		int? startFrame = Args.StartFrame;
		int? endFrame = Args.EndFrame;
		// Lifted comparisons mean a null start or end skips its bound check. The order check below
		// fires only when both ends are set.
		if (startFrame < 0 || startFrame >= FrameCount)
		{
			ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.StartFrame), string.Format(EncryptedResourceLoader.GetString(382307826), FrameCount - 1));
		}
		if (endFrame < 0 || endFrame >= FrameCount)
		{
			ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.EndFrame), string.Format(EncryptedResourceLoader.GetString(382307826), FrameCount - 1));
		}
		if (endFrame < startFrame)
		{
			ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.EndFrame), EncryptedResourceLoader.GetString(382307618));
		}
		// Missing ends default to the full span: with FrameCount 100 and only endFrame 40, the
		// range is 0 to 40.
		return new FrameRange(startFrame ?? 0, endFrame ?? (FrameCount - 1));
	}

	private void CodecSettingAndCheck(ExportVideoArguments Args)
	{
		// A null or empty codec leaves the view model's current selection untouched.
		if (!string.IsNullOrEmpty(Args.Codec))
		{
			// Matches the request against the string form of each available codec, ignoring case.
			CodecInfo codecInfo = GetExportViewModel().AvailableCodecs.FirstOrDefault((CodecInfo i) => string.Equals(Args.Codec, i.Codec.ToString(), StringComparison.InvariantCultureIgnoreCase));
			if (codecInfo == null)
			{
				// On no match, the error lists every available codec, each formatted from its code
				// and name.
				string arg = string.Join(EncryptedResourceLoader.GetString(382314415), from i in GetExportViewModel().AvailableCodecs
					select string.Format(EncryptedResourceLoader.GetString(382305164), i.Codec, i.Name));
				ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.Codec), EncryptedResourceLoader.GetString(382307665) + arg);
			}
			GetExportViewModel().SelectedCodec = codecInfo.Codec;
		}
		if (Args.Quality.HasValue)
		{
			int quality = Args.Quality.Value;
			// Quality is accepted only from 1 to 100 inclusive; a null value keeps the view
			// model's existing CompressionQuality.
			if (quality < 1 || quality > 100)
			{
				ErrorHelpers.ThrowFormatted(ErrorHelpers.GetMemberPath(Args, (ExportVideoArguments value) => value.Quality), EncryptedResourceLoader.GetString(382307492));
			}
			GetExportViewModel().CompressionQuality = quality;
		}
	}
}
