/*
 * Finds WPF window types for view models and opens the matching window as a modal dialog. The
 * constructor builds the lookup once by reflecting over the executing assembly. SetSelected
 * resolves the window type for a view model, creates the window, sets its owner and queues
 * ShowDialog on the dispatcher. SetExpanded closes the last window bound to a given view model.
 * Collapse runs the shutdown callback. activeDialog records the dialog being shown, so GetWindow
 * can use it as a fallback owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using zensaNix;
using cytaRia;

internal sealed class WindowManager : DispatcherObject, IToggleHandler, IWindowHost
{
    private readonly Application application;
    private readonly Action shutdownCallback;
    private readonly IReadOnlyDictionary<Type, Type> viewTypes;
    private Window activeDialog;

    public WindowManager(Application application, Action callback)
    {
        this.application = application;
        shutdownCallback = callback;
        try
        {
            viewTypes = BuildViewTypeMap(Assembly.GetExecutingAssembly());
        }
        catch (ReflectionTypeLoadException e)
        {
            // Joins every loader message so the thrown exception shows which types failed to load.
            string infos = string.Join(Environment.NewLine, e.LoaderExceptions.Select(i => i.Message));
            throw new ApplicationException("FAILED to load " + e.Message + " info " + infos);
        }
    }

    private static IReadOnlyDictionary<Type, Type> BuildViewTypeMap(Assembly assembly)
    {
        // Only non-abstract Window subclasses with a parameterless constructor qualify, because
        // ShowWindow creates them through Activator. Each SerializerAttribute on one of them adds
        // its serializer type as a key, and ToDictionary throws if two windows claim the same key.
        return (from definedType in assembly.DefinedTypes
                where definedType.IsSubclassOf(typeof(Window)) && !definedType.IsAbstract &&
                      definedType.DeclaredConstructors.Any(c => c.GetParameters().Length == 0)
                from attr in definedType.GetCustomAttributes<SerializerAttribute>()
                select new Pair3<SerializerAttribute, TypeInfo>(attr, definedType))
            .ToDictionary(i => i.GetFirst().GetSerializerType(), i => i.GetSecond().AsType());
    }

    public void SetSelected(object viewModel, bool disposeViewModel = true)
    {
        Type viewType = RetrieveViewType(viewModel);

        ShowWindow(viewType, viewModel, disposeViewModel);
    }

    private Type RetrieveViewType(object viewModel)
    {
        // Walks from the view model's own type toward object, so the most derived mapped type
        // wins; a view model whose base class is mapped gets the base's window.
        for (Type vmType = viewModel.GetType(); vmType != typeof(object); vmType = vmType.BaseType)
        {
            if (viewTypes.TryGetValue(vmType, out Type result))
                return result;
        }

        throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382298780),
            string.Format(EncryptedResourceLoader.GetString(382298769), viewModel.GetType().FullName));
    }

    private void ShowWindow(Type viewType, object viewModel, bool disposeViewModel)
    {
        Window view = (Window)Activator.CreateInstance(viewType);
        view.DataContext = viewModel;
        view.Owner = GetWindow();

        if (disposeViewModel)
            view.Closed += (sender, a) => DisposableHelper.SafeDispose(((Window)sender).DataContext);

        // The dialog is queued, so SetSelected returns before the window appears.
        Dispatcher.BeginInvoke(() => ShowModal(view));
    }

    private void ShowModal(Window a)
    {
        // Shows the window only if it is still listed among the application's windows when the
        // queued call runs.
        if (ControlHelper.GetAllWindows(application).Contains(a))
        {
            Window previous = activeDialog;
            activeDialog = a;
            // ShowDialog blocks until the window closes; restoring the previous value afterwards
            // lets nested dialogs unwind in order.
            a.ShowDialog();
            activeDialog = previous;
        }
    }

    public void SetExpanded(object viewModel, bool disposeViewModel = false)
    {
        Window window = ControlHelper.GetAllWindows(application).LastOrDefault(w => w.DataContext == viewModel);

        if (window == null) return;
        if (disposeViewModel)
            window.DataContext = null;

        window.Close();
    }

    public void Collapse()
    {
        shutdownCallback?.Invoke();
    }

    public Window GetWindow()
    {
        // Owner choice falls back in this order: the application's active window, then the dialog
        // being shown, then the main window.
        return ControlHelper.GetActiveWindow(application) ?? activeDialog ?? application.MainWindow;
    }
}
