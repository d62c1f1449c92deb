/*
 * Exposes a frame range as bindable Start and End values and keeps them in step with a
 * FrameRangeModel in both directions. SetModel copies the model's interval into the properties and
 * subscribes to its change event. From then on, interval changes overwrite Start and End, and
 * setting either property pushes the value, truncated to a whole frame, back into the model. With
 * no model attached, the values are reset and the change callbacks do nothing.
 */
using System.Windows;

namespace cymeRo.ViewModel
{
    public sealed class TimeTrackSelectionViewModel : DependencyObject
    {
        public static readonly DependencyProperty StartProperty =
            DependencyProperty.Register("Start", typeof(double), typeof(TimeTrackSelectionViewModel), new PropertyMetadata(OnStartPropertyChanged));

        public static readonly DependencyProperty EndProperty =
            DependencyProperty.Register("End", typeof(double), typeof(TimeTrackSelectionViewModel), new PropertyMetadata(OnEndPropertyChanged));

        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register("IsVisible", typeof(bool), typeof(TimeTrackSelectionViewModel), new PropertyMetadata(false));

        public double Start
        {
            get { return(double)GetValue(StartProperty); }
            set { SetValue(StartProperty, value); }
        }
        public double End
        {
            get { return (double)GetValue(EndProperty); }
            set { SetValue(EndProperty, value); }
        }
        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        private FrameRangeModel model;

        public void SetModel(FrameRangeModel model)
        {
            // Unsubscribing from the previous model first stops it from writing into this view
            // model after it has been replaced.
            if (this.model != null)
                this.model.RemoveIntervalChanged(model_Change);

            this.model = model;

            if (this.model != null)
            {
                // The field is already set here, so these assignments also call SetStart and
                // SetEnd on the new model with its own values.
                Start = this.model.Interval.GetStart();
                End = this.model.Interval.GetEnd();

                this.model.AddIntervalChanged(model_Change);
            }
            else
            {
                // Resets both values to the double default of 0; because the model is now null,
                // the callbacks skip the model.
                ClearValue(StartProperty);
                ClearValue(EndProperty);
            }
        }

        private void model_Change(object sender, System.EventArgs args)
        {
            Start = model.Interval.GetStart();
            End = model.Interval.GetEnd();
        }

        private static void OnStartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var vm = (TimeTrackSelectionViewModel)d;

            // The fraction is truncated toward zero before reaching the model, so frame 1234.9
            // becomes 1234.
            vm.model?.SetStart((int)(vm.Start));
        }

        private static void OnEndPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var vm = (TimeTrackSelectionViewModel)d;

            // Same truncation as Start, so 56.7 reaches the model as 56.
            vm.model?.SetEnd((int)(vm.End));
        }
    }
}
