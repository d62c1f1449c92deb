// Stand-in for the Fluent.Ribbon library (not served): only the members the files call, as plain WPF controls. The
// ribbon is a tab control of its tabs; minimizing and the drop-down are kept as plain states.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    public class Ribbon : ContentControl
    {
        public static readonly DependencyProperty IsMinimizedProperty = DependencyProperty.Register("IsMinimized", typeof(bool), typeof(Ribbon),
            new PropertyMetadata(false, (d, e) => ((Ribbon)d).IsMinimizedChanged?.Invoke(d, e)));

        public Ribbon()
        {
            TabControl = new RibbonTabControl { ItemsSource = Tabs };
            Content = TabControl;
        }

        public event DependencyPropertyChangedEventHandler IsMinimizedChanged;

        public ObservableCollection<RibbonTabItem> Tabs { get; } = new ObservableCollection<RibbonTabItem>();

        public ObservableCollection<RibbonContextualTabGroup> ContextualGroups { get; } = new ObservableCollection<RibbonContextualTabGroup>();

        public RibbonTabControl TabControl { get; }

        public RibbonTabItem SelectedTabItem
        {
            get => TabControl.SelectedItem as RibbonTabItem;
            set => TabControl.SelectedItem = value;
        }

        public bool IsMinimized
        {
            get => (bool)GetValue(IsMinimizedProperty);
            set => SetValue(IsMinimizedProperty, value);
        }
    }

    public class RibbonTabControl : TabControl
    {
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(RibbonTabControl),
            new PropertyMetadata(false));

        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }

        public Popup DropDownPopup { get; } = new Popup();
    }

    public class RibbonTabItem : TabItem
    {
        public RibbonContextualTabGroup Group { get; set; }
    }

    public class RibbonContextualTabGroup : Control
    {
    }

    public class Button : System.Windows.Controls.Button
    {
    }
}
