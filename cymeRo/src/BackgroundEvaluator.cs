/*
 * Handles an API call that starts background evaluation on the active recorder. CreateProcessor
 * reads optional duration and startDelay values, then runs two steps through InvokeAll.
 * PrepareForProcessing fails when no recorder is active and otherwise switches to the background
 * stage. DoStartAction applies any given values and starts the evaluation.
 */
using System;
using System.Windows.Threading;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cymeRo.ViewModel;

internal sealed class BackgroundEvaluator : ViewModelHostBase
{
    public BackgroundEvaluator(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
        : base(dispatcher, mainWindowViewModel)
    {
    }

    /// <summary>
    /// Goes to the background stage of the active recorder, then starts the evaluation with the
    /// arguments given.
    /// </summary>
    public override ApiResponse CreateProcessor(CallbackArgs args)
    {
        // Missing arguments become an empty Arguments, so both values stay null and the view model
        // keeps its current settings.
        var arguments = args.GetArguments<Arguments>(false) ?? new Arguments();
        return InvokeAll(new Action(PrepareForProcessing), new Func<ApiResponse>(() => DoStartAction(arguments)));
    }

    private class Arguments
    {
        [Newtonsoft.Json.JsonProperty("duration")]
        public int? Duration { get; set; }
        
        [Newtonsoft.Json.JsonProperty("startDelay")]
        public int? StartDelay { get; set; }
    }

    private void PrepareForProcessing()
    {
        if (!GetViewModel().Recorder.IsActive)
        {
            throw new ApplicationException(String.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));
        }
        GetViewModel().Recorder.CurrentStage = RecorderStage.Background;
    }

    private ApiResponse DoStartAction(Arguments arguments)
    {
        int? duration = null;
        var backgroundStageViewModel = GetViewModel().Recorder.Background;
        try
        {
            duration = arguments.Duration;
            if (duration.HasValue)
            {
                backgroundStageViewModel.EvaluationDuration = duration.Value;
            }

            duration = arguments.StartDelay;
            if (duration.HasValue)
            {
                backgroundStageViewModel.EvaluationDelay = duration.Value;
            }
        }
        catch (ArgumentException e)
        {
            // A value rejected by either setter is rethrown wrapped before evaluation starts.
            ErrorHelpers.ThrowWrapped(null, e, false);
        }

        var evaluateBackgroundAsync = backgroundStageViewModel.EvaluateBackgroundAsync(true);
        
        // Only checks whether the task has already faulted when it is returned; an evaluation
        // still running is reported as Ok.
        if (!evaluateBackgroundAsync.IsFaulted)
        {
            return ApiResponse.Ok;
        }
        return ErrorHelpers.FromException(evaluateBackgroundAsync.Exception.InnerException);
    }
}
