/*
 * Adds an attached boolean to Fluent ScreenTips that sets each tip's width from the length of its
 * text. Turning it on hooks OnTextChanged to the tip's Text property and sizes the tip at once;
 * turning it off unhooks the handler.
 */
using System;
using Fluent;
using zensaNix;
using System.Windows;

namespace Recorder.Views;

internal static class ScreenTipAutoWidth
{
    public static readonly DependencyProperty AutoSelectWidthProperty =
        DependencyProperty.RegisterAttached("AutoSelectWidth", typeof(bool), typeof(ScreenTipAutoWidth),
                                            new PropertyMetadata(OnAutoSelectWidthChanged));

    public static void SetAutoSelectWidth(ScreenTip tip, bool value)
    {
        tip.SetValue(AutoSelectWidthProperty, value);
    }

    public static bool GetAutoSelectWidth(ScreenTip tip)
    {
        return (bool)tip.GetValue(AutoSelectWidthProperty);
    }

    private static void OnAutoSelectWidthChanged(DependencyObject wherever, DependencyPropertyChangedEventArgs e)
    {
        if (wherever is not ScreenTip tip)
            return;

        if (GetAutoSelectWidth(tip))
        {
            ControlHelper.AddPropertyValueChangedHandler(tip, ScreenTip.TextProperty, OnTextChanged);
            RecalcWidth(tip);
        }
        else
        {
            ControlHelper.RemovePropertyValueChangedHandler(tip, ScreenTip.TextProperty, OnTextChanged);
        }
    }

    private static void OnTextChanged(object sender, EventArgs args)
    {
        var ttip = (ScreenTip)sender;

        if (GetAutoSelectWidth(ttip))
        {
            RecalcWidth(ttip);
        }
    }

    private static void RecalcWidth(ScreenTip ttip)
    {
        // Text longer than 55 characters gives a width of 350, and anything else gives 250: 60
        // characters gives 350, exactly 55 gives 250, and null Text compares false and gives 250.
        ttip.Width = ttip.Text?.Length > 55 ? 350 : 250;
    }
}
