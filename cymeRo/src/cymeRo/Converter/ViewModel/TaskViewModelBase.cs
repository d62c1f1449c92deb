/*
 * Base view model that wraps one task and exposes its status, progress, timing and error as
 * bindable properties, plus file commands. The task's StatusUpdated event drives
 * OnTaskStatusUpdated, which notifies every status-derived property and requeries every command.
 * Subclasses override it to cover their own commands. Commands are gated by status: cancel while
 * in progress or paused, open input folder while enqueued or errored, and rename, delete and open
 * output folder only when completed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using cytaRia;
using zensaNix.ValueConverters;
using ellaZa.Converter;
using zensaNix;

namespace cymeRo.Converter.ViewModel
{
  internal abstract class TaskViewModelBase : ViewModelBase
  {
    /// <summary>
    /// Raised before the task is cancelled; a handler that sets Cancel to true stops the
    /// cancellation.
    /// </summary>
    public event EventHandler<CancelEventArgs> CancelRequested;

    private readonly ITask task;

    protected TaskViewModelBase( ITask task )
    {
      this.task = task;
      // This subscription is what keeps the properties and command states in step with the task.
      task.StatusUpdated += task_StatusUpdated;

      this.cancelCommand = new DelegateCommand( Cancel, () => task.Status == TaskStatus.InProgress || task.Status == TaskStatus.Paused );
      this.openInputFolderCommand = new DelegateCommand( () => ServiceLocator.GetRequiredService<IAppCommands>().OpenContainingFolder(
        Task.InputFileName ), () => Task.Status == TaskStatus.Enqueued || Task.Status == TaskStatus.Error );
      this.renameCommand = new DelegateCommand( () => ServiceLocator.GetRequiredService<IAppCommands>().RenameFile(
        Task.OutputFileName ), () => IsCompleted );
      this.deleteCommand = new DelegateCommand( () => ServiceLocator.GetRequiredService<IAppCommands>().DeleteFile(
        Task.OutputFileName ), () => IsCompleted );
      this.openOutputFolderCommand = new DelegateCommand(
        () => ServiceLocator.GetRequiredService<IAppCommands>().OpenContainingFolder( Task.OutputFileName ), () => IsCompleted );
    }

    public abstract ICommand PlayCommand { get; }
    public abstract ICommand OpenInStudioCommand { get; }


    public ITask Task
    {
      get { return task; }
    }

    public string Header
    {
      // If the status description is "Completed" and the input is "C:\In\Song.WAV", this gives
      // "completed: song.wav"; the whole string, file name included, is lowercased.
      get { return string.Format( "{0}: {1}", EnumToDescriptionConverter.Convert( task.Status ), System.IO.Path.GetFileName( task.InputFileName ) ).ToLower(); }
    }

    public bool IsInputVisible
    {
      get { return task.Status == TaskStatus.Enqueued; }
    }

    public string InputFileName
    {
      get
      {
        return task.InputFileName;
      }
    }

    public bool IsOutputVisible
    {
      get { return IsCompleted; }
    }

    public string OutputFileName
    {
      get
      {
        return task.OutputFileName;
      }
      set
      {
        task.OutputFileName = value;
        // Only this property is notified, since Header is built from the input name, not the
        // output name.
        OnPropertyChanged( "OutputFileName" );
      }
    }

    public bool IsProgressVisible
    {
      get { return task.Status == TaskStatus.InProgress || task.Status == TaskStatus.Paused; }
    }

    public decimal ProgressValue
    {
      get
      {
        return task.Progress;
      }
    }

    public string Remaining
    {
      get
      {
        var remaining = task.RemainingEstimate;
        // A negative estimate means none is available yet, so placeholder text is shown instead of
        // a formatted span.
        if ( remaining < TimeSpan.Zero )
        {
          return "(estimating)";
        }
        return Formatter.RoundTimeSpan( task.RemainingEstimate );
      }
    }

    public string Elapsed
    {
      get
      {
        // Only the Hours component is tested and neither format shows days, so 1:05:03 prints as
        // h:mm:ss, 4:07 as m:ss, and 1 day 2 hours as 2:00:00.
        if ( task.Elapsed.Hours > 0 )
        {
          return string.Format( "{0:h':'mm':'ss}", task.Elapsed );
        }
        return string.Format( "{0:m':'ss}", task.Elapsed );
      }
    }

    public bool IsErrorVisible
    {
      get { return task.Status == TaskStatus.Error; }
    }

    public string Error
    {
      get { return task.ErrorMessage; }
    }

    protected bool IsCompleted { get { return Task.Status == TaskStatus.Completed; } }

    private readonly DelegateCommand cancelCommand;

    public ICommand CancelCommand
    {
      get { return cancelCommand; }
    }

    private readonly DelegateCommand openInputFolderCommand;

    public ICommand OpenInputFolderCommand
    {
      get { return openInputFolderCommand; }
    }

    private readonly DelegateCommand renameCommand;

    public ICommand RenameCommand
    {
      get { return renameCommand; }
    }

    private readonly DelegateCommand deleteCommand;

    public ICommand DeleteCommand
    {
      get { return deleteCommand; }
    }

    private readonly DelegateCommand openOutputFolderCommand;

    public ICommand OpenOutputFolderCommand
    {
      get { return openOutputFolderCommand; }
    }

    private void Cancel()
    {
      var e = new CancelEventArgs();
      DelegateHelper.RaiseEvent( this, CancelRequested, e );
      // A handler vetoed the cancellation, so the task is left running.
      if ( e.Cancel ) return;

      // Status is checked again after the handlers run, so task.Cancel is called only in the two
      // states where cancelling applies.
      if ( task.Status == TaskStatus.InProgress || task.Status == TaskStatus.Paused )
      {
        task.Cancel();
      }
    }

    private void task_StatusUpdated( object sender, EventArgs e )
    {
      OnTaskStatusUpdated();
    }

    protected virtual void OnTaskStatusUpdated()
    {
      // Every property that reads task status, progress, timing or error is notified on each
      // update, so the bound view refreshes all of them.
      OnPropertyChanged( "Header" );
      OnPropertyChanged( "IsInputVisible" );
      OnPropertyChanged( "IsOutputVisible" );
      OnPropertyChanged( "IsProgressVisible" );
      OnPropertyChanged( "IsErrorVisible" );
      OnPropertyChanged( "ProgressValue" );
      OnPropertyChanged( "Elapsed" );
      OnPropertyChanged( "Remaining" );
      OnPropertyChanged( "Error" );

      // Each command's can-execute reads task status, so all of them must be requeried after every
      // update or their enabled state would go stale.
      cancelCommand.InvalidateCanExecute();
      openInputFolderCommand.InvalidateCanExecute();
      renameCommand.InvalidateCanExecute();
      deleteCommand.InvalidateCanExecute();
      openOutputFolderCommand.InvalidateCanExecute();
    }
  }
}
