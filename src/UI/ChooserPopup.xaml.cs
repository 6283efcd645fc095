/*
 * Lets the user pick one string from a list in a modal window and returns the zero-based position
 * of the chosen item, or -1 when the window is cancelled or closed without a choice. ShowPopup
 * builds a ChooserPopUpWindow through UiDispatcher.DispatcherCallback and returns what that gives
 * back. The window wraps each option with its index so a button click can report the position
 * rather than the label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Resto.Front.Plugins.Brilenor.UI
{
    public class ChooserPopup
    {
        public static int ShowPopup(string message, string header = null, List<string> options = null)
        {
            // A null list becomes an empty one so the constructor's Select call has something to
            // enumerate; the window then shows no option buttons.
            if (options == null)
            {
                options = new List<string>();
            }

            return UiDispatcher.DispatcherCallback(() =>
            {
                var popup = new ChooserPopUpWindow(message, options, header)
                {
                    AllowsTransparency = true,
                    Owner = null
                };
                // ShowDialog blocks until the window closes, so InputResult has its final value
                // when it is read on the next line.
                popup.ShowDialog();
                return popup.InputResult;
            });
        }
    }

    internal struct ChooserOption
    {
        public string Label { get; set; }
        public int Index;
    }

    internal partial class ChooserPopUpWindow : Window
    {
        List<ChooserOption> ButtonsList = new List<ChooserOption>();

        /// <summary>
        /// Stays -1, as on cancel, if the window closes without a button press.
        /// </summary>
        public int InputResult { get; private set; } = -1;

        public ChooserPopUpWindow(string message, List<string> options, string headerText)
        {
            // Pairs each label with its list position, so for options ["A", "B"] a click on "B"
            // yields 1.
            this.ButtonsList = options.Select((value, index) => new ChooserOption { Label = value, Index = index }).ToList();
            InitializeComponent();
            ic.ItemsSource = ButtonsList;
            ShowInTaskbar = false;
            txtMessage.Text = message;
            txtHeader.Text = headerText;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.InputResult = -1;
            this.Close();
        }

        private void BtnChosen_Click(object sender, RoutedEventArgs e)
        {
            // Assumes the clicked button's DataContext is one of the ChooserOption items bound
            // from ButtonsList; the cast unboxes a copy of the struct.
            var clickedChooserOption = (ChooserOption)(sender as System.Windows.Controls.Button).DataContext;
            this.InputResult = clickedChooserOption.Index;
            this.Close();
        }
    }
}
