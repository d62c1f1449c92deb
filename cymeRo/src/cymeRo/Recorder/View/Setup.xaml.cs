/*
 * Connects a drag-to-swap helper on the video panel to the SetupStageViewModel held in
 * DataContext. On each DataContext change, the PropertyChanged subscription moves from the old
 * view model to the new one, and the helper's IsEnabled follows CanDragVideoScreens. A completed
 * drop goes to DropVideoScreen, and full-screen deactivation calls ExitFullScreen.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using zensaNix.VideoPanel;
using cytaRia;
using cymeRo.Recorder.ViewModel;
using zensaNix;
using Views;

namespace cymeRo.Recorder.View
{
    /// <summary>
    /// Interaction logic for Setup.xaml
    /// </summary>
    public partial class Setup : UserControl
    {
        /// <summary>
        /// Обработчик для обслуживания переноса камер между экранами
        /// </summary>
        private readonly ScreenSelector screenDragHandler;

        public Setup()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because videoPanel and Resources are populated only
            // by it.
            screenDragHandler = ScreenSelector.Attach(videoPanel, Resources);
            screenDragHandler.AddSelectionCompleted(screenDragHandler_ScreenDropped);
            DataContextChanged += Setup_DataContextChanged;
        }

        private SetupStageViewModel? ViewModel => (SetupStageViewModel?)DataContext;

        /// <summary>
        /// Unsubscribing the old view model stops it from toggling this view. A DataContext that is
        /// not a SetupStageViewModel or null makes these casts throw.
        /// </summary>
        private void Setup_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetupStageViewModel? oldViewModel = (SetupStageViewModel?)e.OldValue;
            if (oldViewModel != null)
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            SetupStageViewModel? svm = (SetupStageViewModel?)e.NewValue;
            if (svm != null)
            {
                svm.PropertyChanged += ViewModel_PropertyChanged;
                UpdateScreenDragHandler();
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SetupStageViewModel.CanDragVideoScreens))
                UpdateScreenDragHandler();
        }

        private void screenDragHandler_ScreenDropped(object? sender, ScreenChangedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.DropVideoScreen(e.GetSourceScreen(), e.GetTargetScreen());
        }

        private void UpdateScreenDragHandler()
        {
            // The ViewModel is non-null here because this runs only after a non-null view model is
            // assigned and subscribed.
            screenDragHandler.IsEnabled = ViewModel!.CanDragVideoScreens;
        }

        private void videoPanel_FullScreenWindowDeactivated(object sender, EventArgs e)
        {
            ViewModel?.ExitFullScreen();
        }
    }
}
