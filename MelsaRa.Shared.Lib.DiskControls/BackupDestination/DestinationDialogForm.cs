using System.Windows;
using System.Windows.Controls;
using UiResources = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// The common frame of the Add*Dialog windows: a column of labelled fields, the optional
/// "set as primary" box and the OK/Cancel row.
/// </summary>
internal static class DestinationDialogForm
{
    /// <summary>Sets the window up as a fixed-size dialog and returns the panel its fields go into.</summary>
    public static StackPanel Begin(Window window, string title, string description)
    {
        window.Title = title;
        window.SizeToContent = SizeToContent.Height;
        window.Width = 480;
        window.ResizeMode = ResizeMode.NoResize;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(16) };
        window.Content = panel;
        AddText(panel, title, bold: true);
        if (!string.IsNullOrEmpty(description))
        {
            AddText(panel, description);
        }
        return panel;
    }

    public static TextBlock AddText(Panel panel, string text, bool bold = false)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, bold ? 0 : 4, 0, 8),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
        panel.Children.Add(block);
        return block;
    }

    public static TextBox AddField(Panel panel, string label, string text)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 2) });
        var box = new TextBox { Text = text ?? string.Empty, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        panel.Children.Add(box);
        return box;
    }

    public static PasswordBox AddPassword(Panel panel, string label, string password)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 2) });
        var box = new PasswordBox { Password = password ?? string.Empty, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        panel.Children.Add(box);
        return box;
    }

    public static CheckBox AddCheck(Panel panel, string label, bool isChecked)
    {
        var box = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(box);
        return box;
    }

    /// <summary>The "set as primary destination" box, shown only when offered.</summary>
    public static CheckBox AddSetAsPrimary(Panel panel, BackupDestination? existing)
    {
        return AddCheck(panel, Properties.Resources.BackupDestinations_SetAsPrimaryDestination, existing?.IsPrimary ?? false);
    }

    /// <summary>A "Test connection" button with the status line under it (and the host's note, if any).</summary>
    public static (Button Test, TextBlock Status, TextBlock Note) AddConnectionTest(Panel panel)
    {
        var test = new Button
        {
            Content = Properties.Resources.BackupDestinations_TestConnection,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(0, 12, 0, 4),
        };
        panel.Children.Add(test);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(note);
        return (test, status, note);
    }

    /// <summary>Adds the OK/Cancel row; <paramref name="accept"/> decides whether OK closes the dialog.</summary>
    public static Button AddButtons(Window window, Panel panel, Func<bool> accept)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var ok = new Button { Content = Properties.Resources.Action_Confirm, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = UiResources.Action_Cancel, IsCancel = true, MinWidth = 80 };
        ok.Click += (_, _) =>
        {
            if (accept())
            {
                window.DialogResult = true;
            }
        };
        row.Children.Add(ok);
        row.Children.Add(cancel);
        panel.Children.Add(row);
        return ok;
    }
}
