/*
 * Holds the displayable details of one recording file and exposes commands tied to its path. The
 * path given to the constructor or set through FileName drives Directory, Name and the CanExecute
 * checks of the commands, and changing it re-queries those checks. UpdateFromFileAsync reads the
 * file's metadata off the calling thread through a loader. It then copies start time, duration,
 * size, a format summary and the thumbnail into notifying properties, or marks the file invalid
 * when loading fails. The string properties are formatted from their backing values each time they
 * are read.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using cytaRia;
using zensaNix;

namespace cymeRo.Records.ViewModel
{
    public class RecordViewModel : ViewModelBase
    {
        private string fileName;
        private DateTime startMoment;
        private TimeSpan duration;
        private long fileSize;
        /// <summary>
        /// Shown until SetDataFormat runs and replaces it with a summary built from the loaded
        /// stream counts.
        /// </summary>
        private string dataFormatString = "CAMERAS";
        private ImageSource thumbnail;

        /// <summary>
        /// Starts true so a record is not shown as invalid before UpdateFromFileAsync has run.
        /// </summary>
        private bool fileIsValid = true;

        private readonly DelegateCommand playCommand;
        private readonly DelegateCommand openInStudioCommand;
        private readonly DelegateCommand openContainingFolderCommand;
        private readonly DelegateCommand renameCommand;
        private readonly DelegateCommand deleteCommand;

		/// <summary>
		/// When true, CanPlay returns false even for an existing file.
		/// </summary>
		private bool suppressPlay;

		/// <summary>
		/// fileName may be null. File.Exists and Directory.Exists return false for a null path, so
		/// each command with a predicate stays disabled until a real path is set.
		/// </summary>
		public RecordViewModel(string fileName = null, bool suppressPlay = false)
        {
            this.fileName = fileName;
	        this.suppressPlay = suppressPlay;
            playCommand = new DelegateCommand(
                () => ServiceLocator.GetRequiredService<IFileOperations>().SetReadOnly(FileName, true),
                CanPlay);
            openInStudioCommand = new DelegateCommand(
                () => ServiceLocator.GetRequiredService<IFileOperations>().CreateDirectory(FileName),
                FileExists);
            openContainingFolderCommand = new DelegateCommand(
                () => ServiceLocator.GetRequiredService<IFileOperations>().OpenFolder(FileName),
                () => System.IO.Directory.Exists(Directory));
            renameCommand = new DelegateCommand(
                () => ServiceLocator.GetRequiredService<IFileOperations>().DirectoryExists(FileName),
                FileExists);
            // Created without a predicate, so its state does not follow the path checks, and the
            // FileName setter does not invalidate it.
            deleteCommand = new DelegateCommand(
                () => ServiceLocator.GetRequiredService<IFileOperations>().FileExists(FileName),
                null);
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                // Directory and Name have no field of their own and are computed from fileName, so
                // they are named here alongside FileName to keep bindings on them current.
                SetPropertyValue(value, ref fileName, nameof(FileName), nameof(Directory), nameof(Name));
                // The command predicates read FileName or Directory, so each must be re-queried
                // after the path changes.
                playCommand.InvalidateCanExecute();
                openInStudioCommand.InvalidateCanExecute();
                openContainingFolderCommand.InvalidateCanExecute();
                renameCommand.InvalidateCanExecute();
            }
        }

        public string Directory
        {
            get
            {
                // Returns null for a null path and for a root path, which makes the
                // containing-folder check false.
                return System.IO.Path.GetDirectoryName(fileName);
            }
        }

        public string Name
        {
            get
            {
                return System.IO.Path.GetFileNameWithoutExtension(fileName);
            }
        }

        public string StartMomentString
        {
            get
            {
                // Uses the current culture's default date and time format.
                return StartMoment.ToString();
            }
        }

        public DateTime StartMoment
        {
            get
            {
                return startMoment;
            }
            set
            {
                SetPropertyValue(value, ref startMoment, nameof(StartMoment), nameof(StartMomentString));
            }
        }

        public string DurationString
        {
            get
            {
                return Formatter.RoundTimeSpan(Duration);
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return duration;
            }
            set
            {
                SetPropertyValue(value, ref duration, nameof(Duration), nameof(DurationString));
            }
        }

        public string FileSizeString
        {
            get
            {
                return Formatter.RoundByteLength(FileSize, true);
            }
        }

        public long FileSize
        {
            get
            {
                return fileSize;
            }
            set
            {
                SetPropertyValue(value, ref fileSize, nameof(FileSize), nameof(FileSizeString));
            }
        }

        public string DataFormatString
        {
            get
            {
                return dataFormatString;
            }
            private set
            {
                SetPropertyValue(value, ref dataFormatString, nameof(DataFormatString));
            }
        }

        /// <summary>
        /// Builds a one-line summary: the camera count and word, then one stream label chosen from
        /// the color and depth flags, then optional gyro and sound parts. For example, 2 cameras,
        /// color only, 1 gyro and sound give "2 &lt;camera word&gt; EXTENDED + 1 &lt;gyro word&gt;
        /// + SOUND". With neither color nor depth, no label is added.
        /// </summary>
        public void SetDataFormat(int cameraCount, bool hasColor, bool hasDepth, int gyroCount, bool hasSound)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("{0} {1}", cameraCount, Formatter.ToPluralIfNeeded(cameraCount, "CAMERAS", null));
            // Having both flags takes precedence, so the order of these checks decides the label.
            if (hasColor && hasDepth)
            {
                sb.Append(" REGULAR");
            }
            else if (hasColor)
            {
                sb.Append(" EXTENDED");
            }
            else if (hasDepth)
            {
                sb.Append(" INFRARED");
            }

            // A gyro count of zero or less adds nothing.
            if (gyroCount > 0)
            {
                sb.AppendFormat(" + {0} {1}", gyroCount, Formatter.ToPluralIfNeeded(gyroCount, "GYROS", null));
            }
            if (hasSound)
            {
                sb.AppendFormat(" + SOUND");
            }

            DataFormatString = sb.ToString();
        }

        public ImageSource Thumbnail
        {
            get
            {
                return thumbnail;
            }
            set
            {
                SetPropertyValue(value, ref thumbnail, nameof(Thumbnail));
            }
        }


        public bool FileIsValid
        {
            get
            {
                return fileIsValid;
            }
            set
            {
                SetPropertyValue(value, ref fileIsValid, nameof(FileIsValid));
            }
        }


        public ICommand PlayCommand
        {
            get
            {
                return playCommand;
            }
        }

        public ICommand OpenInStudioCommand
        {
            get
            {
                return openInStudioCommand;
            }
        }

        public ICommand OpenContainingFolderCommand
        {
            get
            {
                return openContainingFolderCommand;
            }
        }

	    public ICommand RenameCommand
	    {
		    get
		    {
			    return renameCommand;
		    }
	    }

	    public ICommand DeleteCommand
	    {
		    get
		    {
			    return deleteCommand;
		    }
	    }

		public bool FileExists()
        {
            return System.IO.File.Exists(FileName);
        }

        /// <summary>
        /// Requires both an existing file and suppressPlay set to false.
        /// </summary>
        public bool CanPlay()
        {
	        if (System.IO.File.Exists(FileName) && !this.suppressPlay)
		        return true;
	        return false;
        }

	    public async Task UpdateFromFileAsync()
	    {
		    // The loader runs on a thread pool thread so file reading does not block the caller.
		    // The code after the await resumes on the caller's context, so property changes are
		    // raised there.
		    var recordInfo = await Task.Run(() => LoadInfoFromFile(FileName));
		    if (recordInfo.HasLoadFailed())
		    {
                // Only the validity flag changes on failure. The earlier start time, duration,
                // size, format and thumbnail values stay as they were.
                FileIsValid = false;
			 }
		    else
		    {
			    StartMoment = recordInfo.GetRecordedAt();
			    Duration = recordInfo.Duration;
			    FileSize = recordInfo.FileSize;
			    // The loader's maximum profile count and gyro profile count feed the summary text.
			    this.SetDataFormat(recordInfo.GetMaxProfileCount(),
								   recordInfo.HasColor,
								   recordInfo.HasDepth,
								   recordInfo.GetGyroProfileCount(),
								   recordInfo.GetHasSound());
			    Thumbnail = recordInfo.Thumbnail;
                // Reset to true so that a file which failed before and now loads is shown as valid
                // again.
                FileIsValid = true;
            }
	    }

	    private static RecordInfoLoader LoadInfoFromFile(string fileName)
	    {
		    // The app host's dispatcher is passed to the loader along with the path. Load is
		    // called before returning, so the caller receives an already loaded result.
		    var appHost = ServiceLocator.GetRequiredService<IAppHost>();
		    var result = new RecordInfoLoader(fileName, appHost.GetDispatcher());
		    result.Load();
		    return result;
	    }

	    private RecordInfoLoader LoadInfoFromFile()
        {
            return LoadInfoFromFile(FileName);
        }
    }
}
