using System;

using System.Windows.Threading;

using cymeRo.Base.VideoSource;
using cymeRo.ViewModel;
using cymeRo.Base;
using cymeRo.Base.Audio;

using cytaRia;
using zalmeRa;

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
  /// Passes itself and the args on as the call's parameters; the resulting ApiResponse is returned
  /// as is.
  /// </summary>
  public ApiResponse CreateProcessor(CallbackArgs args)
  {
    var parameters = new object[] { this, args };

    return (ApiResponse)DynamicInvoker.ffm().bii(DynamicInvoker.ffk(), "4beZDK7\\Y0", parameters);
  }

}
