// Stand-in for the TaskDialogInterop library (not served): only the members the files call. The task dialog is
// shown as a WPF message box: the first three buttons become Yes, No and Cancel.
using System;
using System.Linq;
using System.Windows;

namespace TaskDialogInterop
{
    public enum VistaTaskDialogIcon
    {
        None,
        Information,
        Warning,
        Error,
        Shield
    }

    public enum TaskDialogCommonButtons
    {
        None,
        OKCancel,
        YesNo,
        YesNoCancel,
        RetryCancel,
        Close
    }

    public class TaskDialogOptions
    {
        public Window Owner { get; set; }
        public string Title { get; set; }
        public VistaTaskDialogIcon MainIcon { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string ExpandedInfo { get; set; }
        public string[] CustomButtons { get; set; }
        public string[] CommandButtons { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public int? DefaultButtonIndex { get; set; }
        public bool AllowDialogCancellation { get; set; }
    }

    public class TaskDialogResult
    {
        /// <summary>
        /// Index of the chosen custom button, or null when none was chosen.
        /// </summary>
        public int? CustomButtonResult { get; set; }

        /// <summary>
        /// Index of the chosen command button, or null when none was chosen.
        /// </summary>
        public int? CommandButtonResult { get; set; }
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(TaskDialogOptions options)
        {
            string[] buttons = options.CustomButtons ?? options.CommandButtons ?? new string[0];
            string text = string.Join(Environment.NewLine + Environment.NewLine,
                new[] { options.MainInstruction, options.Content, options.ExpandedInfo }.Concat(buttons.Select((b, i) => (i + 1) + ": " + b))
                    .Where(s => !string.IsNullOrEmpty(s)));

            MessageBoxButton button = buttons.Length <= 1 ? MessageBoxButton.OK : buttons.Length == 2 ? MessageBoxButton.YesNo : MessageBoxButton.YesNoCancel;
            MessageBoxImage image = options.MainIcon == VistaTaskDialogIcon.Information ? MessageBoxImage.Information
                : options.MainIcon == VistaTaskDialogIcon.Warning ? MessageBoxImage.Warning
                : options.MainIcon == VistaTaskDialogIcon.Error ? MessageBoxImage.Error : MessageBoxImage.None;
            MessageBoxResult defaultResult = options.DefaultButtonIndex == 1 ? MessageBoxResult.No
                : options.DefaultButtonIndex == 2 ? MessageBoxResult.Cancel : button == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Yes;

            MessageBoxResult result = options.Owner != null
                ? MessageBox.Show(options.Owner, text, options.Title ?? string.Empty, button, image, defaultResult)
                : MessageBox.Show(text, options.Title ?? string.Empty, button, image, defaultResult);

            int? index = result == MessageBoxResult.Yes || result == MessageBoxResult.OK ? 0
                : result == MessageBoxResult.No ? 1
                : result == MessageBoxResult.Cancel && buttons.Length > 2 ? 2 : (int?)null;
            if (buttons.Length == 0)
                index = null;

            return options.CustomButtons != null
                ? new TaskDialogResult { CustomButtonResult = index }
                : new TaskDialogResult { CommandButtonResult = index };
        }
    }
}
