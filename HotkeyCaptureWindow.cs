/*
 * Modal dialog that captures a single function key. The constructor builds the layout in code and
 * shows the current assignment, trimmed and upper-cased. The key handler has three outcomes:
 * Escape cancels, a key outside F1–F12 keeps the dialog open with a hint, and a valid key is
 * stored in CapturedHotkey before the dialog closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BroadcastPlayout
{
    public class HotkeyCaptureWindow : Window
    {
        private readonly TextBlock _status;

        /// <summary>
        /// Holds the key's enum name, e.g. "F5"; stays null when the dialog is cancelled or closed
        /// without a valid key.
        /// </summary>
        public string? CapturedHotkey { get; private set; }

        public HotkeyCaptureWindow(string? currentHotkey)
        {
            Title = "Assign Hotkey";
            Width = 360;
            Height = 170;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(14) };

            panel.Children.Add(new TextBlock
            {
                Text = "Press F1–F12 to assign\n(ESC to cancel)",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });

            _status = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                Opacity = 0.85,
                Text = string.IsNullOrWhiteSpace(currentHotkey)
                    ? "Current: (none)"
                    : $"Current: {currentHotkey!.Trim().ToUpperInvariant()}"
            };

            panel.Children.Add(_status);

            Content = panel;

            KeyDown += OnKeyDown;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Cancel
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                return;
            }

            // With Alt held, and for F10 pressed alone, WPF reports Key.System and puts the real
            // key in SystemKey. Unwrapping it first lets Alt+F4 or F10 pass the range check, which
            // relies on F1..F12 being consecutive enum values.
            var k = (e.Key == Key.System) ? e.SystemKey : e.Key;

            // Only allow F1–F12
            if (k < Key.F1 || k > Key.F12)
            {
                _status.Text = "Only F1–F12 allowed. Try again.";
                e.Handled = true;
                return;
            }

            CapturedHotkey = k.ToString();

            DialogResult = true;
            Close();
            e.Handled = true;
        }
    }
}
