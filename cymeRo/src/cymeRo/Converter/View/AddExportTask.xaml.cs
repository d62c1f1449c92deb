/*
 * Code-behind for a wizard with pages in the `pages` panel, shown one at a time. When a view model
 * arrives, the `input` page is shown and the input file browser opens. Next and back switch
 * between the `output` and `input` pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using cymeRo.Converter.ViewModel;

namespace cymeRo.Converter.View
{
  public partial class AddExportTask : UserControl
  {
    public AddExportTask()
    {
      InitializeComponent();
      DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
      // Null is skipped, so clearing the DataContext leaves the page as it is. Any other non-null
      // type makes the cast in ViewModel throw.
      if ( ViewModel != null )
      {
        SetActivePage( input );
        // Queued on the dispatcher so the browse runs after this handler returns, once the input
        // page is already visible.
        Dispatcher.BeginInvoke( new Action( () => { inputFileName.Browse(); } ) );
      }
    }

    private AddExportTaskViewModel ViewModel
    {
      get { return ( AddExportTaskViewModel )DataContext; }
    }

    private void next_Click( object sender, RoutedEventArgs e )
    {
      SetActivePage( output );
    }

    private void back_Click( object sender, RoutedEventArgs e )
    {
      SetActivePage( input );
    }

    private void SetActivePage( UIElement page )
    {
      // Every child other than `page` is collapsed, so if `page` is not a child of the panel,
      // nothing stays visible.
      foreach ( UIElement element in pages.Children )
      {
        element.Visibility = ( element == page ) ? Visibility.Visible : Visibility.Collapsed;
      }
    }
  }
}
