/*
 * Coordinates a list of video panel screens through the control contexts found in their Tag
 * objects, skipping screens whose Tag provides none. Setting Screens subscribes to each context's
 * next and previous commands and property changes, and those handlers move full screen between
 * screens and clear it from the others when one becomes full screen. It also exposes the layouts
 * every screen supports, applies a chosen layout to all of them, and keeps the screens-per-row
 * count automatic until the user sets it. Contexts that are no longer in the list unsubscribe
 * themselves the next time they raise an event.
 */
using cymeRo;
using cymeRo.ViewModel;
using zensaNix.VideoPanel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

sealed class ScreenLayoutViewModel : zensaNix.ViewModelBase
{
	/// <summary>
	/// Never null: a null assignment to Screens stores an empty array instead.
	/// </summary>
	VideoPanelScreen[] screens = new VideoPanelScreen[0];
	int screensInRow = 1;
	/// <summary>
	/// Stays true until the user picks a row size, and while true the row size is recomputed
	/// whenever the list changes.
	/// </summary>
	bool isScreensInRowAutomatic = true;
	public IReadOnlyList<VideoPanelScreen> Screens
	{
		get
		{
			return screens;
		}
		set
		{
			if (value != null)
			{
				// Handlers are removed before being added, so assigning a list that still contains
				// a context does not attach its handlers twice.
				screens = value.ToArray();
				bool canScroll = screens.Length > 1;
				foreach (IScreenControlsDataContext context in screens.Select(GetContext))
				{
					if (context == null)
					{
						continue;
					}
					Unsubscribe(context);
					Subscribe(context, canScroll);
				}
			}
			else
			{
				screens = new VideoPanelScreen[0];
			}
			// Notifications go out before UpdateScreensInRow, which may change ScreensInRow and
			// raise its own change event.
			OnPropertiesChanged(nameof(Screens), nameof(HasMultipleScreens), nameof(FullScreenIndex), nameof(SelectedLayout), nameof(ScreensInRowMaximum));
			UpdateScreensInRow();
			OnPropertiesChanged(nameof(ScreensInRowMaximum), nameof(ScreensInRow));
		}
	}
	public bool HasMultipleScreens
	{
		get
		{
			return Screens.Count > 1;
		}
	}
	public int ScreensInRow
	{
		get
		{
			return screensInRow;
		}
		set
		{
			if (SetPropertyValue(value, ref screensInRow, nameof(ScreensInRow)))
			{
				isScreensInRowAutomatic = false;
			}
		}
	}
	void UpdateScreensInRow()
	{
		// For example, if the user chose 4 per row and the list shrinks to 3 screens, 4 exceeds
		// the maximum of 3 and automatic sizing resumes.
		isScreensInRowAutomatic |= ScreensInRow > ScreensInRowMaximum;
		isScreensInRowAutomatic |= Screens.Count == 0;
		if (isScreensInRowAutomatic)
		{
			ScreensInRow = ApplicationHelpers.GetLevelSize(screens.Length);
			// The ScreensInRow setter just cleared the flag, so it is restored to keep automatic
			// mode.
			isScreensInRowAutomatic = true;
		}
	}
	public int ScreensInRowMaximum
	{
		get
		{
			// At least 1, so an empty list still gives a usable row size.
			return Math.Max(1, Screens?.Count ?? 0);
		}
	}
	public IEnumerable<KeyValuePair<VideoScreenLayout, string>> AvailableLayouts
	{
		get
		{
			// The seed is every enum value, and each video context's list narrows it, so only
			// layouts shared by all screens remain; with no video contexts, every value is
			// offered.
			foreach (var layout in Screens.Select(GetContext).OfType<IVideoScreenControlsDataContext>().Select(context => context.AvailableLayouts).Aggregate(Enum.GetValues(typeof(VideoScreenLayout)).Cast<VideoScreenLayout>(), (all, layouts) => all.Intersect(layouts)))
			{
				KeyValuePair<VideoScreenLayout, string> item = new KeyValuePair<VideoScreenLayout, string>(layout, zensaNix.ValueConverters.EnumToDescriptionConverter.Convert(layout));
				yield return item;
			}
		}
	}
	public VideoScreenLayout? SelectedLayout
	{
		get
		{
			// Reports the layout of the first video context, assuming the setter has kept them all
			// equal; null when there is none.
			IVideoScreenControlsDataContext first = Screens.Select(GetContext).OfType<IVideoScreenControlsDataContext>().FirstOrDefault();
			if (first == null)
			{
				VideoScreenLayout? none;
				none = null;
				return none;
			}
			return first.Layout;
		}
		set
		{
			// A null assignment changes nothing.
			if (value.HasValue)
			{
				foreach (IVideoScreenControlsDataContext context in Screens.Select(GetContext).OfType<IVideoScreenControlsDataContext>())
				{
					context.Layout = value.Value;
				}
			}
		}
	}
	public int FullScreenIndex
	{
		get
		{
			// Index of the first screen whose context is full screen, or -1 when none is.
			return Screens.Select((screen, index) => new Pair8<VideoPanelScreen, int>(screen, index)).FirstOrDefault(pair => GetContext(pair.GetFirst())?.IsFullScreen ?? false)?.GetSecond() ?? -1;
		}
	}
	public void ClearFullScreen()
	{
		IScreenControlsDataContext current;
		foreach (IScreenControlsDataContext context in Screens.Select(GetContext))
		{
			current = context;
			if (current == null)
			{
				continue;
			}
			current.IsFullScreen = false;
		}
	}
	void Subscribe(IScreenControlsDataContext context, bool canScroll)
	{
		context.CanScrollScreens = canScroll;
		context.NextScreenCommandExecuted += OnNextScreenCommandExecuted;
		context.PreviousScreenCommandExecuted += OnPreviousScreenCommandExecuted;
		INotifyPropertyChanged notifier = context as INotifyPropertyChanged;
		if (notifier != null)
		{
			notifier.PropertyChanged += OnContextPropertyChanged;
		}
	}
	void Unsubscribe(IScreenControlsDataContext context)
	{
		context.NextScreenCommandExecuted -= OnNextScreenCommandExecuted;
		context.PreviousScreenCommandExecuted -= OnPreviousScreenCommandExecuted;
		INotifyPropertyChanged notifier = context as INotifyPropertyChanged;
		if (notifier != null)
		{
			notifier.PropertyChanged -= OnContextPropertyChanged;
		}
	}
	void OnNextScreenCommandExecuted(object sender, EventArgs e)
	{
		IScreenControlsDataContext context = (IScreenControlsDataContext)sender;
		ShiftFullScreen(context, 1);
	}
	void OnPreviousScreenCommandExecuted(object sender, EventArgs e)
	{
		IScreenControlsDataContext context = (IScreenControlsDataContext)sender;
		ShiftFullScreen(context, -1);
	}
	void ShiftFullScreen(IScreenControlsDataContext context, int offset)
	{
		int index = IndexOf(context);
		if (index < 0)
		{
			Unsubscribe(context);
			return;
		}
		// Adding Count keeps the dividend non-negative for the -1 step; with 3 screens, index 0
		// and offset -1 gives (0+3-1)%3 = 2, and index 2 with offset +1 gives 0.
		int nextIndex = (index + Screens.Count + offset) % Screens.Count;
		IScreenControlsDataContext next = GetContext(Screens[nextIndex]);
		if (next != null)
		{
			next.IsFullScreen = true;
		}
	}
	void OnContextPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		IScreenControlsDataContext context = (IScreenControlsDataContext)sender;
		// A context dropped from Screens still has handlers attached, so they are detached here on
		// its first event.
		if (IndexOf(context) < 0)
		{
			Unsubscribe(context);
			return;
		}
		if (e.PropertyName == nameof(IScreenControlsDataContext.IsFullScreen))
		{
			OnFullScreenChanged(context);
		}
	}
	void OnFullScreenChanged(IScreenControlsDataContext context)
	{
		if (context.IsFullScreen)
		{
			IScreenControlsDataContext other;
			foreach (IScreenControlsDataContext item in Screens.Select(GetContext))
			{
				other = item;
				if (other == null)
				{
					continue;
				}
				if (other != context)
				{
					other.IsFullScreen = false;
				}
			}
			OnPropertyChanged(nameof(FullScreenIndex));
		}
		else if (FullScreenIndex < 0)
		{
			// When a screen leaves full screen, FullScreenIndex is announced only if no screen is
			// full screen any more; a screen taking over announces it through the branch above.
			OnPropertyChanged(nameof(FullScreenIndex));
		}
	}
	int IndexOf(IScreenControlsDataContext context)
	{
		// Match by context reference, then find the screen's position in the backing array.
		VideoPanelScreen screen = Screens.FirstOrDefault(candidate => GetContext(candidate) == context);
		if (screen != null)
		{
			return Array.IndexOf(screens, screen);
		}
		return -1;
	}
	static IScreenControlsDataContext GetContext(VideoPanelScreen s)
	{
		// Null when the Tag is not a context provider, which callers treat as a screen without
		// controls.
		return (s.Tag as IScreenControlsDataContextProvider)?.ScreenControlsDataContext;
	}
}
