/*
 * Export task view model. Its play command opens the output file through the registered app
 * commands once the task has completed, and its open-in-studio command can never run.
 */
using System.Windows.Input;
using cytaRia;
using ellaZa.Converter;
using zensaNix;

namespace cymeRo.Converter.ViewModel
{
  internal class ExportTaskViewModel : TaskViewModelBase
  {
    public ExportTaskViewModel( ExportTask task )
      : base( task )
    {
      playCommand = new DelegateCommand( PlayOutputFile, () => IsCompleted );
      // Does nothing, and its can-execute is always false, so any control bound to it stays
      // disabled.
      disabledCommand = new DelegateCommand( () => { }, () => false );
    }

    private DelegateCommand playCommand;

    public override ICommand PlayCommand
    {
      get { return playCommand; }
    }

    private DelegateCommand disabledCommand;

    public override ICommand OpenInStudioCommand
    {
      get { return disabledCommand; }
    }

    protected override void OnTaskStatusUpdated()
    {
      base.OnTaskStatusUpdated();
      // The base override requeries only the base commands, so without this line play could stay
      // disabled after the task completes.
      playCommand.InvalidateCanExecute();
    }

    private void PlayOutputFile()
    {
      IAppCommands appCommands = ServiceLocator.GetRequiredService<IAppCommands>();
      appCommands.OpenFileBySystem( OutputFileName );
    }
  }
}
