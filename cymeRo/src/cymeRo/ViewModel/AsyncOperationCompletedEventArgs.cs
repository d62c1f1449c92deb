using System;

namespace cymeRo.ViewModel;

#region Classes

/// <summary>
/// Данные для событий завершения асинхронной операции.
/// </summary>
internal class AsyncOperationCompletedEventArgs : EventArgs
{
    private readonly bool isCancelled;
    private readonly Exception? exception;

    /// <summary>
    /// The constructor is private, so instances come only from Succeeded, Cancelled, Faulted or
    /// FromTask.
    /// </summary>
    private AsyncOperationCompletedEventArgs(bool isCancelled, Exception? exception)
    {
        this.isCancelled = isCancelled;
        this.exception = exception;
    }

    /// <summary>
    /// Успешное завершение.
    /// </summary>
    public static readonly AsyncOperationCompletedEventArgs Succeeded = new(false, null);

    /// <summary>
    /// Завершение по отмене.
    /// </summary>
    public static readonly AsyncOperationCompletedEventArgs Cancelled = new(true, null);

    /// <summary>
    /// Завершение с ошибкой.
    /// </summary>
    public static AsyncOperationCompletedEventArgs Faulted(Exception exception) => new(false, exception);

    /// <summary>
    /// Создает экземпляр <see cref="AsyncOperationCompletedEventArgs"/> из указного заверщенного <see cref="System.Threading.Tasks.Task"/>.
    /// </summary>
    /// <param name="task">Задача, для которой создаются данные.</param>
    /// <returns>Данные для for the specified task.</returns>
    public static AsyncOperationCompletedEventArgs FromTask(System.Threading.Tasks.Task task)
    {
        // A fault is checked before cancellation, so a faulted task always reports its exception.
        if (task.IsFaulted)
            return Faulted(task.Exception!);

        if (task.IsCanceled)
            return Cancelled;

        // Any task that is neither faulted nor canceled counts as success, including one that has
        // not finished.
        return Succeeded;
    }

    /// <summary>
    /// Операция отменена.
    /// </summary>
    public bool IsCancelled
    {
        get => isCancelled;
    }

    /// <summary>
    /// Операция завершена с ошибкой;
    /// </summary>
    public bool IsFaulted
    {
        // IsFaulted is derived from the exception rather than stored, so Faulted(null!) would read
        // as not faulted.
        get => Exception != null;
    }

    /// <summary>
    /// Ошибка.
    /// </summary>
    public Exception? Exception
    {
        get => exception;
    }
}
#endregion
