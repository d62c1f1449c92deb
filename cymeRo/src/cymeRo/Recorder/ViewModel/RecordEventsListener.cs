/*
 * Turns event-bus messages into events about one record file name. The constructor subscribes
 * three handlers: any record message raises CreatedOrOpened, while file-name and pair messages act
 * only when they name the current file, compared case-insensitively. A matching pair message also
 * replaces the stored name. Dispose drops the subscriptions.
 */
namespace cymeRo.Recorder.ViewModel;

using System;
using System.Collections.Generic;

using cytaRia;


internal class RecordEventsListener : IDisposable
{
    private string recordFileName;

    private readonly List<IDisposable> subscriptions = new();


    public RecordEventsListener(string recordFileName)
    {
        this.recordFileName = recordFileName;

        var bus = ServiceLocator.GetService<EventBus>();
        // Without a bus nothing is subscribed, so no event is ever raised and Dispose has nothing
        // to release.
        if (bus == null)
            return;

        subscriptions.Add(
                bus.Subscribe<RecordEventArgs>(OnBusEvent)
            );
        subscriptions.Add(
                bus.Subscribe<FileNameEventArgs>(OnBusEvent)
            );
        subscriptions.Add(
                bus.Subscribe<PairEventArgs>(OnBusEvent)
            );
    }


    public void Dispose() =>
            subscriptions.ForEach(s => s.Dispose());


    public string RecordFileName => recordFileName;

    public event EventHandler CreatedOrOpened;

    public event EventHandler Deleted;

    public event EventHandler Renamed;


    /// <summary>
    /// Raised for every record message, whichever file it concerns.
    /// </summary>
    private void OnBusEvent(RecordEventArgs args) =>
            DelegateHelper.RaiseEvent(this, CreatedOrOpened);

    private void OnBusEvent(FileNameEventArgs args)
    {
        // For example "Log.TXT" matches a stored "log.txt".
        if (!string.Equals(args.FileName, recordFileName, StringComparison.InvariantCultureIgnoreCase))
            return;
        DelegateHelper.RaiseEvent(this, Deleted);
    }

    private void OnBusEvent(PairEventArgs args)
    {
        if (!string.Equals(args.FirstText(), recordFileName, StringComparison.InvariantCultureIgnoreCase))
            return;
        // Stored before raising so Renamed handlers read the new name through RecordFileName.
        recordFileName = args.SecondText();
        DelegateHelper.RaiseEvent(this, Renamed);
    }
}
