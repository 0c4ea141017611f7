/*
 * Shows a message in a rounded dark popup over the main window and closes it after three seconds.
 * Each call builds its own Popup at the same spot, so toasts shown close together overlap. Nothing
 * is shown when there is no application or main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace EltaTo
{
    /// <summary>
    /// A short notice shown for a few seconds near the bottom of the main window.
    /// </summary>
    public static class ToastService
    {
        public static void Show(string message)
        {
            var owner = Application.Current?.MainWindow;
            // Before the main window exists, or outside a WPF application, the message is dropped
            // without an error.
            if (owner == null) return;

            var popup = new Popup
            {
                PlacementTarget = owner,
                Placement = PlacementMode.Custom,
                // Centred horizontally, 40 px above the window's bottom edge.
                CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new[]
                {
                    new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height - popupSize.Height - 40), PopupPrimaryAxis.None)
                },
                AllowsTransparency = true,
                IsHitTestVisible = false,
                Child = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(230, 30, 41, 59)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16, 10, 16, 10),
                    Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 14 }
                }
            };
            popup.IsOpen = true;

            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the
            // popup closes on the thread that opened it. Stopping the timer in its first tick
            // makes it fire only once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                popup.IsOpen = false;
            };
            timer.Start();
        }
    }
}
