using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using cymeRo.Recorder.ViewModel;

/// <summary>
/// Handles remote commands that control recording.
/// </summary>
internal sealed partial class RecorderCommands : ViewModelHostBase
{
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
			return InvokeTaskActionOnDispatcher(StopRecordingAsync).Result;
		}

		throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382304753));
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
			if (args.StartDelay.HasValue)
			{
				vm.RecordingDelay = args.StartDelay.Value;
			}

			if (!String.IsNullOrEmpty(args.FilePath))
			{
				vm.DestinationFileName = args.FilePath;
			}
		}
		catch (ArgumentException e)
		{
			ErrorHelpers.ThrowWrapped(null, e, false);
		}

		var task = vm.StartRecordingAsync(true, args.ForceStart ?? false);
		return task.IsFaulted ? ErrorHelpers.FromException(task.Exception.InnerException) : ApiResponse.Ok;
	}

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
		[JsonProperty("startDelay")]
		public Int32? StartDelay { get; set; }

		[JsonProperty("filePath")]
		public String FilePath { get; set; }

		[JsonProperty("forceStart")]
		public Boolean? ForceStart { get; set; }
	}
}
