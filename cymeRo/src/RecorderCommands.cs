/*
 * Routes remote commands, chosen by command name, to the recorder part of the main window's view
 * model, with each action run through the base class's dispatcher helpers. Going to a screen sets
 * the recorder's current stage. Starting a recording applies optional settings to the record view
 * model and starts it. Stopping ends an active recording. Command arguments are JSON bound to the
 * nested argument classes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cymeRo.ViewModel;

/// <summary>
/// Handles remote commands that control recording.
/// </summary>
internal sealed partial class RecorderCommands : ViewModelHostBase
{
	public RecorderCommands(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
		: base(dispatcher, mainWindowViewModel)
	{
	}

	public override ApiResponse CreateProcessor(CallbackArgs args)
	{
		var type = args.GetCommandName();
		if (type == EncryptedResourceLoader.GetString(382306252))
		{
			return HandleGoToScreen(args);
		}

		if (type == EncryptedResourceLoader.GetString(382305899))
		{
			return HandleStartRecording(args);
		}

		if (type == EncryptedResourceLoader.GetString(382304681))
		{
			// Blocks the calling thread on the result of the dispatched stop task.
			return InvokeTaskActionOnDispatcher(StopRecordingAsync).Result;
		}

		// Any command name not matched above is rejected.
		throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382304753));
	}

	/// <summary>
	/// The screen is named as the recorder's stage (in any case); another name is refused with the
	/// parser's message.
	/// </summary>
	private ApiResponse HandleGoToScreen(CallbackArgs args)
	{
		var arguments = args.GetArguments<GoToScreenArguments>(true);
		// Seeded with Setup so the variable is definitely assigned after the try block.
		RecorderStage stage = RecorderStage.Setup;
		try
		{
			// Enum.Parse also accepts numeric strings, so an undefined number can parse and then
			// fall through to the default case.
			stage = (RecorderStage)Enum.Parse(typeof(RecorderStage), arguments.Screen, true);
		}
		catch (ArgumentException e)
		{
			ErrorHelpers.ThrowWrapped(null, e, false);
		}

		switch (stage)
		{
			case RecorderStage.Background:
				return InvokeActionOnDispatcher(GoBackground);
			case RecorderStage.Record:
				return InvokeActionOnDispatcher(GoRecord);
			default:
				return InvokeActionOnDispatcher(GoSetup);
		}
	}

	/// <summary>
	/// Starts recording on the record stage, which an active recorder goes to first.
	/// </summary>
	private ApiResponse HandleStartRecording(CallbackArgs args)
	{
		// Absent arguments become an empty instance, so every option keeps its default.
		var arguments = args.GetArguments<StartRecordingArguments>(false) ?? new StartRecordingArguments();
		return InvokeAll(new Action(GoRecordIfActive), new Func<ApiResponse>(() => StartRecording(arguments)));
	}

	private void GoRecordIfActive()
	{
		if (!GetViewModel().Recorder.IsActive)
		{
			throw new ApplicationException(String.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));
		}

		GetViewModel().Recorder.CurrentStage = RecorderStage.Record;
	}

	private ApiResponse StartRecording(StartRecordingArguments args)
	{
		var vm = GetViewModel().Recorder.Record;
		try
		{
			// A missing delay keeps the view model's current delay.
			if (args.StartDelay.HasValue)
			{
				vm.RecordingDelay = args.StartDelay.Value;
			}

			// A null or empty path keeps the current destination file.
			if (!String.IsNullOrEmpty(args.FilePath))
			{
				vm.DestinationFileName = args.FilePath;
			}
		}
		catch (ArgumentException e)
		{
			ErrorHelpers.ThrowWrapped(null, e, false);
		}

		// The task is not awaited: only a fault already present on return is reported, so a start
		// still in progress returns Ok.
		var task = vm.StartRecordingAsync(true, args.ForceStart ?? false);
		return task.IsFaulted ? ErrorHelpers.FromException(task.Exception.InnerException) : ApiResponse.Ok;
	}

	/// <summary>
	/// Performs the same active-recorder check as GoRecordIfActive before stopping.
	/// </summary>
	private async Task StopRecordingAsync()
	{
		if (!GetViewModel().Recorder.IsActive)
		{
			throw new ApplicationException(String.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));
		}

		await GetViewModel().Recorder.Record.StopRecordingAsync(true);
	}

	private void GoSetup()
	{
		GetViewModel().Recorder.CurrentStage = RecorderStage.Setup;
	}

	private void GoBackground()
	{
		GetViewModel().Recorder.CurrentStage = RecorderStage.Background;
	}

	private void GoRecord()
	{
		GetViewModel().Recorder.CurrentStage = RecorderStage.Record;
	}

	private class GoToScreenArguments
	{
		[JsonProperty("screen", Required = Required.Always)]
		public String Screen { get; set; }
	}

	private class StartRecordingArguments
	{
		/// <summary>
		/// The nullable types tell an omitted value apart from zero or false.
		/// </summary>
		[JsonProperty("startDelay")]
		public Int32? StartDelay { get; set; }

		[JsonProperty("filePath")]
		public String FilePath { get; set; }

		[JsonProperty("forceStart")]
		public Boolean? ForceStart { get; set; }
	}
}
