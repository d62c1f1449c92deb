/*
 * Code-behind for a timeline slider whose DataContext is an IPlaybackController. Values flow both
 * ways. User slider changes are queued at background priority and written to the controller's
 * TimeTrackValue. The controller's FrameIndex notifications are copied back into the slider with
 * the ValueChanged handler detached so they do not echo. When the slider's selection range is
 * enabled, mouse handlers let the user drag the selection start and end markers. A press within
 * 4.5 pixels of a marker is recorded, and a drag past the system threshold picks which marker
 * moves. Release restores the slider value held before the drag.
 */
namespace Views
{
  using System;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Input;

  using cymeRo.ViewModel;

  using zensaNix;

  public sealed partial class TimeTrackView : UserControl
  {
    public TimeTrackView()
    {
      this.InitializeComponent();

      // The thumb is searched for on first use rather than here; Single throws unless the slider
      // has exactly one Thumb descendant.
      this.m_thumbLazy = new Lazy<Thumb>(() => this.m_slider.EnumerateVisualDescendants<Thumb>().Single());

      // Passing true for handledEventsToo makes these handlers run even when the slider or its
      // parts have already marked the event handled.
      this.m_slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(this.Slider_PreviewMouseLeftButtonDown), true);
      this.m_slider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(this.Slider_PreviewMouseLeftButtonUp), true);
    }

    public static readonly DependencyProperty SelectionProperty =
        DependencyProperty.Register(
            "Selection",
            typeof(TimeTrackSelectionViewModel),
            typeof(TimeTrackView));

    public static readonly DependencyProperty MarkedFramesProperty = DependencyProperty.Register(
        "MarkedFrames",
        typeof(TimelineItem[]),
        typeof(TimeTrackView));

    /// <summary>
    /// The cast has no type check: a non-null DataContext that is not an IPlaybackController
    /// throws, and a null one yields null.
    /// </summary>
    private IPlaybackController GetController()
    {
      return (IPlaybackController)this.DataContext;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old data context to the new one, so only the
    /// current controller updates the slider.
    /// </summary>
    private void DataContext_OnChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (e.OldValue is INotifyPropertyChanged oldObj)
      {
        oldObj.PropertyChanged -= this.Obj_PropertyChanged;
      }

      if (e.NewValue is INotifyPropertyChanged newObj)
      {
        newObj.PropertyChanged += this.Obj_PropertyChanged;
      }
    }

    private void Obj_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only FrameIndex matters; the update is posted to the dispatcher so it runs on the UI
      // thread after the notifying code returns.
      if (e.PropertyName == "FrameIndex")
      {
        this.Dispatcher.BeginInvoke(new Action(this.Value_ChangedExternal));
      }
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      // Only the latest value is kept, so several changes made before the queued task runs
      // collapse into one controller update.
      this.m_newValue = this.m_slider.Value;
      this.Dispatcher.BeginInvoke(new Action(this.Slider_ValueChangedBgTask), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Slider_ValueChangedBgTask()
    {
      // Nothing is sent when the pending value was already cleared, either by an earlier queued
      // task or by Value_ChangedExternal.
      if (this.GetController() is var controller && controller != null && this.m_newValue != null)
      {
        controller.TimeTrackValue = this.m_newValue.Value;
      }

      this.m_newValue = null;
    }

    public TimeTrackSelectionViewModel Selection
    {
      get => (TimeTrackSelectionViewModel)this.GetValue(SelectionProperty);
      set => this.SetValue(SelectionProperty, value);
    }

    /// <summary>
    /// Pending slider value for the controller; null means nothing is pending.
    /// </summary>
    private double? m_newValue;

    // ReSharper disable once InconsistentNaming
    private readonly Lazy<Thumb> m_thumbLazy;

    /// <summary>
    /// Slider-relative position of a left press near a selection marker, cleared on button release
    /// or mouse leave.
    /// </summary>
    private System.Windows.Point? m_mouseDown;
    /// <summary>
    /// Set by SelectSelectionThumb once a drag starts and cleared on button release; at most one of
    /// the two is set.
    /// </summary>
    private bool m_movingStartThumb, m_movingEndThumb;
    /// <summary>
    /// Slider value from before a marker drag, restored on release because MoveSelectionRange moves
    /// the value along with the marker.
    /// </summary>
    private double m_oldThumbValue;

    private Thumb GetThumb()
    {
      return this.m_thumbLazy.Value;
    }

    private void Slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (!this.m_slider.IsSelectionRangeEnabled)
      {
        return;
      }

      // Presses on the value thumb are left to the slider's own dragging.
      if (this.GetThumb().InputHitTest(e.GetPosition(this.GetThumb())) != null)
      {
        return; // prevent conflicts
      }

      var mouseDownPos = e.GetPosition(this.m_slider);

      // Only presses within 4.5 pixels of a selection marker are taken over and marked handled;
      // all others fall through to the slider.
      if (this.GetSelectionValueFromPixel(mouseDownPos.X) is { } valueFromPixel)
      {
        // allow moving thumbs on first click
        if (e.ClickCount >= 2)
        {
          // A double-click snaps the clicked marker to the current slider value; when both markers
          // share a value, the start is the one changed.
          if (valueFromPixel == this.m_slider.SelectionStart)
          {
            this.m_slider.SelectionStart = this.m_slider.Value;
          }
          else
          {
            this.m_slider.SelectionEnd = this.m_slider.Value;
          }
        }
        else
        {
          this.m_mouseDown = mouseDownPos;
        }

        e.Handled = true;
      }
    }

    private void Slider_MouseMove(object sender, MouseEventArgs e)
    {
      _ = sender;

      if (!this.m_slider.IsSelectionRangeEnabled)
      {
        return;
      }

      var mouseMovePos = e.GetPosition(this.m_slider);

      var mouseDown = this.m_mouseDown != null;
      var movingSelection = this.m_movingStartThumb || this.m_movingEndThumb;

      // A marker is chosen only once per press; later moves keep using it.
      if (!movingSelection && mouseDown)
      {
        this.SelectSelectionThumb(mouseMovePos);
        movingSelection = this.m_movingStartThumb || this.m_movingEndThumb;
      }

      if (movingSelection)
      {
        this.MoveSelectionRange(mouseMovePos);
      }

      var hoveringOverThumb = this.GetThumb().InputHitTest(e.GetPosition(this.GetThumb())) != null;
      this.UpdateThumbToolTip(mouseMovePos, movingSelection, hoveringOverThumb);
    }

    private void Slider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      _ = sender;

      if (!this.m_slider.IsSelectionRangeEnabled)
      {
        return;
      }

      // Ending a drag releases the capture and puts the slider value back where it was before the
      // drag.
      if (this.m_movingStartThumb || this.m_movingEndThumb)
      {
        this.m_slider.ReleaseMouseCapture();
        this.m_movingStartThumb = false;
        this.m_movingEndThumb = false;
        this.m_slider.Value = this.m_oldThumbValue;

        e.Handled = true;
      }

      if (this.m_mouseDown != null)
      {
        this.m_mouseDown = null;
        e.Handled = true;
      }
    }

    private void Slider_OnMouseLeave(object sender, MouseEventArgs e)
    {
      _ = sender;
      _ = e;

      this.m_mouseDown = null;
    }

    private void SelectSelectionThumb(System.Windows.Point mouseMovePos)
    {
      // Nothing is chosen until the pointer moves past the system drag distance from the press
      // point in either direction.
      if (Math.Abs(mouseMovePos.X - this.m_mouseDown.Value.X) > SystemParameters.MinimumHorizontalDragDistance
          || Math.Abs(mouseMovePos.Y - this.m_mouseDown.Value.Y) > SystemParameters.MinimumVerticalDragDistance
         )
      {
        var mouseDownPos = this.m_mouseDown.Value;
        var selectionValue = this.GetSelectionValueFromPixel(mouseDownPos.X);

        // mouse down over the selection start/end
        if (selectionValue == this.m_slider.SelectionStart && selectionValue == this.m_slider.SelectionEnd)
        {
          // Coinciding markers are split by drag direction: leftward moves the start, while
          // rightward or purely vertical movement moves the end.
          if (mouseMovePos.X - mouseDownPos.X < 0)
          {
            this.m_movingStartThumb = true;
          }
          else
          {
            this.m_movingEndThumb = true;
          }
        }
        else if (selectionValue == this.m_slider.SelectionStart)
        {
          // mouse down over the selection start
          this.m_movingStartThumb = true;
        }
        else if (selectionValue == this.m_slider.SelectionEnd)
        {
          // mouse down over the selection end
          this.m_movingEndThumb = true;
        }
      }

      if (this.m_movingStartThumb || this.m_movingEndThumb)
      {
        // Runs once per drag, because callers skip this method while a marker is already moving;
        // the capture keeps move and release events coming while the pointer is off the slider.
        this.m_oldThumbValue = this.m_slider.Value;
        this.m_slider.CaptureMouse();
      }
    }

    private void MoveSelectionRange(System.Windows.Point mouseMovePos)
    {
      // For example, with Minimum 0, Maximum 100 and a 209-pixel slider, x = 104.5 gives (104.5 -
      // 4.5) * 0.5 = 50 before clamping.
      var value = this.GetValueFromPixel(mouseMovePos.X);

      // saturate
      value = Math.Min(Math.Max(value, this.m_slider.Minimum), this.m_slider.Maximum);

      if (this.m_movingStartThumb)
      {
        this.m_slider.SelectionStart = value;
      }
      else if (this.m_movingEndThumb)
      {
        this.m_slider.SelectionEnd = value;
      }

      // While Slider_ValueChanged is subscribed, moving the value here also sends it to the
      // controller; release then restores the old value.
      this.m_slider.Value = value;
    }

    private void UpdateThumbToolTip(System.Windows.Point mouseMovePos, bool movingSelection, bool hoveringOverThumb)
    {
      // Near a marker and off the value thumb, the slider shows a resize cursor and a tooltip
      // holding the marker value plus one. Move-to-point is turned off so a click there does not
      // jump the thumb.
      double? pixelValue = this.GetSelectionValueFromPixel(mouseMovePos.X);
      var showThumbTooltip = pixelValue != null && !hoveringOverThumb;
      this.m_slider.Cursor = movingSelection || showThumbTooltip ? Cursors.SizeWE : null;
      this.m_thumbTooltip.Visibility = !movingSelection && showThumbTooltip ? Visibility.Visible : Visibility.Collapsed;
      if (this.m_thumbTooltip.Visibility == Visibility.Visible)
      {
        this.timeRun.Text = string.Format("{0}", pixelValue + 1);
      }

      this.m_slider.IsMoveToPointEnabled = !movingSelection && !showThumbTooltip;
    }

    private double? GetSelectionValueFromPixel(double pixelPos)
    {
      if (!this.m_slider.IsSelectionRangeEnabled)
      {
        return null;
      }

      // The start is tested first, so when both markers sit within range the start value is
      // returned.
      if (Math.Abs(this.GetPixelsFromValue(this.m_slider.SelectionStart) - pixelPos) <= 4.5)
      {
        return this.m_slider.SelectionStart;
      }

      if (Math.Abs(this.GetPixelsFromValue(this.m_slider.SelectionEnd) - pixelPos) <= 4.5)
      {
        return this.m_slider.SelectionEnd;
      }

      return null;
    }

    private double GetPixelsFromValue(double value)
    {
      // An empty or inverted range has no scale, so -1 is returned.
      if (this.m_slider.Maximum <= this.m_slider.Minimum)
      {
        return -1;
      }

      // The usable track is ActualWidth less 9 pixels, 4.5 at each end; a width of 209 and a range
      // of 0 to 100 give a scale of 2, so 50 maps to 104.5.
      var scale = (this.m_slider.ActualWidth - 9) /
                  (this.m_slider.Maximum - this.m_slider.Minimum);
      return value * scale + 4.5; // thumb half size (not the entire thumb)
    }

    private double GetValueFromPixel(double pixelPos)
    {
      // A track of 9 pixels or less has no usable width, so -1 is returned and left to the
      // caller's clamp.
      if (this.m_slider.ActualWidth <= 9)
      {
        return -1;
      }

      var scale = (this.m_slider.Maximum - this.m_slider.Minimum) /
                 (this.m_slider.ActualWidth - 9);
      return (pixelPos - 4.5) * scale;
    }

    public TimelineItem[] MarkedFrames
    {
      get => (TimelineItem[])this.GetValue(MarkedFramesProperty);
      set => this.SetValue(MarkedFramesProperty, value);
    }

    private void MarkedFrame_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      // The clicked element's DataContext must be a TimelineItem; the jump is skipped when there
      // is no controller.
      var markedFrame = (TimelineItem)((FrameworkElement)sender).DataContext;
      this.GetController()?.GoToFrame(markedFrame.FrameIndex);
    }

    private void Value_ChangedExternal()
    {
      if (this.GetController() != null)
      {
        // workaround: use bg task to send change notification last
        this.m_slider.ValueChanged -= this.Slider_ValueChanged;
        // With the handler detached, this programmatic change is not queued back to the
        // controller.
        this.m_slider.Value = this.GetController().TimeTrackValue;
        this.m_slider.ValueChanged += this.Slider_ValueChanged;
      }

      // Clearing the value drops any user change still queued, so the controller's value wins.
      this.m_newValue = null;
    }
  }
}
