/*
 * Connects a SelectionModel's trim range to editable, bindable in and out points, plus commands
 * that set, jump to or clear them on a VideoPlayer. The model stores 0-based frame indices, while
 * InPoint and OutPoint hold 1-based numbers for display. Editing either property first coerces the
 * value into 1..FrameCount, then writes the matching frame index back to the model. In the other
 * direction, SelectionChanged from the model refreshes both properties. SetModel attaches or
 * detaches the model and player together, and its IsEnabled flag gates every command.
 */
using zensaNix;
using System;
using System.Windows;
using System.Windows.Input;

namespace cymeRo.Player.ViewModel
{
	internal sealed class TrimmingViewModel : DependencyObject
	{
		private SelectionModel model;

		private VideoPlayer player;

		private readonly ICommand setInPointCommand;

		private readonly ICommand gotoInPointCommand;

		private readonly ICommand setOutPointCommand;

		private readonly ICommand gotoOutPointCommand;

		private readonly ICommand clearPointsCommand;

		/// <summary>
		/// Both points default to 0, which CoercePointProperty raises to 1.
		/// </summary>
		public static readonly DependencyProperty InPointProperty = RegisterPointProperty("InPoint", InPointPropertyChanged);

		public static readonly DependencyProperty OutPointProperty = RegisterPointProperty("OutPoint", OutPointPropertyChanged);

		/// <summary>
		/// Read-only to bindings; only the private Maximum setter, fed from FrameCount, writes it.
		/// </summary>
		private static readonly DependencyPropertyKey MaximumPropertyKey = DependencyProperty.RegisterReadOnly("Maximum", typeof(int), typeof(TrimmingViewModel), new PropertyMetadata());

		public static readonly DependencyProperty MaximumProperty = MaximumPropertyKey.DependencyProperty;

		private static readonly DependencyPropertyKey MaximumDigitsPropertyKey = DependencyProperty.RegisterReadOnly("MaximumDigits", typeof(int), typeof(TrimmingViewModel), new PropertyMetadata());

		public static readonly DependencyProperty MaximumDigitsProperty = MaximumDigitsPropertyKey.DependencyProperty;

		public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(TrimmingViewModel));

		private ICommand CreateCommand(Action action)
		{
			// Every command's CanExecute follows IsEnabled, which SetModel turns on only when a
			// model is attached.
			return new DelegateCommand(action, () => IsEnabled);
		}

		/// <summary>
		/// The player is paused before seeking so that playback does not move it away from the
		/// requested frame.
		/// </summary>
		private void GotoFrame(int frameIndex)
		{
			player.Pause();
			player.FrameIndex = frameIndex;
		}

		public TrimmingViewModel()
		{
			setInPointCommand = CreateCommand(SetInPoint);
			gotoInPointCommand = CreateCommand(GotoInPoint);
			setOutPointCommand = CreateCommand(SetOutPoint);
			gotoOutPointCommand = CreateCommand(GotoOutPoint);
			clearPointsCommand = CreateCommand(ClearPoints);
		}

		private static DependencyProperty RegisterPointProperty(string propertyName, PropertyChangedCallback propertyChangedCallback)
		{
			return DependencyProperty.Register(propertyName, typeof(int), typeof(TrimmingViewModel), new PropertyMetadata(0, propertyChangedCallback, CoercePointProperty));
		}

		public int InPoint
		{
			get
			{
				return (int)GetValue(InPointProperty);
			}
			set
			{
				SetValue(InPointProperty, value);
			}
		}

		private void SetInPoint()
		{
			if (model != null)
			{
				// The player is assumed non-null whenever a model is set, because SetModel assigns
				// both together.
				model.SetInPoint(player.FrameIndex);
			}
		}

		private void GotoInPoint()
		{
			if (model != null)
			{
				GotoFrame(model.Selection.GetInPoint());
			}
		}

		public int OutPoint
		{
			get
			{
				return (int)GetValue(OutPointProperty);
			}
			set
			{
				SetValue(OutPointProperty, value);
			}
		}

		private void SetOutPoint()
		{
			if (model != null)
			{
				model.SetOutPoint(player.FrameIndex);
			}
		}

		private void GotoOutPoint()
		{
			if (model != null)
			{
				GotoFrame(model.Selection.GetOutPoint());
			}
		}

		public int Maximum
		{
			get
			{
				return (int)GetValue(MaximumProperty);
			}
			private set
			{
				SetValue(MaximumPropertyKey, value);
				// The digit count is derived from the frame count, e.g. 250 frames gives log10 ≈
				// 2.398, which rounds up to 3.
				MaximumDigits = (int)Math.Ceiling(Math.Log10(value));
			}
		}

		public int MaximumDigits
		{
			get
			{
				return (int)GetValue(MaximumDigitsProperty);
			}
			private set
			{
				SetValue(MaximumDigitsPropertyKey, value);
			}
		}

		public bool IsEnabled
		{
			get
			{
				return (bool)GetValue(IsEnabledProperty);
			}
			set
			{
				SetValue(IsEnabledProperty, value);
			}
		}

		public ICommand SetInPointCommand => setInPointCommand;

		public ICommand GotoInPointCommand => gotoInPointCommand;

		public ICommand SetOutPointCommand => setOutPointCommand;

		public ICommand GotoOutPointCommand => gotoOutPointCommand;

		public ICommand ClearPointsCommand => clearPointsCommand;

		private void ClearPoints()
		{
			if (model != null)
			{
				model.ResetPoints();
			}
		}

		private static int GetPointToView(int frameIndex)
		{
			// Frame index 0 is shown as point 1.
			return frameIndex + 1;
		}

		private static int GetFrameIndexFromView(int point)
		{
			return point - 1;
		}

		private void RefreshPointProperties()
		{
			// Each assignment goes through coercion and the changed callback, which writes the
			// value back to the model as a frame index.
			InPoint = GetPointToView(model.Selection.GetInPoint());
			OutPoint = GetPointToView(model.Selection.GetOutPoint());
		}

		public void SetModel(SelectionModel model, VideoPlayer player)
		{
			if (this.model != null)
			{
				this.model.SelectionChanged -= model_Change;
			}
			this.model = model;
			this.player = player;
			// A null model disables the commands and resets both points to their default; after
			// coercion they read 1.
			if (this.model == null)
			{
				IsEnabled = false;
				ClearValue(InPointProperty);
				ClearValue(OutPointProperty);
				ClearValue(MaximumPropertyKey);
				return;
			}
			Maximum = this.model.FrameCount;
			RefreshPointProperties();
			// Subscribing after the initial refresh means later selection changes keep the
			// properties in step.
			this.model.SelectionChanged += model_Change;
			IsEnabled = true;
		}

		private void model_Change(object sender, EventArgs args)
		{
			RefreshPointProperties();
		}

		private static void PointPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args, Action<SelectionModel, int> changePointAction)
		{
			TrimmingViewModel trimmingViewModel = (TrimmingViewModel)d;
			// With no model attached the new value is kept only in the property; otherwise it is
			// converted back, e.g. point 10 becomes frame index 9.
			if (trimmingViewModel.model != null)
			{
				changePointAction(trimmingViewModel.model, GetFrameIndexFromView((int)args.NewValue));
			}
		}

		private static void InPointPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			PointPropertyChanged(d, args, delegate(SelectionModel m, int v)
			{
				m.SetInPoint(v);
			});
		}

		private static void OutPointPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			PointPropertyChanged(d, args, delegate(SelectionModel m, int v)
			{
				m.SetOutPoint(v);
			});
		}

		/// <summary>
		/// Clamps a point to 1..FrameCount, e.g. with 120 frames 0 becomes 1 and 500 becomes 120;
		/// without a model only the lower bound applies.
		/// </summary>
		private static object CoercePointProperty(DependencyObject d, object baseValue)
		{
			int num = (int)baseValue;
			num = Math.Max(num, 1);
			TrimmingViewModel trimmingViewModel = (TrimmingViewModel)d;
			if (trimmingViewModel.model != null)
			{
				num = Math.Min(trimmingViewModel.model.FrameCount, num);
			}
			return num;
		}
	}
}
