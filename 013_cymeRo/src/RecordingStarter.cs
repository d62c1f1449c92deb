using cytaRia;
using System;
using System.Threading.Tasks;

internal sealed partial class RecordingStarter : ViewModelHostBase
{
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

    private class Arguments
    {
        [global::Newtonsoft.Json.JsonProperty("selectedDevices")]
        public string[] SelectedDevices { get; set; }
    }
}
