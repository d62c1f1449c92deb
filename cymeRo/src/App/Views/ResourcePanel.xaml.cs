/*
 * Code-behind for a user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace App.Views
{
   public sealed partial class ResourcePanel : UserControl
   {
      public ResourcePanel()
      {
         InitializeComponent();
      }
   }
}
