/*
 * Defines three calibration outcomes whose numeric values rise from Failed to Perfect, so casting
 * to int orders them by quality.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace b
{
    internal enum CalibrationQuality
    {
        Perfect = 300,
        Good = 200,
        Failed = 100,
    };
}
