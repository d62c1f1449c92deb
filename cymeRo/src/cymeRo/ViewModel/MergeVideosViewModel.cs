/*
 * Keeps a sorted list of input videos with no duplicates, plus an output path, and merges them
 * through a VideoMergerViewModel when the merge command runs. Each added file is inserted at its
 * place in the order set by CompareInputFileNames. When the output path is blank, it is derived
 * from an input file. MergeAsync creates the cancellation source that TryCancel and MergeAsyncCore
 * share, then takes either the interactive path (confirmations, shown errors) or the automatic
 * path (exceptions propagate). Changes to the inputs, to the output path or to the merger's
 * IsRunning re-evaluate whether the command can execute.
 */
using zensaNix;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;

namespace cymeRo.ViewModel
{
	internal class MergeVideosViewModel : ViewModelBase
	{
		/// <summary>
		/// In automatic mode a failed precondition throws instead of disabling the command, and
		/// PlayWhenFinished always reads false.
		/// </summary>
		readonly bool isAutomaticMode;
		readonly ObservableCollection<string> inputFiles = new ObservableCollection<string>();
		string outputFile;
		readonly DelegateCommand mergeCommand;
		readonly VideoMergerViewModel merger = new VideoMergerViewModel();
		/// <summary>
		/// Replaced by each MergeAsync call and disposed when that call ends.
		/// </summary>
		CancellationTokenSource cancellation;

		public MergeVideosViewModel(bool isAutomaticMode = false)
		{
			this.isAutomaticMode = isAutomaticMode;

			this.mergeCommand = new DelegateCommand(
				async () => await MergeAsync(),
				this.CanMerge);
			this.merger.PropertyChanged += this.merger_PropertyChanged;
		}

		static readonly TraceWriter trace = new TraceWriter(typeof(MergeVideosViewModel));

		public bool IsAutomaticMode { get { return this.isAutomaticMode; } }

		#region Actions

		/// <summary>
		/// Returns false only when a merge is running and the user declines to stop it; otherwise
		/// it cancels any running merge and returns true.
		/// </summary>
		public bool TryCancel()
		{
			if (this.merger.IsRunning)
			{
				if (!ViewModelHelper.SafeAskConfirmation(
					LocalizedStrings3.LocalizedText056(),
					LocalizedStrings3.LocalizedText018(),
					true))
					return false;

				this.cancellation.Cancel();
			}

			return true;
		}

		#endregion

		#region Input files

		public string FileFilter { get { return ImageFileTypes.Default.FileDialogFilter; } }

		public IReadOnlyCollection<string> InputFiles { get { return this.inputFiles; } }
		public void AddInputFiles(IEnumerable<string> fileNames)
		{
			foreach (var fileName in fileNames)
			{
				// Names are matched ignoring case, so "A.mp4" and "a.mp4" count as one file.
				if (this.inputFiles.Contains(fileName, StringComparer.CurrentCultureIgnoreCase))
					continue;

				var index = 0;
				// Skips every entry that sorts at or before the new name, so the list stays
				// ordered and equal-ranking names keep their insertion order; with ranks [-1, 2,
				// 5], a new rank 3 goes in at index 2.
				while (index < this.inputFiles.Count && CompareInputFileNames(this.inputFiles[index], fileName) <= 0)
					++index;
				this.inputFiles.Insert(index, fileName);

				if (string.IsNullOrWhiteSpace(this.OutputFile))
				{
					this.OutputFile = FileNameHelper.ChangeFileName(fileName, true);
				}
			}
			// Fallback for when the output is still blank, for example because every name in this
			// call was a duplicate.
			if (string.IsNullOrWhiteSpace(this.OutputFile) && this.InputFiles.Any())
			{
				this.OutputFile = FileNameHelper.ChangeFileName(this.InputFiles.First(), false);
			}
			this.mergeCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// Ranks merge videos at -1, numbered renders by their number and everything else at
		/// int.MaxValue, then breaks ties by name ignoring case; for example, a merge video sorts
		/// before render 3, which sorts before render 10, which sorts before an unnumbered file.
		/// </summary>
		static int CompareInputFileNames(string fileName1, string fileName2)
		{
			int GetInputRenderNumber(string fn)
			{
				if (FileNameHelper.IsMergeVideo(fn))
					return -1;

				if (FileNameHelper.TryGetInputRenderNumber(fn, out var number))
					return number;

				return int.MaxValue;
			}

			var number1 = GetInputRenderNumber(fileName1);
			var number2 = GetInputRenderNumber(fileName2);
			if (number1 < number2) return -1;
			if (number1 > number2) return +1;

			return string.Compare(fileName1, fileName2, StringComparison.CurrentCultureIgnoreCase);
		}

		#endregion

		#region Output file

		public string OutputFile
		{
			get { return this.outputFile; }
			set
			{
				SetPropertyValue(value, ref this.outputFile);
				this.mergeCommand.InvalidateCanExecute();
			}
		}

		public bool PlayWhenFinished
		{
			get
			{
				if (this.IsAutomaticMode)
					return false;
				return playWhenFinished;
			}
			set { SetPropertyValue(value, ref playWhenFinished); }
		}
		/// <summary>
		/// Static, so a value set on one instance is seen by every instance.
		/// </summary>
		private static bool playWhenFinished = true;

		#endregion

		#region Merger subviewmodel

		public VideoMergerViewModel Merger { get { return this.merger; } }

		#endregion

		#region Command

		public ICommand MergeCommand { get { return this.mergeCommand; } }

		/// <summary>
		/// Needs an idle merger, at least two inputs and a non-blank output path.
		/// </summary>
		bool CanMerge()
		{
			if (this.merger.IsRunning)
				return false;
			if (this.InputFiles.Count <= 1)
				return false;
			if (string.IsNullOrWhiteSpace(this.OutputFile))
				return false;
			return true;
		}

		/// <summary>
		/// Applies the same checks as CanMerge, but throws instead; only the two input conditions
		/// raise ApplicationException with localized messages.
		/// </summary>
		void CheckCanMerge()
		{
			if (this.merger.IsRunning)
				throw new InvalidOperationException("Program error");
			if (this.InputFiles.Count <= 1)
				throw new ApplicationException(LocalizedStrings3.LocalizedText050());
			if (string.IsNullOrWhiteSpace(this.OutputFile))
				throw new ApplicationException(LocalizedStrings3.LocalizedText053());
		}

		/// <summary>
		/// After the run, a cancelled automatic merge throws OperationCanceledException, while a
		/// cancelled interactive merge returns quietly; in both cases OnMerged is skipped.
		/// </summary>
		public async Task MergeAsync()
		{
			this.cancellation = new CancellationTokenSource();
			try
			{
				var success = this.IsAutomaticMode
					? await this.MergeAsyncAuto()
					: await this.MergeAsyncUser();

				if (this.IsAutomaticMode)
					this.cancellation.Token.ThrowIfCancellationRequested();
				else if (this.cancellation.Token.IsCancellationRequested)
					return;

				if (success)
				{
					this.OnMerged();
				}
			}
			finally
			{
				this.cancellation?.Dispose();
			}
		}

		async Task<bool> MergeAsyncUser()
		{
			if (!this.CanMerge())
				return false;

			// Overwriting an existing output file needs the user's confirmation.
			if (File.Exists(this.OutputFile))
				if (!ViewModelHelper.SafeAskConfirmation(
					LocalizedStrings3.LocalizedText056(),
					LocalizedStrings3.LocalizedText028(),
					true))
					return false;

			try
			{
				await this.MergeAsyncCore();
			}
			catch (ApplicationException exc)
			{
				ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText056(), exc.Message);
				return false;
			}

			ViewModelHelper.CloseView(this);
			return true;
		}

		/// <summary>
		/// Closes the view even when the merge throws.
		/// </summary>
		async Task<bool> MergeAsyncAuto()
		{
			this.CheckCanMerge();

			try
			{
				await this.MergeAsyncCore();
			}
			finally
			{
				ViewModelHelper.CloseView(this);
			}

			return true;
		}

		async Task MergeAsyncCore()
		{
			await this.merger.RunAsync(
				this.InputFiles,
				this.OutputFile,
				this.cancellation.Token);
		}

		void OnMerged()
		{
			// When PlayWhenFinished is true, the output is only marked read-only; otherwise a
			// record for its full path is published, if an EventBus is registered.
			if (this.PlayWhenFinished)
			{
				ServiceLocator
					.GetRequiredService<IFileOperations>()
					.SetReadOnly(this.OutputFile, true);
				return;
			}

			var eventBus = ServiceLocator.GetService<EventBus>();
			if (eventBus != null)
			{
				var rvm = new Records.ViewModel.RecordViewModel(Path.GetFullPath(this.OutputFile), false);
				eventBus.Publish(new RecordEventArgs(rvm));
			}
		}

		void merger_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Merger.IsRunning))
			{
				this.mergeCommand.InvalidateCanExecute();
			}
		}

		#endregion
	}
}
