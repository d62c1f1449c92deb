/*
 * Chooses a data template for a VideoScreenLayout item by looking up the resource key
 * "ScreenLayout" plus the item's ToString text, starting from the container.
 */
using System.Windows;
using zensaNix.VideoPanel;

namespace cymeRo.View;

internal class ScreenLayoutTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    public override System.Windows.DataTemplate SelectTemplate(
        object? item,
        DependencyObject container
    )
    {
        var screenLayoutElement = (VideoScreenLayout)item!;
        var containerAdd = container as FrameworkElement;
        while (containerAdd != null)
        {
            // The loop returns on its first pass, so it acts as an if; FindResource throws when no
            // resource has the key.
            return (System.Windows.DataTemplate)containerAdd.FindResource(
                 "ScreenLayout" +
                screenLayoutElement.ToString()
            );
        }
        return base.SelectTemplate(item, container);
    }
}
