/*
 * Shows a modal yes/no message box owned by the application's main window and returns true only
 * when the user chooses Yes.
 */
using System.Windows;

namespace cymeRo {
  internal class MessageBoxConfirmationService : IConfirmationService {
    public bool AskConfirmation(string caption, string message) {
      return MessageBox.Show(Application.Current.MainWindow, message, caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    }
  }

  internal interface IConfirmationService {
    bool AskConfirmation(string caption, string message);
  }

}
