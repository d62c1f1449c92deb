using System.ComponentModel;
using System.Windows.Controls;

namespace Views
{
    public sealed class PlaybackTimelineView : UserControl, System.Windows.Markup.IComponentConnector
    {
        private System.Windows.Controls.Primitives.ToggleButton toggleButton;
        private System.Windows.Controls.Slider timeSlider;
        private bool contentLoaded;
        private double? pendingTrackValue = default(double?);

        public PlaybackTimelineView() {
            this.InitializeComponent();
        }

        cymeRo.Player.ViewModel.IPlaybackController GetController() {
            var viewModel = (cymeRo.Player.ViewModel.IPlaybackController)this.DataContext;
            return viewModel;
        }

        void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs eventArgs) {
            if (eventArgs.PropertyName == StringTable.cki(-705131090))
            {
                this.Dispatcher.BeginInvoke((new System.Action(() => {
                        if (GetController() != null) {
                            timeSlider.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(OnSliderValueChanged);
                            timeSlider.Value = GetController().TimeTrackValue;
                            timeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(OnSliderValueChanged);
                        }
                        pendingTrackValue = default(double?);
                    })));
            }
        }

        void OnSliderValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> eventArgs) {
            pendingTrackValue = new double?(timeSlider.Value);
            this.Dispatcher.BeginInvoke(new System.Action(ApplyPendingTrackValue), System.Windows.Threading.DispatcherPriority.Background, new object[0]);
        }

        void ApplyPendingTrackValue() {
            if (GetController() != null && pendingTrackValue.HasValue) {
                GetController().TimeTrackValue = pendingTrackValue.Value;
            }
            pendingTrackValue = default(double?);
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (contentLoaded) {
                return ;
            }
            contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringTable.cki(-705131131), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
                case 1:
                {
                    ((PlaybackTimelineView)target).DataContextChanged += new System.Windows.DependencyPropertyChangedEventHandler((sender, args) => {
                            INotifyPropertyChanged oldValueINotify;
                            if ((oldValueINotify = args.OldValue as INotifyPropertyChanged) != null) {
                                oldValueINotify.PropertyChanged -= new PropertyChangedEventHandler(OnControllerPropertyChanged);
                            }
                            INotifyPropertyChanged newValueINotify;
                            if ((newValueINotify = args.NewValue as INotifyPropertyChanged) != null) {
                                newValueINotify.PropertyChanged += new PropertyChangedEventHandler(OnControllerPropertyChanged);
                            }
                        });
                } return;
                case 2:
                {
                    toggleButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                } return;
                case 3:
                {
                    timeSlider = ((System.Windows.Controls.Slider)(target));
                    timeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(OnSliderValueChanged);
                } return;
            }

            contentLoaded = true;
        }

    }
}
