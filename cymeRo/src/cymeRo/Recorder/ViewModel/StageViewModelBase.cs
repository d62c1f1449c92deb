/*
 * Base for recorder stage view models that holds an active flag, the video screens, the row width
 * and a full-screen index, raising change notifications for bound views. Stage hooks for enter,
 * leave, suspend and resume are empty virtuals for subclasses to fill.
 */
using zensaNix.VideoPanel;
using System;
using System.Linq;
using System.Collections.Generic;
namespace cymeRo.Recorder.ViewModel
{
    internal abstract class StageViewModelBase : zensaNix.ViewModelBase, IRecorderViewModelChild 
	{
		private volatile bool isActive;
		public bool IsActive
		{
			get => isActive;
			set
			{
				// Stored before notifying, so listeners and OnIsActiveChanged read the new value.
				isActive = value;
				OnPropertyChanged(nameof(IsActive));
				OnIsActiveChanged();
			}
		}

		protected virtual void OnIsActiveChanged()
		{
			// The displayed index depends on IsActive, so it must be re-announced here.
			OnPropertyChanged(nameof(FullScreenDeviceIndexToDisplay));
		}

		public virtual void OnEnter(RecorderStage? fromStage)
		{
		}

		public virtual void OnLeave(RecorderStage? toStage)
		{
		}
		public virtual void OnSuspend()
		{
		}
		public virtual void OnResume()
		{
		}

		public virtual String ResourceNameForModalRibbonTab
		{
			get { return null; }
		}

		public virtual void VerifyNotModal()
		{
		}

		private IEnumerable<VideoPanelScreen> videoScreens = Array.Empty<VideoPanelScreen>();
		public IEnumerable<VideoPanelScreen> VideoScreens
		{
			get => videoScreens;
			set => SetPropertyValue(value, ref videoScreens);
		}

		/// <summary>
		/// Starts at int.MaxValue; the setter rejects zero and negatives.
		/// </summary>
		private int screensInRow = int.MaxValue;
		public int VideoScreensInRow
		{
			get => screensInRow;
			set
			{
				if (value <= 0)
					throw new ArgumentOutOfRangeException(nameof(VideoScreensInRow), "value must be more than zero");
				SetPropertyValue(value, ref screensInRow);
			}
		}

		private int fullScreenIndex = -1;
		public int FullScreenDeviceIndex
		{
			get => fullScreenIndex;
			// Also re-announces the derived index; for example, setting 2 while inactive still
			// displays -1.
			set => SetPropertyValue(value, ref fullScreenIndex, nameof(FullScreenDeviceIndex), nameof(FullScreenDeviceIndexToDisplay));
		}

		public virtual int FullScreenDeviceIndexToDisplay 
			=> IsActive ? FullScreenDeviceIndex : -1;

		public void ExitFullScreen()
		{
			// Only tags implementing IDeviceWithScreenViewModel are reset; entries with a null
			// Screen are skipped.
			foreach(var screen in VideoScreens.Select(s => s.Tag).OfType<IDeviceWithScreenViewModel>())
			{
				if (screen.Screen == null)
					continue;
				screen.Screen.IsFullScreen = false;
			}
		}

	}
}
