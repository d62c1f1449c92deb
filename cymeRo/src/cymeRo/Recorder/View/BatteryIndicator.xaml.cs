/*
 * Code-behind that only loads the control's XAML. It exposes 0 and 5 as the lower and upper bounds
 * of the battery level scale.
 */
using System.Windows.Controls;

namespace cymeRo.Recorder.View
{
    /// <summary>
    /// Interaction logic for BatteryIndicator.xaml
    /// </summary>
    public partial class BatteryIndicator : UserControl
    {
        public const double MinBatteryLevel = 0;
        public const double MaxBatteryLevel = 5;

        public BatteryIndicator()
        {
            InitializeComponent();
        }
    }
}
