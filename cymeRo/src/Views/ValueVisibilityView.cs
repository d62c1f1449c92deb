using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Views
{
    public sealed class ValueVisibilityView : UserControl, System.Windows.Markup.IComponentConnector
    {
        private System.Windows.Controls.TextBlock textBlock;
        private bool contentLoaded;

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(StringTable.cki(-705113826), typeof(int), typeof(ValueVisibilityView), new PropertyMetadata((object)0));

        public int Value {
            get {
                var value = (int)this.GetValue(ValueProperty);
                return value;
            }
            set => this.SetValue(ValueProperty, value);
        }

        public ValueVisibilityView() {
            this.InitializeComponent();
            var binding = new System.Windows.Data.Binding();
            binding.Path = new PropertyPath(StringTable.cki(-705113826));
            binding.Source = this;
            binding.Converter = new ZeroToVisibilityConverter();
            var visibilityBinding = binding;
            this.SetBinding(System.Windows.UIElement.VisibilityProperty, visibilityBinding);
            textBlock.SetBinding(System.Windows.UIElement.VisibilityProperty, visibilityBinding);
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (contentLoaded) {
                return ;
            }
            contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringTable.cki(-705113622), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
                case 1:
                {
                    textBlock = ((System.Windows.Controls.TextBlock)(target));
                } return;
            }

            contentLoaded = true;
        }

        private sealed class ZeroToVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type typeName, object parameter, System.Globalization.CultureInfo culture) {
                return (int)value == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            public object ConvertBack(object value, Type typeName, object parameter, System.Globalization.CultureInfo culture) {
                throw new NotSupportedException();
            }
        }
    }

    public sealed class ItemChoosingPage : UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool contentLoaded;

        public ItemChoosingPage() {
            this.InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (contentLoaded) {
                return ;
            }
            contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringTable.cki(-705112797), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreateEventDelegate(System.Type delegateType, string handler) {
            System.Delegate result = System.Delegate.CreateDelegate(delegateType, this, handler);
            return result;
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            contentLoaded = true;
        }
    }
}
