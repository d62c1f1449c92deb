// Stand-in for the zensaNix toolkit's FileSelector (the maker's library, in no part): only the members the files call.
using System;
using System.Windows.Controls;
using Microsoft.Win32;

namespace zensaNix
{
    /// <summary>
    /// Shows the files chosen through Browse.
    /// </summary>
    public class FileSelector : TextBox
    {
        public FileSelector()
        {
            IsReadOnly = true;
        }

        public string[] FileNames { get; private set; } = new string[0];

        public event EventHandler FileNameChanged;

        /// <summary>
        /// Asks the user for one or more files; false when the dialog was cancelled.
        /// </summary>
        public bool Browse()
        {
            var dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = false };
            if (dialog.ShowDialog() != true)
                return false;
            FileNames = dialog.FileNames;
            Text = string.Join("; ", FileNames);
            FileNameChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }
}
