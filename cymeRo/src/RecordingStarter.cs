using cytaRia;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using cymeRo.ViewModel;

internal sealed partial class RecordingStarter : ViewModelHostBase
{
    public RecordingStarter(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
        : base(dispatcher, mainWindowViewModel)
    {
    }

    public override ApiResponse CreateProcessor(CallbackArgs args)
    {
        // This blocks the calling thread until the async work on the dispatcher finishes. Calling
        // it from the dispatcher thread itself would deadlock.
        var task = InvokeTaskActionOnDispatcher(async () => await ProcessAsync(args));
        task.Wait();
        return task.Result;
    }

    private async Task ProcessAsync(CallbackArgs args)
    {
        // Requests are refused unless the home page is active.
        if (!GetViewModel().HomePage.IsActive)
        {
            throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(),
                EncryptedResourceLoader.GetString(382305539)));
        }
        ApplyArguments(args);
        // Files are flushed after the arguments are applied and before waiting for streaming to
        // start.
        ServiceLocator.GetRequiredService<IFileOperations>().Flush();
        await GetViewModel().Recorder.WaitTillDevicesAreStreamingAsync();
    }

    /// <summary>
    /// The devices the request selects (by their ids, in their screens' order) are the ones chosen in
    /// the home page's device list; without a selection the chosen ones stay.
    /// </summary>
    private void ApplyArguments(CallbackArgs args)
    {
        var arguments = args.GetArguments<Arguments>(false);
        if (arguments?.SelectedDevices != null)
            GetViewModel().HomePage.DevicesViewModel.EnableDevicesByIds(arguments.SelectedDevices);
    }

    private class Arguments
    {
        [global::Newtonsoft.Json.JsonProperty("selectedDevices")]
        public string[] SelectedDevices { get; set; }
    }
}
