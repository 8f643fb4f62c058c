/*
 * Builds a modal window in code on every call. A dock panel holds the buttons docked at the
 * bottom, an optional icon on the left and the wrapped text filling the rest. Each button click
 * stores its result in a captured local and closes the window. ShowDialog blocks until then, and
 * that local is returned. Brushes are set as resource references, so they follow whichever theme
 * dictionary is merged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AionDPS.Ui;

/// <summary>
/// A drop-in for MessageBox.Show drawn with the theme brushes (Brush.Window, Brush.Text,
/// Brush.Control, Brush.Accent), with pt-BR button labels.
/// </summary>
public static class ThemedMessageBox
{
    /// <summary>
    /// Returns the result of the button clicked, or the default chosen below when the window is
    /// closed another way.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        // Closing the box without a button gives what MessageBox gives: Cancel where there is one,
        // otherwise the only or the negative answer.
        var result = button switch
        {
            MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.OK,
        };

        var dialog = new Window
        {
            Title = caption,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 320,
            MaxWidth = 560,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.ToolWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // WPF throws when Owner is set to a window that has never been shown, so an unloaded owner
        // is skipped and the box is centred on the screen instead.
        if (owner.IsLoaded)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.SetResourceReference(Control.BackgroundProperty, "Brush.Window");
        dialog.SetResourceReference(Control.ForegroundProperty, "Brush.Text");

        var body = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // The buttons and icon are added before the text because DockPanel's last child fills the
        // space left over, which is where the text goes.
        DockPanel.SetDock(buttons, Dock.Bottom);
        body.Children.Add(buttons);

        // Aliases such as Exclamation or Hand share a value with a listed member and get its
        // glyph; None gets no icon.
        string? glyph = image switch
        {
            MessageBoxImage.Information => "\uE946",
            MessageBoxImage.Warning => "\uE7BA",
            MessageBoxImage.Error => "\uEA39",
            MessageBoxImage.Question => "\uE9CE",
            _ => null,
        };
        if (glyph is not null)
        {
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 28,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Warning and Error take the warning brush, while Information and Question take the
            // accent.
            icon.SetResourceReference(TextBlock.ForegroundProperty,
                image is MessageBoxImage.Warning or MessageBoxImage.Error ? "Brush.Warning" : "Brush.Accent");
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
        }
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

        // The first choice in each array becomes the default button and gets the accent brush.
        var choices = button switch
        {
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK },
        };
        foreach (var choice in choices)
        {
            // Enter presses the first button. Esc presses Cancel, or the lone OK. With YesNo no
            // button answers Esc, so only the title bar closes it, giving No.
            var choiceButton = new Button
            {
                Content = choice switch
                {
                    MessageBoxResult.Yes => "Sim",
                    MessageBoxResult.No => "Não",
                    MessageBoxResult.Cancel => "Cancelar",
                    _ => "OK",
                },
                MinWidth = 84,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == choices[0],
                IsCancel = choice == MessageBoxResult.Cancel || choices.Length == 1,
            };
            choiceButton.SetResourceReference(Control.BackgroundProperty, choice == choices[0] ? "Brush.Accent" : "Brush.Control");
            choiceButton.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
            // Each handler captures its own loop variable, so every button returns its own choice.
            choiceButton.Click += (_, _) =>
            {
                result = choice;
                dialog.Close();
            };
            buttons.Children.Add(choiceButton);
        }

        dialog.Content = body;
        dialog.ShowDialog();
        return result;
    }
}
