using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using cytaRia;
using cymeRo.BusEvents;
using cymeRo.ViewModel;

namespace cymeRo
{
    /// <summary>
    /// The program's application. It registers the services that the program looks up through the
    /// ServiceLocator, creates the main window's view model and runs the application; it is also
    /// the host that gives access to the application, its main window and its dispatcher.
    /// </summary>
    public sealed partial class App : Application, IAppHost
    {
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();

            ServiceLocator.Register<IAppHost>(app);
            ServiceLocator.Register<IAppInfo>(new BuildInfo());
            ServiceLocator.Register(new AssemblyResolver(AppDomain.CurrentDomain));
            ServiceLocator.Register(new EventBus());
            // The player's sound output.
            ServiceLocator.Register<IStreamFactory>(new AudioOutputSource());

            // The window manager's callback leaves the active module; the view model is created
            // after the services that its modules look up.
            MainWindowViewModel viewModel = null;
            var windowManager = new WindowManager(app, () => viewModel.CloseActiveModule());
            ServiceLocator.Register<IToggleHandler>(windowManager);
            ServiceLocator.Register<IWindowHost>(windowManager);
            ServiceLocator.Register<IDialogService>(new ProgressNotifier(windowManager));
            // The update's progress also shows on the main window's taskbar button.
            var autoUpdateHandler = new AutoUpdateHandler();
            ServiceLocator.Register(autoUpdateHandler);
            ServiceLocator.GetRequiredService<IDialogService>().AttachProgress(new AutoUpdateMainProgressProvider(autoUpdateHandler));

            // The codecs, the recorder's encoders and the channels that show frames.
            var converterFactory = new ImagingFactory();
            ServiceLocator.Register<IConverterFactory>(converterFactory);
            ServiceLocator.Register(new CodecFactory(converterFactory));
            ServiceLocator.Register<IEncoderProvider>(new DefaultPolicyFactory());
            ServiceLocator.Register<IVideoPanelChannelFactory>(new VideoPanelChannelProvider());

            viewModel = new MainWindowViewModel();
            ServiceLocator.Register<IFileOperations>(viewModel);
            var w = new Views.MainWindow { DataContext = viewModel };
            app.MainWindow = w;
            w.Show();
            ServiceLocator.GetRequiredService<EventBus>().Publish(new AppStartedEvent());

            // The remote control: requests on the pipe named as the product run against the main window's view
            // model, whose events are told to the connected clients. A second copy of the program (a client can't
            // tell which copy it reaches) refuses every request with the conflict message.
            var eventLog = new EventLog();
            eventLog.SetViewModel(viewModel);
            var anotherCopyRuns = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1;
            var remoteControl = new ConnectionPool(ServiceLocator.GetRequiredService<IAppInfo>().GetProductName(), () => new ViewModelHost(() => viewModel), anotherCopyRuns, null, eventLog);
            app.Run();
            remoteControl.Dispose();
            eventLog.Dispose();
            viewModel.Dispose();
        }

        /// <summary>
        /// The licence agreement shipped beside the program, in the format the extension names.
        /// </summary>
        public static string GetEulaFileName(string extension)
        {
            return GetStaticContentUri("Eula." + extension);
        }

        /// <summary>
        /// The full path of a file of static content (help documents, licence agreement), which
        /// ships in the program's folder.
        /// </summary>
        public static string GetStaticContentUri(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public Application GetApplication()
        {
            return this;
        }

        public Window GetMainWindow()
        {
            return MainWindow;
        }

        public Dispatcher GetDispatcher()
        {
            return Dispatcher;
        }
    }
}
