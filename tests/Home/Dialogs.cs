using System;
using System.Collections.Generic;
using System.Threading;
using zensaNix;
using TaskDialogInterop;

namespace cymeRo.Tests.Home
{
    /// <summary>
    /// The dialog service of the tests: keeps the messages shown, answers questions with Answer and
    /// the file prompt with PromptAnswer.
    /// </summary>
    sealed class Dialogs : IDialogService
    {
        public readonly List<string> Messages = new List<string>();
        public bool Answer = true;
        public string PromptAnswer;

        public bool FileEquals(string title, string message) { Messages.Add(message); return Answer; }
        public void CopyFile(string title, string message) => Messages.Add(message);
        public void MoveFile(string title, string message) => Messages.Add(message);
        public string ResolvePath(string directory, string fileName, bool mustExist) => null;
        public RecordedFile CreateDialog(string title, string path) => null;
        public RecordedFile CreatePrompt(string title, string path, string message) => PromptAnswer == null ? null : new RecordedFile(PromptAnswer, 1);
        public TaskDialogResult ShowTaskDialog(TaskDialogOptions options) => null;
        public IDisposable BeginBusy() => null;
        public void AttachProgress(IProgressReporter progress) { }
        public void DetachProgress(IProgressReporter progress) { }
    }

    /// <summary>
    /// Continuations of the view models' awaits (and WebClient's events) run on the dispatcher thread that
    /// created them, as in the program.
    /// </summary>
    sealed class DispatcherContext : SynchronizationContext
    {
        readonly DispatcherThread thread;
        public DispatcherContext(DispatcherThread thread) { this.thread = thread; }
        public override void Post(SendOrPostCallback d, object state) => thread.BeginInvoke(() => d(state));
    }
}
