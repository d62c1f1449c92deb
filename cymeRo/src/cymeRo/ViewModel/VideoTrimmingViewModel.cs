/*
 * Connects a frame-range model and a frame player to a WPF trimming panel. The view binds to
 * InPoint and OutPoint, which are 1-based frame numbers clamped to 1..FrameCount, while the model
 * works with 0-based frame indexes. Changes flow both ways: edits to the properties call SetStart
 * or SetEnd on the model, and the model's interval-changed event rewrites the properties. SetModel
 * attaches a model and a player. Until then every command handler does nothing, and IsEnabled,
 * which defaults to false, disables all five commands.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using zensaNix;

namespace cymeRo.ViewModel
{
    internal sealed class VideoTrimmingViewModel : DependencyObject
    {
        private readonly ICommand setInPointCommand;
        private readonly ICommand gotoInPointCommand;
        private readonly ICommand setOutPointCommand;
        private readonly ICommand gotoOutPointCommand;
        private readonly ICommand clearPointsCommand;
        /// <summary>
        /// Every command built by CreateCommand is added here, so OnIsEnabledPropertyChanged can
        /// make all of them requery CanExecute.
        /// </summary>
        private readonly List<DelegateCommand> allCommands = new List<DelegateCommand>();
        private FramePlayer player;
        private FrameRangeModel model;

        /// <summary>
        /// The commands are created here rather than in field initializers because C# field
        /// initializers cannot call the instance method CreateCommand.
        /// </summary>
        public VideoTrimmingViewModel()
        {
            setInPointCommand = CreateCommand(SetInPoint);
            gotoInPointCommand = CreateCommand(GotoInPoint);
            setOutPointCommand = CreateCommand(SetOutPoint);
            gotoOutPointCommand = CreateCommand(GotoOutPoint);
            clearPointsCommand = CreateCommand(ClearPoints);
        }

        public static readonly DependencyProperty InPointProperty = RegisterPointProperty("InPoint", InPointPropertyChanged);
        public static readonly DependencyProperty OutPointProperty = RegisterPointProperty("OutPoint", OutPointPropertyChanged);

        private static readonly DependencyPropertyKey MaximumPropertyKey = DependencyProperty.RegisterReadOnly("Maximum", typeof(int), typeof(VideoTrimmingViewModel), new PropertyMetadata());
        public static readonly DependencyProperty MaximumProperty = MaximumPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey MaximumDigitsPropertyKey = DependencyProperty.RegisterReadOnly("MaximumDigits", typeof(int), typeof(VideoTrimmingViewModel), new PropertyMetadata());
        public static readonly DependencyProperty MaximumDigitsProperty = MaximumDigitsPropertyKey.DependencyProperty;

        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(VideoTrimmingViewModel), new PropertyMetadata(OnIsEnabledPropertyChanged));

        private DelegateCommand CreateCommand(Action action)
        {
            // CanExecute reads IsEnabled on every query, so all commands switch on and off
            // together.
            var result = new DelegateCommand(action, () => IsEnabled);
            allCommands.Add(result);
            return result;
        }

        private void GotoFrame(int frameIndex)
        {
            // The player is stopped before the seek; both Goto commands reach the player only
            // through this method.
            player.Stop();
            player.FrameIndex = frameIndex;
        }

        private static DependencyProperty RegisterPointProperty(string propertyName, PropertyChangedCallback propertyChangedCallback)
        {
            return DependencyProperty.Register(
                name: propertyName,
                propertyType: typeof(int),
                ownerType: typeof(VideoTrimmingViewModel),
                typeMetadata: new PropertyMetadata(0, propertyChangedCallback, CoercePointProperty));
        }

        public int InPoint
        {
            get { return (int)GetValue(InPointProperty); }
            set { SetValue(InPointProperty, value); }
        }

        private void SetInPoint()
        {
            if(model != null)
            {
                // The player's current 0-based frame becomes the start. InPoint is not set here;
                // it changes only if the model raises its interval-changed event.
                model.SetStart(player.FrameIndex);
            }
        }

        private void GotoInPoint()
        {
            if(model != null)
            {
                GotoFrame(model.Interval.GetStart());
            }
        }

        public int OutPoint
        {
            get { return (int)GetValue(OutPointProperty); }
            set { SetValue(OutPointProperty, value); }
        }

        private void SetOutPoint()
        {
            if(model != null)
            {
                model.SetEnd(player.FrameIndex);
            }
        }

        private void GotoOutPoint()
        {
            if(model != null)
            {
                GotoFrame(model.Interval.GetEnd());
            }
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            private set
            {
                SetValue(MaximumPropertyKey, value);
                // Digit count of the maximum, floored at one digit: 250 gives floor(log10 250) =
                // 2, plus 1 = 3; 0 and 1 both give 1, because Math.Max turns 0 into 1 and log10 1
                // is 0.
                MaximumDigits = (int)Math.Floor(Math.Log10(Math.Max(value, 1))) + 1;
            }
        }

        public int MaximumDigits
        {
            get { return (int)GetValue(MaximumDigitsProperty); }
            private set { SetValue(MaximumDigitsPropertyKey, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public ICommand SetInPointCommand
        {
            get { return setInPointCommand; }
        }

        public ICommand GotoInPointCommand
        {
            get { return gotoInPointCommand; }
        }

        public ICommand SetOutPointCommand
        {
            get { return setOutPointCommand; }
        }

        public ICommand GotoOutPointCommand
        {
            get { return gotoOutPointCommand; }
        }

        public ICommand ClearPointsCommand
        {
            get { return clearPointsCommand; }
        }

        private void ClearPoints()
        {
            if(model != null)
            {
                model.ResetInterval();
            }
        }

        private static int GetPointToView(int frameIndex)
        {
            // Frame index 0 is shown as point 1, and GetFrameIndexFromView reverses this.
            return frameIndex + 1;
        }

        private static int GetFrameIndexFromView(int point)
        {
            return point - 1;
        }

        private void RefreshPointProperties()
        {
            // These setters pass through CoercePointProperty. When the stored value actually
            // changes, they also pass through the changed callbacks, which send the coerced point
            // back to SetStart or SetEnd as an index.
            InPoint = GetPointToView(model.Interval.GetStart());
            OutPoint = GetPointToView(model.Interval.GetEnd());
        }

        public void SetModel(FrameRangeModel model, FramePlayer player)
        {
            // The handler is detached from the previous model first; otherwise that model's events
            // would still trigger refreshes after it has been replaced.
            if(this.model != null)
            {
                this.model.RemoveIntervalChanged(model_Change);
            }

            this.model = model;
            this.player = player;

            // A null model disables the commands and returns InPoint, OutPoint and Maximum to
            // their defaults; the player argument is still stored.
            if(this.model == null)
            {
                IsEnabled = false;
                ClearValue(InPointProperty);
                ClearValue(OutPointProperty);
                ClearValue(MaximumPropertyKey);
                return;
            }

            // The model is assigned before this point, so coercion during the refresh clamps
            // against the new FrameCount. The handler is attached only after the first refresh,
            // and IsEnabled is set last so the commands requery once everything is in place.
            Maximum = this.model.FrameCount;
            RefreshPointProperties();

            this.model.AddIntervalChanged(model_Change);
            IsEnabled = true;
        }

        private void model_Change(object sender, EventArgs args)
        {
            RefreshPointProperties();
        }

        private static void PointPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args, Action<FrameRangeModel, int> changePointAction)
        {
            var viewModel = (VideoTrimmingViewModel) d;
            if(viewModel.model != null)
            {
                // NewValue has already been coerced, so with FrameCount 300 the model receives an
                // index from 0 to 299.
                changePointAction(viewModel.model, GetFrameIndexFromView((int)args.NewValue));      
            }
        }

        private static void InPointPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            PointPropertyChanged(d, args, (model, value) => model.SetStart(value));
        }

        private static void OutPointPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            PointPropertyChanged(d, args, (model, value) => model.SetEnd(value));
        }

        private static object CoercePointProperty(DependencyObject d, object baseValue)
        {
            var result = (int) baseValue;
            // Examples: 0 becomes 1, and 500 with FrameCount 300 becomes 300. With no model only
            // the lower bound applies, and if FrameCount is 0 the Min step returns 0.
            result = Math.Max(result, 1);
            var viewModel = (VideoTrimmingViewModel) d;
            if(viewModel.model != null)
            {
                result = Math.Min(viewModel.model.FrameCount, result);
            }
            return result;
        }

        private static void OnIsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = (VideoTrimmingViewModel) d;
            // Needed because CanExecute depends on IsEnabled, and the command objects cannot see
            // when that property changes.
            viewModel.allCommands.ForEach(c => c.InvalidateCanExecute());
        }
    }
}
