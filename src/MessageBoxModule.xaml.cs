/*
 * A borderless modal message dialog. ShowMessage builds it, sets Type and Message, calls Refresh
 * to fill in the text and pick the buttons, then blocks on ShowDialog. The Yes and OK buttons map
 * to MessageBoxResult.Yes, while No, the close button and any other way of closing give None.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MuLauncher
{
    public partial class MessageBoxModule : Window
    {
        public MessageBoxButton Type;
        public string Message;

        public MessageBoxModule()
        {
            InitializeComponent();

            // Draws the close button at 60% of its laid-out size.
            System.Windows.Media.ScaleTransform scaleTransform = new System.Windows.Media.ScaleTransform();
            scaleTransform.ScaleX = 0.6; scaleTransform.ScaleY = 0.6;
            this.CloseButton.RenderTransform = scaleTransform;
        }

        public void Refresh()
        {
            this.MessageText.Text = Message;
            // Only YesNo shows the Yes and No buttons; every other MessageBoxButton value,
            // including OKCancel, shows the single OK button.
            YesButton.Visibility = Type == MessageBoxButton.YesNo ? Visibility.Visible : Visibility.Hidden;
            NoButton.Visibility = Type == MessageBoxButton.YesNo ? Visibility.Visible : Visibility.Hidden;
            OkButton.Visibility = Type != MessageBoxButton.YesNo ? Visibility.Visible : Visibility.Hidden;
        }
        public static MessageBoxResult ShowMessage(string message, MessageBoxButton type = MessageBoxButton.OK)
        {
            MessageBoxModule Module = new MessageBoxModule();
            Module.Type = type;
            Module.Message = message;
            Module.Refresh();
            // ShowDialog yields false, not null, after the window closes without a true
            // DialogResult, so only OK or Yes produce Yes.
            return Module.ShowDialog().Value ? MessageBoxResult.Yes : MessageBoxResult.None;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is pressed, so the exception raised by
            // other buttons is swallowed.
            try { this.DragMove(); }
            catch { }
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Btn_Yes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Btn_No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
