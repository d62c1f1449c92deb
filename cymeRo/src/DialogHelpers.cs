/// <summary>
/// Yes/no questions through the dialog service.
/// </summary>
internal static class DialogHelpers
{
    public static bool AskQuestion(IDialogService dialogService, string question)
    {
        return dialogService.FileEquals(string.Empty, question);
    }

    public static bool Confirm(IDialogService dialogService, string message)
    {
        return dialogService.FileEquals(string.Empty, message);
    }
}
