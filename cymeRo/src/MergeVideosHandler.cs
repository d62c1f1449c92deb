/*
 * Handles a merge command by reading input and output paths from the callback's JSON arguments
 * and, through the dispatcher, asking the home page view model to begin merging them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using cymeRo.ViewModel;
using cymeRo.HomePage.ViewModel;
using Newtonsoft.Json;

internal sealed class MergeVideosHandler : ViewModelHostBase
{
    public MergeVideosHandler(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
        : base(dispatcher, mainWindowViewModel)
    {
    }

    public override ApiResponse CreateProcessor(CallbackArgs args)
    {
        var arguments = args.GetArguments<MergeVideosArguments>(true);
        // MergeVideos is run through InvokeActionOnDispatcher, so its view model access goes
        // through the dispatcher passed to the base class.
        return InvokeActionOnDispatcher(() => MergeVideos(arguments.InputFilePaths, arguments.OutputFilePath));
    }

    private void MergeVideos(IEnumerable<String> inputFilePaths, string outputFilePath)
    {
        HomePageViewModel homePage = GetViewModel().HomePage;
        // The home page must be active; otherwise an ApplicationException carries a localized
        // message.
        if (homePage.IsActive == false)
            throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382305539)));

        homePage.BeginMergeVideos(inputFilePaths, outputFilePath);
    }

    private class MergeVideosArguments
    {
        /// <summary>
        /// JSON field names are camelCase; a missing field leaves the property null, and the null
        /// is passed on unchanged.
        /// </summary>
        [JsonProperty("inputFilePaths")]
        public string[] InputFilePaths { get; set; } = default(string[]);

        [JsonProperty("outputFilePath")]
        public string OutputFilePath { get; set; } = default(string);
    }
}
