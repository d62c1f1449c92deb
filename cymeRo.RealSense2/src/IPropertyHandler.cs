/*
 * Interface to check, read and write one untyped property value.
 */
using cymeRo.Base;
using Intel.RealSense;
using System.Windows;

namespace cymeRo.RealSense2
{
    interface IPropertyHandler
    {
        bool IsEnabled();
        object GetValue();
        bool SetValue(object value);
    }
}
