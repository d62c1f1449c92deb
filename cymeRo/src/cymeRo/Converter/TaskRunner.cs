/*
 * Runs queued tasks one at a time in enqueue order and records each finished task as completed or
 * erroneous. Enqueuing, resuming and finishing a task each pass TryStartNextTask to
 * DelegateHelper.InvokeAsync. That method starts the head of the queue only while the runner is
 * running and idle. The running task's StatusUpdated event moves it to an end state, which leads
 * to the next start attempt. The queue, both lists and the in-progress slot change under the sync
 * lock, and C# locks are reentrant, so Pause and Resume can lock again inside the setter.
 */
namespace cymeRo.Converter
{
  using System;
  using System.Linq;
  using System.Collections.Generic;
  using cytaRia;

  internal sealed class TaskRunner
  {
    private volatile ITask inProgress;

    /// <summary>
    /// Setting the current value does nothing; only a change pauses or resumes.
    /// </summary>
    public bool IsRunning
    {
      get
      {
        return this.isRunning;
      }
      set
      {
        lock (this.sync)
        {
          if (value != this.isRunning)
          {
            if (value)
            {
              this.Resume();
            }
            else
            {
              this.Pause();
            }
          }
        }
      }
    }

    public IEnumerable<ITask> EnqueuedTasks
    {
      get
      {
        return this.enqueued;
      }
    }

    public ITask TaskInProgress
    {
      get
      {
        return this.inProgress;
      }
      // Clearing the slot schedules the next task and filling it raises TaskStarted; callers set
      // it while holding the sync lock.
      private set
      {
        if (value != this.inProgress)
        {
          this.inProgress = value;
          if (value == null)
          {
            this.ScheduleNextTaskForExecution();
          }
          else
          {
            this.OnTaskStarted();
          }
        }
      }
    }

    public IEnumerable<ITask> CompletedTasks
    {
      get
      {
        return this.completed;
      }
    }

    public IEnumerable<ITask> ErroneousTasks
    {
      get
      {
        return this.erroneous;
      }
    }

    public event EventHandler NewTaskEnqueued;

    public event EventHandler TaskStarted;

    public void EnqueueNewTask(ITask task)
    {
      lock (this.sync)
      {
        this.enqueued.Enqueue(task);
      }
      this.OnNewTaskEnqueued();
    }

    /// <summary>
    /// The current task is cancelled but stays in the slot, since only its own Completed or Error
    /// update clears it.
    /// </summary>
    public void ClearAllTasks()
    {
      lock (this.sync)
      {
        if (this.TaskInProgress != null)
        {
          this.TaskInProgress.Cancel();
        }
        this.enqueued.Clear();
        this.completed.Clear();
        this.erroneous.Clear();
      }
    }

    private void Pause()
    {
      lock (this.sync)
      {
        if ((this.TaskInProgress != null) && (this.TaskInProgress.Status == TaskStatus.InProgress))
        {
          this.TaskInProgress.Pause();
        }
      }
      this.isRunning = false;
    }

    private void Resume()
    {
      // This is set before scheduling so that TryStartNextTask sees the runner as running.
      this.isRunning = true;
      lock (this.sync)
      {
        if ((this.TaskInProgress != null) && (this.TaskInProgress.Status == TaskStatus.Paused))
        {
          this.TaskInProgress.Resume();
        }
        else
        {
          this.ScheduleNextTaskForExecution();
        }
      }
    }

    private void OnNewTaskEnqueued()
    {
      var handler = this.NewTaskEnqueued;
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }
      this.ScheduleNextTaskForExecution();
    }

    private void ScheduleNextTaskForExecution()
    {
      DelegateHelper.InvokeAsync(this.TryStartNextTask);
    }

    private void TryStartNextTask()
    {
      ITask nextTask;
      lock (this.sync)
      {
        // A task starts only when the runner is running and idle and the queue is non-empty;
        // otherwise the attempt does nothing, so extra scheduled attempts are harmless.
        if (this.IsRunning && (this.TaskInProgress == null)
          && this.enqueued.Any())
        {
          nextTask = this.enqueued.Dequeue();
          this.TaskInProgress = nextTask;
          // Subscribing after the slot is set and before Start lets updates raised during Start
          // pass the sender check in the handler.
          nextTask.StatusUpdated += inProgress_StatusUpdated;
          nextTask.Start();
        }
      }
    }

    private void OnTaskStarted()
    {
      var handler = this.TaskStarted;
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }
    }

    private void inProgress_StatusUpdated(object sender, EventArgs args)
    {
      // Updates from any task that is not the one in progress are ignored.
      if (sender != this.TaskInProgress)
      {
        return;
      }
      var taskInProgress = (ITask)sender;
      switch (taskInProgress.Status)
      {
        // Only Completed and Error end a task; other statuses, such as Paused, leave it in the
        // slot.
        case TaskStatus.Completed:
        case TaskStatus.Error:
          List<ITask> endState;
          lock (this.sync)
          {
            taskInProgress.StatusUpdated -= inProgress_StatusUpdated;
            this.TaskInProgress = null;
            endState = taskInProgress.Status == TaskStatus.Completed
              ? this.completed : this.erroneous;
            endState.Add(taskInProgress);
          }
          this.ScheduleNextTaskForExecution();
          break;
      }
    }

    /// <summary>
    /// This starts as true, so enqueued tasks run without IsRunning being set first.
    /// </summary>
    private bool isRunning = true;

    private readonly Queue<ITask> enqueued = new Queue<ITask>();
    private readonly List<ITask> completed = new List<ITask>();
    private readonly List<ITask> erroneous = new List<ITask>();

    private readonly object sync = new object();
  }
}
