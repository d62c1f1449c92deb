/*
 * Runs API handler code on a WPF Dispatcher thread and turns the outcome into an ApiResponse.
 * Synchronous delegates go through InvokeFuncOnDispatcher, which blocks while InvokeSafely runs on
 * the dispatcher at DataBind priority. Asynchronous ones go through InvokeTaskActionOnDispatcher,
 * which returns the task started there. Both map a null result to ApiResponse.Ok and an
 * ApplicationException to ErrorHelpers.FromException, and let other exceptions propagate.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

internal abstract class DispatchHandlerBase : IProcessorFactory
{
  private readonly Dispatcher dispatcher;

  public abstract ApiResponse CreateProcessor(CallbackArgs args);

  protected DispatchHandlerBase(Dispatcher dispatcher)
  {
    this.dispatcher = dispatcher;
  }

  protected Dispatcher GetDispatcher()
  {
    return this.dispatcher;
  }

  protected ApiResponse InvokeActionOnDispatcher(Action action)
  {
    return this.InvokeFuncOnDispatcher(() =>
    {
      action();
      return null;
    });
  }

  protected ApiResponse InvokeFuncOnDispatcher(Func<ApiResponse> func)
  {
    // InvokeSafely is the delegate and func its one argument, so the try/catch runs on the
    // dispatcher thread and Invoke hands its value back as object.
    Func<Func<ApiResponse>, ApiResponse> invoker = new Func<Func<ApiResponse>, ApiResponse>(DispatchHandlerBase.InvokeSafely);
    return (ApiResponse) this.GetDispatcher().Invoke(invoker, DispatcherPriority.DataBind, new object[1]
    {
      func
    });
  }

  /// <summary>
  /// Runs handlers in order and stops at the first response whose CanContinue flag is false. Only Action
  /// and Func&lt;ApiResponse&gt; are accepted; anything else throws, and a null handler reports its
  /// type as Object.
  /// </summary>
  protected ApiResponse InvokeAll(params Delegate[] handlers)
  {
    // Stays null only for an empty handlers array, in which case the method returns
    // ApiResponse.Ok.
    ApiResponse result = null;
    foreach (Delegate handler in handlers)
    {
      Action action = handler as Action;
      Func<ApiResponse> func = handler as Func<ApiResponse>;
      if (action != null)
        result = this.InvokeActionOnDispatcher(action);
      else if (func != null)
        result = this.InvokeFuncOnDispatcher(func);
      else
        throw new InvalidCastException(string.Format(EncryptedResourceLoader.GetString(382320025), (handler ?? new object()).GetType().Name));
      // With handlers A, B and C, where B's response has CanContinue false, C never runs and B's
      // response is returned.
      if (!result.CanContinue)
        return result;
    }
    return result ?? ApiResponse.Ok;
  }

  private static ApiResponse InvokeSafely(Func<ApiResponse> func)
  {
    try
    {
      ApiResponse result = func();
      if (result == null)
        result = ApiResponse.Ok;
      return result;
    }
    catch (ApplicationException ex)
    {
      return ErrorHelpers.FromException(ex);
    }
  }

  protected Task<ApiResponse> InvokeTaskActionOnDispatcher(Func<Task> action)
  {
    return this.InvokeTaskActionOnDispatcher(new Func<Task<ApiResponse>>(async () =>
    {
      await action();
      return null;
    }));
  }

  protected Task<ApiResponse> InvokeTaskActionOnDispatcher(Func<Task<ApiResponse>> func)
  {
    Func<Func<Task<ApiResponse>>, Task<ApiResponse>> invoker = new Func<Func<Task<ApiResponse>>, Task<ApiResponse>>(DispatchHandlerBase.InvokeTaskSafely);
    // Invoke runs InvokeTaskSafely only up to its first incomplete await and then returns the
    // Task, so callers must await it to get the response.
    return (Task<ApiResponse>) this.GetDispatcher().Invoke(invoker, DispatcherPriority.DataBind, new object[1]
    {
      func
    });
  }

  private static async Task<ApiResponse> InvokeTaskSafely(Func<Task<ApiResponse>> func)
  {
    try
    {
      // An ApplicationException thrown before or after an await gives a completed task with an
      // error response, not a faulted task.
      return (await func()) ?? ApiResponse.Ok;
    }
    catch (ApplicationException ex)
    {
      return ErrorHelpers.FromException(ex);
    }
  }
}
