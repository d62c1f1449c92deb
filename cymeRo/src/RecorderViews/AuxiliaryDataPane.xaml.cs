/*
 * Wraps the bound record's play and delete commands in the view's own commands, so bindings use a
 * stable command object while the record behind it changes with the DataContext. Each wrapper
 * checks the record's CanExecute before acting and returns false while no record is bound. Both
 * wrappers re-query their availability whenever the DataContext changes. When
 * AutoCloseWindowOnPlayOrDelete is true, play closes the hosting window before the record plays.
 * Delete closes the window only after the record's file is gone.
 */
using System.Windows;
using System.Windows.Input;
using cytaRia;
using cymeRo.Records.ViewModel;
using zensaNix;

namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for AuxiliaryDataPane.xaml
    /// </summary>
    public sealed partial class RecordPlaybackView
    {
        /// <summary>
        /// Exposed as PlayCommand; its availability comes from the current record's own play
        /// command.
        /// </summary>
        private readonly DelegateCommand _playCommand;
        private readonly DelegateCommand _deleteCommand;

        public RecordPlaybackView()
        {
            InitializeComponent();
            _playCommand = new DelegateCommand(ExecutePlayCommand, CanExecutePlayCommand);
            // Availability is checked again at execution time. The window closes only if
            // FileExists reports false after the record's delete runs, so it stays open while the
            // file still exists.
            _deleteCommand = new DelegateCommand(() =>
            {
                if (CanExecuteDeleteCommand())
                {
                    this.Record.DeleteCommand.Execute(null);
                    if (!this.Record.FileExists()) CloseWindowIfNecessary();
                }
            },
            CanExecuteDeleteCommand);

            // Record is read from DataContext on every check, but bound controls only re-ask
            // CanExecute when told to. Without this, buttons would keep the enabled state of the
            // previous record.
            this.DataContextChanged += delegate
                                           {
                                               _playCommand.InvalidateCanExecute();
                                               _deleteCommand.InvalidateCanExecute();
                                           };
        }

        /// <summary>
        /// Set this property to <c>true</c> when you want the window to close automatically when play or delete is executed on the record. default value: <c>false</c>
        /// </summary>
        public bool AutoCloseWindowOnPlayOrDelete
        {
            get { return (bool) GetValue(AutoCloseWindowOnPlayOrDeleteProperty); }
            set { SetValue(AutoCloseWindowOnPlayOrDeleteProperty, value); }
        }

        public static readonly DependencyProperty AutoCloseWindowOnPlayOrDeleteProperty =
            DependencyProperty.Register("AutoCloseWindowOnPlayOrDelete", typeof (bool), typeof (RecordPlaybackView),
                                        new PropertyMetadata(false));

        public bool ShowToolbar
        {
            get { return (bool) GetValue(ShowToolbarProperty); }
            set { SetValue(ShowToolbarProperty, value); }
        }

        public static readonly DependencyProperty ShowToolbarProperty =
            DependencyProperty.Register("ShowToolbar", typeof (bool), typeof (RecordPlaybackView), new PropertyMetadata(true));

        public ICommand PlayCommand
        {
            get { return this._playCommand; }
        }

        public ICommand DeleteCommand
        {
            get { return this._deleteCommand; }
        }

        /// <summary>
        /// DataContext must be null or a RecordViewModel; any other type makes this cast throw
        /// InvalidCastException.
        /// </summary>
        RecordViewModel Record
        {
            get { return (RecordViewModel) DataContext; }
        }

        /// <summary>
        /// Returns false while nothing is bound, so Play stays disabled until a record arrives.
        /// </summary>
        bool CanExecutePlayCommand()
        {
            if (Record != null) return Record.PlayCommand.CanExecute(null);
            return false;
        }

        void ExecutePlayCommand()
        {
            if (CanExecutePlayCommand())
            {
                // The hosting window is closed first, and then the record's play command runs.
                CloseWindowIfNecessary();
                Record.PlayCommand.Execute(null);
            }
        }

        bool CanExecuteDeleteCommand()
        {
            if (Record != null) return Record.DeleteCommand.CanExecute(null);
            return false;
        }

        /// <summary>
        /// Does nothing unless AutoCloseWindowOnPlayOrDelete is true. Window.GetWindow returns null
        /// when the view is not hosted in a window, and then nothing is closed.
        /// </summary>
        void CloseWindowIfNecessary()
        {
            if (AutoCloseWindowOnPlayOrDelete)
            {
                Window window = Window.GetWindow(this);
                if (window != null)
                    window.Close();
            }
        }
    }
}
