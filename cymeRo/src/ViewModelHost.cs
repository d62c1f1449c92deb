using System;
using System.Linq;

using System.Windows.Threading;

using cymeRo.ViewModel;

using cytaRia;

sealed class ViewModelHost : IProcessorFactory
{
  private readonly Func<MainWindowViewModel> getViewModel;

  private readonly Dispatcher dispatcher;

  private MainWindowViewModel viewModel;
  private readonly object syncRoot = new object();

  public ViewModelHost(Func<MainWindowViewModel> getVM)
  {
    this.getViewModel = getVM;

    // The dispatcher is fetched once at construction, so an IAppHost must already be registered by
    // then.
    var a = ServiceLocator.GetRequiredService<IAppHost>();

    this.dispatcher = a.GetDispatcher();
  }

  /// <summary>
  /// Hands the request to the handler whose command it names, with the main window's view model, which is
  /// fetched at the first request. The lost body is rewritten from the handlers: the command names are their
  /// own (hidden) strings, and an unknown one is refused as the handlers refuse it.
  /// </summary>
  public ApiResponse CreateProcessor(CallbackArgs args)
  {
    MainWindowViewModel vm;
    lock (syncRoot)
    {
      if (viewModel == null)
        viewModel = getViewModel();
      vm = viewModel;
    }

    string command = args.GetCommandName();
    if (IsOneOf(command, 382306252, 382305899, 382304681))
      return new RecorderCommands(dispatcher, vm).CreateProcessor(args);
    if (IsOneOf(command, 382305814, 382305853))
      return new RecorderSettingsBridge(dispatcher, vm).CreateProcessor(args);
    if (IsOneOf(command, 382305860, 382305806))
      return new LiveModeToggleHandler(dispatcher, vm).CreateProcessor(args);
    if (IsOneOf(command, 382306098, 382306112, 382306170, 382305926, 382306089, 382306265, 382304692, 382304738))
      return new PlayerCommandHandler(dispatcher, vm).CreateProcessor(args);
    if (IsOneOf(command, 382306291))
      return new VideoExporter(dispatcher, vm).CreateProcessor(args);
    if (command == "listDevices")
      return new DeviceListHandler(dispatcher, vm).CreateProcessor(args);
    // Capture starts as the recorder's start with the devices the request selects (RecordingStarter, which
    // names no command of its own); the answer lists those devices as the recorder streams them.
    if (command == "startCapture")
    {
      var started = new RecordingStarter(dispatcher, vm).CreateProcessor(args);
      return started.CanContinue ? new DeviceListHandler(dispatcher, vm).CreateProcessor(args) : started;
    }
    // These handlers' commands were named only in the lost body: each is named by its handler's type.
    if (command == nameof(BackgroundEvaluator))
      return new BackgroundEvaluator(dispatcher, vm).CreateProcessor(args);
    if (command == nameof(MergeVideosHandler))
      return new MergeVideosHandler(dispatcher, vm).CreateProcessor(args);

    throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382304753));
  }

  private static bool IsOneOf(string command, params int[] commandIds)
  {
    return commandIds.Any(id => command == EncryptedResourceLoader.GetString(id));
  }
}
