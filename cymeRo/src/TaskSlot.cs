/*
 * StartTask stores a task under the lock and schedules RunCurrentTask asynchronously, which
 * subscribes to status changes and starts the task. Cancel, Pause and Resume forward to the
 * current task, the last two only in a matching status. When the task reports Error or Completed,
 * its handler detaches and clears the slot so StartTask accepts another.
 */
using System;

using cytaRia;
using cymeRo.Core.Tasks;

/// <summary>
/// Holds at most one background task; another cannot start until the current one reaches Error
/// or Completed.
/// </summary>
internal sealed class TaskSlot
{
    private volatile IBackgroundTask task;
    private readonly object locker = new object();

    public TaskSlot()
    {
    }

    public IBackgroundTask GetCurrentTask()
    {
        return task;
    }

    private void SetTask(IBackgroundTask value)
    {
        this.task = value;
    }

    public void StartTask(IBackgroundTask newTask)
    {
        lock (locker)
        {
            if (GetCurrentTask() != null)
            {
                // A task stays held until its status becomes Error or Completed, so a task in any
                // other status makes this throw.
                throw new InvalidOperationException("request builded and can not be changed");
            }
            SetTask(newTask);
            // The start happens later and outside this lock; RunCurrentTask checks again that a
            // task is still held.
            DelegateHelper.InvokeAsync(() => RunCurrentTask());
        }
    }

    public void Cancel()
    {
        lock (locker)
        {
            if (GetCurrentTask() != null)
                GetCurrentTask().Cancel();
        }
    }

    public void PauseTask()
    {
        lock (locker)
        {
            if (GetCurrentTask() != null && GetCurrentTask().Status == TaskStatus.InProgress)
                GetCurrentTask().Pause();
        }
    }

    public void ResumeTask()
    {
        lock (locker)
        {
            if (GetCurrentTask() != null && GetCurrentTask().Status == TaskStatus.Paused)
                GetCurrentTask().Resume();
        }
    }

    private void RunCurrentTask()
    {
        lock (locker)
        {
            if (GetCurrentTask() != null)
            {
                GetCurrentTask().AddStatusChangedHandler(TaskStatusChanged);
                GetCurrentTask().Start();
            }
        }
    }

    private void TaskStatusChanged(object sender, EventArgs e)
    {
        // Ignores events from a task that is no longer the current one.
        if (sender != GetCurrentTask())
            return;
        var current = (IBackgroundTask)sender;
        var status = current.Status;
        if (status == TaskStatus.Error || status == TaskStatus.Completed)
        {
            lock (locker)
            {
                current.RemoveStatusChangedHandler(TaskStatusChanged);
                // Cleared under the lock so a concurrent StartTask sees the slot empty only after
                // the handler is detached.
                SetTask(null);
            }
        }
    }
}
