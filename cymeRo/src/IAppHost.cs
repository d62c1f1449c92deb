/*
 * Gives access to the WPF application, its main window and its dispatcher.
 */
using System.Windows;
using System.Windows.Threading;

internal interface IAppHost
{
    Application GetApplication();
    Window GetMainWindow();
    Dispatcher GetDispatcher();
}
