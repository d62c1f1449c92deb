/*
 * Exposes a WPF D3DImage together with an ImageChanged event for listeners.
 */
using System;
using System.Windows.Interop;

namespace zalmeRa
{
    public interface ID3DImageContainer
    {
        D3DImage Image
        {
            get;
        }
        event EventHandler ImageChanged;
    }
}
