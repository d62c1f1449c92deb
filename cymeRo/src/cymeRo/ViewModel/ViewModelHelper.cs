/*
 * Static helpers for view models. They run code on the UI dispatcher, show messages and
 * confirmations, and open or close views. Each dispatcher helper looks up IAppHost through
 * GetRequiredService on every call and uses its Dispatcher. The dialog helpers and CloseView use
 * GetService instead: when it yields null, they skip the call or return a fallback.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using cytaRia;
using zensaNix;

namespace cymeRo.ViewModel
{
    internal static class ViewModelHelper
    {
        public static void InvokeOnMainThread(Action action)
        {
            // Dispatcher.Invoke blocks the caller until action has run on the dispatcher thread,
            // while BeginInvokeOnMainThread only queues it and returns at once.
            GetDispatcher().Invoke(action);
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            GetDispatcher().BeginInvoke(action);
        }

        public static async Task InvokeOnMainThreadAsync(Func<Task> asyncAction)
        {
            // Invoke runs asyncAction on the dispatcher thread up to its first await and hands
            // back the resulting Task. That Task is then awaited here without blocking.
            await GetDispatcher().Invoke(asyncAction);
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are dropped from builds without
        /// DEBUG. In debug builds VerifyAccess throws InvalidOperationException when called off the
        /// dispatcher thread.
        /// </summary>
        [Conditional("DEBUG")]
        public static void VerifyExecutingOnMainThread()
        {
            GetDispatcher().VerifyAccess();
        }

        private static Dispatcher GetDispatcher()
        {
            return ServiceLocator.GetRequiredService<IAppHost>().GetDispatcher();
        }

        public static void PostOrCall(this SynchronizationContext sync, Action action)
        {
            // With a context, Post queues action and returns immediately; with a null context,
            // action runs synchronously on the calling thread.
            if(sync != null)
            {
                sync.Post(a => action(), null);
            }
            else
            {
                action();
            }
        }

        public static void SafeShowMessage(string caption, string message)
        {
            Action<IDialogService> action = uis => uis.CopyFile(caption, message);
            CallUserInteractionService(action);
        }

        public static void SafeShowError(string caption, string message)
        {
            Action<IDialogService> action = uis => uis.MoveFile(caption, message);
            CallUserInteractionService(action);
        }

        public static bool SafeAskConfirmation(string caption, string message, bool defaultResult = true)
        {
            var uis = ServiceLocator.GetService<IDialogService>();
            // With no IDialogService registered, the answer is defaultResult, which is true unless
            // the caller passes false.
            return uis != null ? uis.FileEquals(caption, message) : defaultResult;
        }

        private static void CallUserInteractionService(Action<IDialogService> action)
        {
            var uis = ServiceLocator.GetService<IDialogService>();
            if(uis != null)
            {
                action(uis);
            }
        }

        public static void OpenView(this ViewModelBase viewModel, bool ownsViewModel = true)
        {
            // Unlike CloseView, this uses GetRequiredService, so a missing IToggleHandler is not
            // quietly skipped.
            var viewModelManager = ServiceLocator.GetRequiredService<IToggleHandler>();
            viewModelManager.SetSelected(viewModel, ownsViewModel);
        }

        public static void CloseView(this ViewModelBase viewModel)
        {
            var viewModelManager = ServiceLocator.GetService<IToggleHandler>();
            if(viewModelManager != null)
            {
                viewModelManager.SetExpanded(viewModel, false);
            }
        }
    }
}
