using System.IO;
using System.Runtime.Serialization;
using cymeRo.ViewModel;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.Home
{
    /// <summary>
    /// A record's Rename and Delete commands hand the record's file name on to the program's file
    /// operations (MainWindowViewModel), tested here on their own: RecordViewModel itself holds a
    /// WPF image and can't be made under Mono.
    /// </summary>
    public class RecordTests
    {
        [Fact]
        public void ARecordIsRenamedAndDeletedOnDiskAndTheHomePageIsTold()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "take.rec");
            string renamed = Path.Combine(folder, "take 2.rec");
            File.WriteAllText(file, "");
            var bus = new EventBus();
            ServiceLocator.Register(bus);
            var dialogs = new Dialogs();
            ServiceLocator.Register<IDialogService>(dialogs);
            // The main window's modules hold WPF bitmaps: the file operations are taken without them.
            var fileOperations = (IFileOperations)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
            PairEventArgs rename = null;
            FileNameEventArgs deletion = null;
            bus.Subscribe<PairEventArgs>(e => rename = e);
            bus.Subscribe<FileNameEventArgs>(e => deletion = e);

            // Rename: the user cancels the new name, then gives one.
            Assert.False(fileOperations.DirectoryExists(file));
            Assert.True(File.Exists(file));
            Assert.Null(rename);
            dialogs.PromptAnswer = renamed;
            Assert.True(fileOperations.DirectoryExists(file));
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(renamed));
            Assert.Equal(file, rename.FirstText());
            Assert.Equal(renamed, rename.SecondText());

            // Delete: the user declines, then confirms.
            dialogs.Answer = false;
            Assert.False(fileOperations.FileExists(renamed));
            Assert.True(File.Exists(renamed));
            Assert.Null(deletion);
            dialogs.Answer = true;
            Assert.True(fileOperations.FileExists(renamed));
            Assert.False(File.Exists(renamed));
            Assert.Equal(renamed, deletion.FileName);
            Directory.Delete(folder);
        }
    }
}
