/*
 * Handles two commands, chosen by comparing the command name with two resource strings, that enter
 * or exit live mode on the recorder view model. Each command is built as an array of delegates
 * passed to InvokeAll: the recorder is first switched to its Record stage, entering also checks
 * preconditions, and a final step returns the ApiResponse. The void steps report failure by
 * throwing ApplicationException, while the final steps return failing responses.
 */
using System;
using System.Windows.Threading;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cymeRo.ViewModel;

internal sealed class LiveModeToggleHandler : ViewModelHostBase
{
    public LiveModeToggleHandler(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
        : base(dispatcher, mainWindowViewModel)
    {
    }

    public override ApiResponse CreateProcessor(CallbackArgs args)
    {
        string actionName = args.GetCommandName();
        if (actionName == EncryptedResourceLoader.GetString(382305860))
            return BeginEnterLiveMode();

        if (actionName == EncryptedResourceLoader.GetString(382305806))
            return BeginExitLiveMode();

        // Any other command name is rejected with an exception.
        throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382304753));
    }

    ApiResponse BeginEnterLiveMode()
    {
        // The stage switch comes first, the precondition check second and the response-producing
        // step last.
        var steps = new Delegate[3];
        steps[0] = new Action(EnterRecordingMode);
        steps[1] = new Action(VerifyCanEnterLiveMode);
        steps[2] = new Func<ApiResponse>(EnterLiveMode);
        return InvokeAll(steps);
    }

    void VerifyCanEnterLiveMode()
    {
        // Being already in live mode is an error, and a non-empty disable reason is thrown as the
        // exception message itself.
        if (GetViewModel().Recorder.Record.LiveMode != null)
            throw new ApplicationException(EncryptedResourceLoader.GetString(382304539));

        if (!string.IsNullOrEmpty(GetViewModel().Recorder.Record.EnterLiveModeDisableReason))
        {
            throw new ApplicationException(GetViewModel().Recorder.Record.EnterLiveModeDisableReason);
        }
    }

    ApiResponse BeginExitLiveMode()
    {
        var steps = new Delegate[2];
        steps[0] = new Action(EnterRecordingMode);
        steps[1] = new Func<ApiResponse>(ExitLiveMode);
        return InvokeAll(steps);
    }

    void EnterRecordingMode()
    {
        // An inactive recorder throws before the stage is changed, so CurrentStage is only set
        // when the recorder is active.
        if (GetViewModel().Recorder.IsActive == false)
            throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));

        GetViewModel().Recorder.CurrentStage = RecorderStage.Record;
    }

    ApiResponse EnterLiveMode()
    {
        // A refusal from the record view model becomes BreakAsFail without a message, unlike
        // ExitLiveMode's not-in-live-mode case, which carries one.
        if (GetViewModel().Recorder.Record.EnterLiveMode() == false)
            return ApiResponse.BreakAsFail;
        else
            return ApiResponse.BreakAsSucceed;
    }

    ApiResponse ExitLiveMode()
    {
        // Exiting while not in live mode returns a failure with a message instead of throwing.
        if (GetViewModel().Recorder.Record.LiveMode == null)
            return ApiResponse.BreakAsFailWith(EncryptedResourceLoader.GetString(382304544));

        GetViewModel().Recorder.Record.LiveMode.ExitMode(true);

        return ApiResponse.BreakAsSucceed;
    }
}
