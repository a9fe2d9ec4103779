using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SMARTInk
{
    /// <summary>
    /// A small topmost note, centred on a display, telling that ink is off there while a
    /// transparent notebook window is open. A click closes it.
    /// </summary>
    public class TransparentNBNotificationBubble : Window
    {
        public TransparentNBNotificationBubble(double centerX, double centerY, IntPtr hWnd)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;
            ShowInTaskbar = false;
            Background = Brushes.LightYellow;
            Content = new TextBlock
            {
                Text = "Ink is off on this display while the transparent window is open. Click to close this note.",
                Margin = new Thickness(12),
                MaxWidth = 320,
                TextWrapping = TextWrapping.Wrap
            };
            new WindowInteropHelper(this).Owner = hWnd;
            Loaded += (sender, e) =>
            {
                Left = centerX - ActualWidth / 2;
                Top = centerY - ActualHeight / 2;
            };
            MouseLeftButtonUp += (sender, e) => Close();
        }
    }
}
