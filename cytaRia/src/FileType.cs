using System;
using System.IO;

namespace cytaRia
{
    /// <summary>
    /// A kind of file known by its extension.
    /// </summary>
    public class FileType
    {
        readonly string description;

        /// <param name="description">The name shown in file dialogs.</param>
        /// <param name="extension">The extension, with or without the leading dot.</param>
        public FileType(string description, string extension)
        {
            this.description = description;
            Extension = "." + extension.TrimStart('.');
        }

        /// <summary>
        /// The extension with its leading dot.
        /// </summary>
        public string Extension { get; }

        /// <summary>
        /// The filter of file dialogs, such as "Text files (*.txt)|*.txt".
        /// </summary>
        public string FileDialogFilter {
            get { return description + " (*" + Extension + ")|*" + Extension; }
        }

        public bool IsMatchingExtension(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName), Extension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file name with its extension replaced by this type's.
        /// </summary>
        public string SetExtension(string fileName)
        {
            return Path.ChangeExtension(fileName, Extension);
        }
    }

    /// <summary>
    /// Base of the classes that hold a program's file types as static fields.
    /// </summary>
    public abstract class FileTypesGroup
    {
    }
}
