/*
 * Builds a small modal message window in code, with a white text block and an OK button placed
 * together in one grid. Show opens it over the parent window and then disables the parent, and the
 * Closed handler set up in the constructor gives the parent its input back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Reactive;

namespace CrossLauncher
{
    public class Dialog
    {
        private Window Modal;
        private Window Parent;

        /// <summary>
        /// Parent must be non-null, since Show passes it as the owner and the Closed handler
        /// re-enables it.
        /// </summary>
        public Dialog(Window Parent, string Title, string Info)
        {
            Modal = new Window();

            this.Parent = Parent;
            Modal.Width = 400;
            Modal.Height = 150;
			Modal.Topmost = true;
			Modal.Background = SolidColorBrush.Parse("#006E6E6E");
            Modal.Title = Title;
			Modal.Content = Info;

			TextBlock text = new TextBlock();
			text.Text = Info;
			text.Foreground = SolidColorBrush.Parse("#FFFFFFFF");

            Button ButtonInWindow = new Button();
            ButtonInWindow.Content = "OK";
            ButtonInWindow.Width = 75;
            ButtonInWindow.Height = 30;
            // Shifts the button 50 pixels down from its grid position, below the text, without
            // changing its layout size.
            ButtonInWindow.RenderTransform = new TranslateTransform(0, 50);
            ButtonInWindow.Click += OKButton_Click;
            // However the dialog closes, the owner takes input again.
            Modal.Closed += (sender, e) => Parent.IsEnabled = true;


            Grid grid = new Grid();
            grid.Children.Add(text);
            grid.Children.Add(ButtonInWindow);
            Modal.Content = grid;
        }

        public void Show()
        {
            Modal.ShowDialog(Parent);
            // Disabling the owner after showing keeps the parent from taking input until the
            // dialog closes.
            Modal.Owner.IsEnabled = false;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Modal.Close();
        }
    }
}
