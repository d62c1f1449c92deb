/*
 * Base for dispatcher-bound helpers: the dispatcher goes to DispatchHandlerBase, and the optional
 * main window view model is kept, possibly null, for subclasses to read through GetViewModel.
 */
using cymeRo.ViewModel;
using System.Windows.Threading;

internal abstract class ViewModelHostBase : DispatchHandlerBase
{
  #region Constructors

  protected ViewModelHostBase(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel = null)
    : base(dispatcher)
  {
    mMainWindowViewModel = mainWindowViewModel;
  }
  #endregion

  #region Methods

  protected MainWindowViewModel GetViewModel()
  {
    return mMainWindowViewModel;
  }
  #endregion

  #region Fields

  private readonly MainWindowViewModel mMainWindowViewModel;
  #endregion
}
