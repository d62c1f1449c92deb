/*
 * Attached behavior that sizes a Fluent ScreenTip from the length of its text. Setting
 * AutoSelectWidth to true subscribes to Text changes through ControlHelper and applies a width at
 * once. Setting it to false unsubscribes, so later text changes leave the last width in place.
 */
namespace Views
{
  using System;
  using System.Windows;

  using Fluent;

  using zensaNix;

  internal static class ScreenTipWidthBehavior
  {
    public static readonly DependencyProperty AutoSelectWidthProperty =
        DependencyProperty.RegisterAttached("AutoSelectWidth", typeof(bool), typeof(ScreenTipWidthBehavior), new PropertyMetadata(OnAutoSelectWidthChanged));

    public static void SetAutoSelectWidth(ScreenTip element, bool value)
    {
      element.SetValue(AutoSelectWidthProperty, value);
    }

    public static bool GetAutoSelectWidth(ScreenTip element)
    {
      return (bool)element.GetValue(AutoSelectWidthProperty);
    }

    private static void OnAutoSelectWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Targets that are not a ScreenTip are ignored.
      if (!(d is ScreenTip screenTip))
      {
        return;
      }

      if (GetAutoSelectWidth(screenTip))
      {
        _ = ControlHelper.AddPropertyValueChangedHandler(d, ScreenTip.TextProperty, ScreenTip_TextChanged);
        UpdateWidth(screenTip);
      }
      else
      {
        _ = ControlHelper.RemovePropertyValueChangedHandler(d, ScreenTip.TextProperty, ScreenTip_TextChanged);
      }
    }

    private static void ScreenTip_TextChanged(object sender, EventArgs e)
    {
      var element = (ScreenTip)sender;
      if (GetAutoSelectWidth(element))
      {
        UpdateWidth(element);
      }
    }

    private static void UpdateWidth(ScreenTip element)
    {
      // Text longer than 55 characters gets 350; text of 55 or fewer characters gets 250, and so
      // does null text, because a null Length makes the comparison false.
      if (element.Text?.Length > 55)
      {
        element.Width = 350;
      }
      else
      {
        element.Width = 250;
      }
    }
  }
}
