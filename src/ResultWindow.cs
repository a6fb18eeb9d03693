/*
 * Builds a simple dialog in code: a heading, a scrolling read-only text box holding the value, and
 * a close button, all styled from resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorvoLio.Desktop;

/// <summary>
/// Shows a formatted result read-only, so it can be selected and copied.
/// </summary>
public sealed class ResultWindow : Window
{
    public ResultWindow(string title, string value)
    {
        Title = title;
        Width = 720;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws when a key cannot be found, so this brush and the styles below must
        // be defined in resources this window can reach.
        Background = (Brush)FindResource("WindowBrush");
        var heading = new TextBlock { Text = title, Style = (Style)FindResource("SectionTitleStyle") };
        var text = new TextBox
        {
            Text = value,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 12, 0, 12)
        };
        // Because the button is both cancel and default, Esc and Enter each close the window.
        var close = new Button
        {
            Content = "閉じる",
            Width = 112,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsCancel = true,
            IsDefault = true,
            Style = (Style)FindResource("PrimaryButtonStyle")
        };
        close.Click += (_, _) => Close();
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(heading);
        panel.Children.Add(close);
        // The text box is added last so that, as the DockPanel's last child, it fills the space
        // between the heading and the button.
        panel.Children.Add(text);
        Content = panel;
    }
}
