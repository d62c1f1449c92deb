using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using valvoRix.Responses;
using JetBrains.Annotations;

namespace valvoRix
{
    [UsedImplicitly]
    internal abstract class RequestHandlerBase : IRecorderApiService_v4_3
    {
        /// <summary>
        /// Dispatcher that every DispatcherInvoke and DispatcherInvokeAsync overload marshals work
        /// onto; it is set once in the constructor.
        /// </summary>
        private readonly Dispatcher dispatcher;

        public abstract IiPiResponse SuspendAutomation(SuspendAutomationRequest request);

        protected RequestHandlerBase(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        protected Dispatcher GetDispatcher()
        {
            return this.dispatcher;
        }

        /// <summary>
        /// A null return here becomes IiPiResponse.SimpleSuccess inside
        /// RequestHandlerBase_TryAction.
        /// </summary>
        protected IiPiResponse DispatcherInvoke(Action action)
        {
            return this.DispatcherInvoke(() =>
            {
                action();

                return null;
            });
        }

        protected IiPiResponse DispatcherInvoke(Func<IiPiResponse> action)
        {
            // Runs the wrapped action on the dispatcher thread at DataBind priority and blocks the
            // caller until the response comes back.
            return (IiPiResponse)this.GetDispatcher().Invoke(new Func<Func<IiPiResponse>, IiPiResponse>(RequestHandlerBase.RequestHandlerBase_TryAction), DispatcherPriority.DataBind, action);
        }

        /// <summary>
        /// Runs the delegates in order, each in its own dispatcher call, and stops at the first
        /// unsuccessful response; an empty array yields SimpleSuccess.
        /// </summary>
        protected IiPiResponse DispatcherInvoke(Delegate[] actions)
        {
            IiPiResponse response = null;

            foreach (Delegate action in actions)
            {
                if (action is Action)
                    response = this.DispatcherInvoke((Action)action);
                else if (action is Func<IiPiResponse>)
                    response = this.DispatcherInvoke((Func<IiPiResponse>)action);
                else
                    throw new InvalidCastException($"Can't handle input delegate of type {(action ?? new object()).GetType().Name}");

                // response is never null here, because both overloads go through the TryAction
                // helpers, which map null to SimpleSuccess.
                if (!response.IsSuccessful)
                    return response;
            }

            return response ?? IiPiResponse.SimpleSuccess;
        }

        /// <summary>
        /// Only an ApplicationException is turned into a response; any other exception propagates
        /// out of Dispatcher.Invoke to the caller.
        /// </summary>
        private static IiPiResponse RequestHandlerBase_TryAction(Func<IiPiResponse> action)
        {
            try
            { 
                var response = action();
                return response ?? IiPiResponse.SimpleSuccess;
            }
            catch (ApplicationException applicationException)
            {
                return ResponseHelper.GetExceptionResponse(applicationException);
            }
        }

        protected Task<IiPiResponse> DispatcherInvokeAsync(Func<Task> actionAsync)
        {
            return this.DispatcherInvokeAsync(async () =>
            {
                await actionAsync();

                return (IiPiResponse)null;
            });
        }

        protected Task<IiPiResponse> DispatcherInvokeAsync(Func<Task<IiPiResponse>> actionAsync)
        {
            // Starts the async delegate on the dispatcher thread and returns its Task without
            // waiting for it to finish.
            return (Task<IiPiResponse>)this.GetDispatcher().Invoke(new Func<Func<Task<IiPiResponse>>, Task<IiPiResponse>>(RequestHandlerBase.RequestHandlerBase_TryActionAsync), DispatcherPriority.DataBind, actionAsync);
        }

        /// <summary>
        /// Applies the same null and ApplicationException mapping to the awaited result; other
        /// exceptions fault the returned Task.
        /// </summary>
        private static async Task<IiPiResponse> RequestHandlerBase_TryActionAsync(Func<Task<IiPiResponse>> actionAsync)
        {
            try
            {
                var response = await actionAsync();
                return response ?? IiPiResponse.SimpleSuccess;
            }
            catch (ApplicationException applicationException)
            {
                return ResponseHelper.GetExceptionResponse(applicationException);
            }
        }
    }
}
