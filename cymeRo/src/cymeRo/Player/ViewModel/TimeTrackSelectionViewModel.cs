/*
 * Mirrors a SelectionModel's in and out points into read-only dependency properties so the UI can
 * bind to them. SetModel copies the current points, then subscribes to SelectionChanged so that
 * later changes are copied too. An IsVisible flag is kept alongside as a writable dependency
 * property.
 */
using System;
using System.Windows;

namespace cymeRo.Player.ViewModel
{
	internal sealed class TimeTrackSelectionViewModel : DependencyObject
	{
		private SelectionModel model;

		/// <summary>
		/// Only this class holds the key, so Start can be set only through SetStart and is
		/// read-only to bindings.
		/// </summary>
		private static readonly DependencyPropertyKey StartPropertyKey = DependencyProperty.RegisterReadOnly("Start", typeof(double), typeof(TimeTrackSelectionViewModel), new PropertyMetadata());

		public static readonly DependencyProperty StartProperty = StartPropertyKey.DependencyProperty;

		private static readonly DependencyPropertyKey EndPropertyKey = DependencyProperty.RegisterReadOnly("End", typeof(double), typeof(TimeTrackSelectionViewModel), new PropertyMetadata());

		public static readonly DependencyProperty EndProperty = EndPropertyKey.DependencyProperty;

		public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register("IsVisible", typeof(bool), typeof(TimeTrackSelectionViewModel));

		public double Start => (double)GetValue(StartProperty);

		public double End => (double)GetValue(EndProperty);

		public bool IsVisible
		{
			get
			{
				return (bool)GetValue(IsVisibleProperty);
			}
			set
			{
				SetValue(IsVisibleProperty, value);
			}
		}

		private void SetStart(double value)
		{
			SetValue(StartPropertyKey, value);
		}

		private void SetEnd(double value)
		{
			SetValue(EndPropertyKey, value);
		}

		public void SetModel(SelectionModel model)
		{
			// The old model is detached first so it stops pushing its points here; passing null
			// leaves Start and End at their last values.
			if (this.model != null)
			{
				this.model.SelectionChanged -= model_Change;
			}
			this.model = model;
			if (this.model != null)
			{
				// The current points are copied before subscribing, so the properties are correct
				// even if the selection never changes afterwards.
				SetStart(this.model.Selection.GetInPoint());
				SetEnd(this.model.Selection.GetOutPoint());
				this.model.SelectionChanged += model_Change;
			}
		}

		private void model_Change(object sender, EventArgs args)
		{
			SetStart(model.Selection.GetInPoint());
			SetEnd(model.Selection.GetOutPoint());
		}
	}
}
