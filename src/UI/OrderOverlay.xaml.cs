/*
 * Floating order panel that switches between a collapsed and an expanded state and forwards the
 * add and close actions to the Tseh85Overlay passed to its constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Plugins.Brilenor.UI
{
    /// <summary>
    /// Логика взаимодействия для OrderOverlay.xaml
    /// </summary>
    public partial class OrderOverlay : Window
    {
        private Tseh85Overlay _parent;

        public OrderOverlay(Tseh85Overlay parent)
        {
            _parent = parent;
            InitializeComponent();
        }

        private void Show_Button_Click(object sender, RoutedEventArgs e)
        {
            // HiddenPopup and VisiblePopup are toggled as a pair, so exactly one of them is shown
            // after either button.
            HiddenPopup.Visibility = System.Windows.Visibility.Hidden;
            VisiblePopup.Visibility = System.Windows.Visibility.Visible;
        }

        private void Hide_Button_Click(object sender, RoutedEventArgs e)
        {
            HiddenPopup.Visibility = System.Windows.Visibility.Visible;
            VisiblePopup.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Add_Button_Click(object sender, RoutedEventArgs e)
        {
            _parent.AddToOrderInitiated();
        }

        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            // Hides the expanded panel before notifying the parent, without showing the collapsed
            // one.
            VisiblePopup.Visibility = System.Windows.Visibility.Hidden;
            _parent.RemoveCardInitiated();
        }
    }
}
