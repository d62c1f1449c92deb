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
    if (IsOneOf(command, 382306291))
      return new VideoExporter(dispatcher, vm).CreateProcessor(args);
    // This handler's command was named only in the lost body: it is named by its handler's type.
    if (command == nameof(BackgroundEvaluator))
      return new BackgroundEvaluator(dispatcher, vm).CreateProcessor(args);

    throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382304753));
  }

  private static bool IsOneOf(string command, params int[] commandIds)
  {
    return commandIds.Any(id => command == EncryptedResourceLoader.GetString(id));
  }
}
