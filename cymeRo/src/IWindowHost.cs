/*
 * Exposes a WPF window.
 */
using System.Windows;

internal interface IWindowHost
{
    Window GetWindow();
}
