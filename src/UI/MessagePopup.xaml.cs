/*
 * Shows a modal message with a header and a single OK button, creating the window through
 * UiDispatcher.DispatcherCallback and returning nothing.
 */
using System.Windows;

namespace Resto.Front.Plugins.Brilenor.UI
{
    public class MessagePopup
    {
        public static void ShowPopup(string message, string header = null)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                var popup = new MessagePopUpWindow(message, header)
                {
                    AllowsTransparency = true,
                    Owner = null
                };
                // ShowDialog blocks until the OK button or any other close dismisses the window.
                popup.ShowDialog();
            });
        }
    }

    internal partial class MessagePopUpWindow : Window
    {
        public MessagePopUpWindow(string message, string header)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            txtMessage.Text = message;
            txtHeader.Text = header;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
