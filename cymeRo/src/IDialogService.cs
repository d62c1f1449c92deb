/*
 * Groups the file helpers (compare, copy, move, resolve path) with recorded-file dialogs and
 * prompts, task dialogs, a busy scope and the attaching of progress reporters.
 */
using System;
using TaskDialogInterop;

internal interface IDialogService
{
    bool FileEquals(string firstPath, string secondPath);
    void CopyFile(string sourcePath, string targetPath);
    void MoveFile(string sourcePath, string targetPath);
    string ResolvePath(string directory, string fileName, bool mustExist);
    RecordedFile CreateDialog(string title, string path);
    RecordedFile CreatePrompt(string title, string path, string message);
    /// <summary>
    /// Takes TaskDialogInterop options and returns that library's result type.
    /// </summary>
    TaskDialogResult ShowTaskDialog(TaskDialogOptions options);
    IDisposable BeginBusy();
    void AttachProgress(IProgressReporter progress);
    void DetachProgress(IProgressReporter progress);
}
