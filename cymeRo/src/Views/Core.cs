/*
 * WPF code-behind for several views: a toolbar control with a bool dependency property that
 * defaults to true; a calibration wizard window that starts its view model when it loads and
 * closes when that view model raises Cancel; an empty placeholder control; a text control whose
 * XAML content goes into an inner text block and which hides itself when clicked; a read-only
 * snapshot of a video source provider's status for binding; and a results window that can refuse
 * to close. Both windows reach their view models only through DataContext.
 */
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.ViewModel;
using zensaNix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Views
{
    public sealed partial class ToolbarView : UserControl
    {
        /// <summary>
        /// Registered with a default of true, so the toolbar shows unless a binding or setter turns
        /// it off.
        /// </summary>
        public static readonly DependencyProperty ShowToolbarProperty = DependencyProperty.Register(StringTable.cki(-705113075), typeof(bool), typeof(ToolbarView), new PropertyMetadata(true));

        public ToolbarView()
        {
            InitializeComponent();
        }

        public bool ShowToolbar
        {
            get { return (bool)GetValue(ShowToolbarProperty); }
            set { SetValue(ShowToolbarProperty, value); }
        }
    }

    [ViewModelBinding(typeof(CalibrationWizardViewModel))]
    public sealed partial class CalibrationWizardWindow : Window
    {
        public CalibrationWizardWindow()
        {
            InitializeComponent();
        }

        private CalibrationWizardViewModel ViewModel
        {
            get { return DataContext as CalibrationWizardViewModel; }
        }

        /// <summary>
        /// The view model runs only if DataContext already holds a CalibrationWizardViewModel when
        /// the window loads; a view model assigned later is not run by this handler.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.Run();
            }
        }

        /// <summary>
        /// Moves the Cancel subscription from the old view model to the new one. A replaced view
        /// model can then no longer close this window, and it no longer holds a delegate to it.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CalibrationWizardViewModel oldViewModel = e.OldValue as CalibrationWizardViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.Cancel -= OnViewModelCancel;
            }

            CalibrationWizardViewModel newViewModel = e.NewValue as CalibrationWizardViewModel;
            if (newViewModel != null)
            {
                newViewModel.Cancel += OnViewModelCancel;
            }
        }

        private void OnViewModelCancel(object sender, EventArgs e)
        {
            Close();
        }
    }

    public sealed partial class BlankView : UserControl
    {
        public BlankView()
        {
            InitializeComponent();
        }
    }

    [ContentProperty("TextInlines")]
    public sealed partial class InlineTextControl : UserControl
    {
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(StringTable.cki(-705113311), typeof(ImageSource), typeof(InlineTextControl));

        public InlineTextControl()
        {
            InitializeComponent();
            // Any left click collapses the control. It then takes no layout space and gets no
            // further clicks until Visibility is set back.
            MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
            {
                Visibility = Visibility.Collapsed;
            };
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public InlineCollection TextInlines
        {
            // Returns the inner text block's live collection, so inlines given as XAML content are
            // added straight to textBlock; the property has no setter, hence content
            // serialization.
            get { return textBlock.Inlines; }
        }
    }

    internal sealed class ProviderStatusItem
    {
        /// <summary>
        /// Flags come only from provider.Status. For example, UpdateRequired sets IsInstallable,
        /// IsActive and IsPending but not HasError, so the message, items and link are copied and
        /// ErrorMessage stays null. Error sets IsInstallable and HasError, so the message goes to
        /// ErrorMessage. NotSupported is the only status that clears IsActive.
        /// </summary>
        public static ProviderStatusItem FromProvider(IVideoSourceProvider provider)
        {
            ProviderStatusItem item = new ProviderStatusItem();
            item.Name = provider.Name;
            item.Status = provider.Status.GetDescription();
            item.IsInstallable = new[] { ProviderStatus.Error, ProviderStatus.UpdateRequired }.Contains(provider.Status);
            item.IsActive = provider.Status != ProviderStatus.NotSupported;
            item.IsPending = new[] { ProviderStatus.RuntimeMissing, ProviderStatus.UpdateRequired, ProviderStatus.NotInstalled }.Contains(provider.Status);
            item.HasError = provider.Status == ProviderStatus.Error;
            // The pending statuses and Error do not overlap, so StatusMessage and ErrorMessage are
            // never both set.
            if (item.IsPending)
            {
                item.StatusMessage = provider.StatusMessage;
                item.InstallationItems = provider.InstallationItems;
                item.DownloadLink = provider.DownloadLink;
            }
            if (item.HasError)
            {
                item.ErrorMessage = provider.StatusMessage;
            }
            return item;
        }

        public string Name { get; private set; }

        public string Status { get; private set; }

        public bool IsInstallable { get; private set; }

        public bool IsActive { get; private set; }

        public bool IsPending { get; private set; }

        public string StatusMessage { get; private set; }

        public IEnumerable<string> InstallationItems { get; private set; }

        /// <summary>
        /// Returns false rather than throwing when no items were copied, as for every status that
        /// is not pending.
        /// </summary>
        public bool HasInstallationItems
        {
            get
            {
                if (InstallationItems == null)
                {
                    return false;
                }
                return InstallationItems.Any();
            }
        }

        public string DownloadLink { get; private set; }

        public bool HasDownloadLink
        {
            // An empty string counts as no link.
            get { return !string.IsNullOrEmpty(DownloadLink); }
        }

        public bool HasError { get; private set; }

        public string ErrorMessage { get; private set; }
    }

    [ViewModelBinding(typeof(DistributedRecordingResultsViewModel))]
    public sealed partial class DistributedRecordingResultsWindow : Window
    {
        public DistributedRecordingResultsWindow()
        {
            InitializeComponent();
        }

        private DistributedRecordingResultsViewModel ViewModel
        {
            // A direct cast: a DataContext of another type throws InvalidCastException here, while
            // null passes through to the caller's check.
            get { return (DistributedRecordingResultsViewModel)DataContext; }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // If TryCancel returns false, the close is cancelled and the window stays open. With
            // no view model the window closes normally. e.Cancel is set before base.OnClosing so
            // that Closing handlers see the decision.
            if (ViewModel != null)
            {
                e.Cancel = !ViewModel.TryCancel();
            }
            base.OnClosing(e);
        }
    }
}
