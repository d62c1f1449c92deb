/*
 * Attached behaviour that, while Watch is true on an element, makes the read-only
 * WasMouseOverRecently flag true on every mouse move and false again after 5 seconds without
 * movement or as soon as the mouse leaves. Each element gets its own one-shot timer, kept in a
 * private attached property and restarted on every move. The timer fires off the UI thread, so its
 * reset is dispatched to the element. Setting Watch to false unhooks the handlers, disposes the
 * timer and clears the flag.
 */
using System;
using System.Windows;

namespace cymeRo.View
{
	public static class InputWatcher
	{
		/// <summary>
		/// The key stays private so only this class can set the flag; bindings read it through
		/// WasMouseOverRecentlyProperty.
		/// </summary>
		private static readonly DependencyPropertyKey WasMouseOverRecentlyPropertyKey =
			DependencyProperty.RegisterAttachedReadOnly("WasMouseOverRecently", typeof(Boolean), typeof(InputWatcher), new PropertyMetadata(false));

		public static readonly DependencyProperty WasMouseOverRecentlyProperty = WasMouseOverRecentlyPropertyKey.DependencyProperty;

		public static readonly DependencyProperty WatchProperty =
			DependencyProperty.RegisterAttached("Watch", typeof(Boolean), typeof(InputWatcher), new PropertyMetadata(OnWatchPropertyChanged));

		private static readonly DependencyProperty WatchTimerProperty =
			DependencyProperty.RegisterAttached("WatchTimer", typeof(System.Timers.Timer), typeof(InputWatcher));

		public static Boolean GetWasMouseOverRecently(UIElement element)
		{
			return (Boolean)element.GetValue(WasMouseOverRecentlyProperty);
		}

		public static void SetWatch(UIElement element, Boolean value)
		{
			element.SetValue(WatchProperty, value);
		}

		public static Boolean GetWatch(UIElement element)
		{
			return (Boolean)element.GetValue(WatchProperty);
		}

		private static void SetWatchTimer(UIElement element, System.Timers.Timer value)
		{
			element.SetValue(WatchTimerProperty, value);
		}

		private static System.Timers.Timer GetWatchTimer(UIElement element)
		{
			return (System.Timers.Timer)element.GetValue(WatchTimerProperty);
		}

		private static void OnWatchPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var element = sender as UIElement;
			if (element == null)
				return;

			if ((Boolean)args.NewValue)
			{
				// AutoReset false makes it fire once, 5000 ms after the last restart.
				var timer = new System.Timers.Timer { Interval = 5000, AutoReset = false };
				timer.Elapsed += (s, e) => OnTimerElapsed(element);
				SetWatchTimer(element, timer);

				// Starts the flag from the mouse state at the moment watching begins instead of
				// waiting for the next event.
				if (element.IsMouseOver)
					OnMouseMove(element);
				else
					OnMouseLeave(element);

				element.MouseMove += OnMouseMove;
				element.MouseLeave += OnMouseLeave;
			}
			else
			{
				element.MouseMove -= OnMouseMove;
				element.MouseLeave -= OnMouseLeave;

				var timer = GetWatchTimer(element);
				if (timer != null)
				{
					SetWatchTimer(element, null);
					timer.Dispose();
				}
				element.SetValue(WasMouseOverRecentlyPropertyKey, false);
			}
		}

		private static void OnMouseMove(Object sender, System.Windows.Input.MouseEventArgs e)
		{
			OnMouseMove((UIElement)sender);
		}

		private static void OnMouseMove(UIElement element)
		{
			var timer = GetWatchTimer(element);
			// Stop then Start restarts the full 5 s countdown from this move.
			timer.Stop();
			element.SetValue(WasMouseOverRecentlyPropertyKey, true);
			timer.Start();
		}

		private static void OnMouseLeave(Object sender, System.Windows.Input.MouseEventArgs e)
		{
			OnMouseLeave((UIElement)sender);
		}

		private static void OnMouseLeave(UIElement element)
		{
			GetWatchTimer(element).Stop();
			element.SetValue(WasMouseOverRecentlyPropertyKey, false);
		}

		private static void OnTimerElapsed(UIElement element)
		{
			// Elapsed runs on a thread-pool thread, and the dependency property may only be set on
			// the element's dispatcher thread.
			element.Dispatcher.BeginInvoke(() => element.SetValue(WasMouseOverRecentlyPropertyKey, false));
		}
	}
}
