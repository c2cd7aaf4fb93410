/*
 * Writes connection-test feedback into any TextBlock. ShowTesting shows pending text, Show colors
 * the result and adds an icon when a matching template resource can be found, and Clear empties
 * the block. A null target makes every call do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Renders the same icon-and-text status the dialogs use into a caller-supplied
/// <see cref="TextBlock"/>, for windows that do not host the dialog's own
/// connection-test `TextBlock`.
/// </summary>
public static class DestinationConnectionStatusView
{
    /// <summary>
    /// The brushes are frozen because they are static and shared by every target; freezing makes
    /// them immutable and usable on any thread.
    /// </summary>
    private static readonly Brush PendingBrush = Frozen(Colors.Gray);
    private static readonly Brush SuccessBrush = Frozen(Color.FromRgb(0x4C, 0xAF, 0x50));
    private static readonly Brush FailureBrush = Frozen(Color.FromRgb(0xF4, 0x43, 0x36));

    public static void ShowTesting(TextBlock? target)
    {
        if (target is null)
        {
            return;
        }

        target.Text = Properties.Resources.BackupDestinations_TestingConnection;
        target.Foreground = PendingBrush;
    }

    public static void Show(TextBlock? target, DestinationConnectionResult result)
    {
        if (target is null || result is null)
        {
            return;
        }

        target.Foreground = result.Success ? SuccessBrush : FailureBrush;

        // The template is looked up from the target's resource scope. When it is found, the
        // inlines are rebuilt as icon plus message; when it is missing, a text check or cross mark
        // stands in for the icon.
        if (target.TryFindResource(result.Success ? "Status.Success12" : "Status.Error12") is DataTemplate template)
        {
            target.Inlines.Clear();
            // The icon is kept out of tab order and focus, and its right margin separates it from
            // the message.
            target.Inlines.Add(new InlineUIContainer(new ContentControl { ContentTemplate = template, IsTabStop = false, Focusable = false, Margin = new Thickness(0, 0, 5, 0) }) { BaselineAlignment = BaselineAlignment.Center });
            target.Inlines.Add(new Run(result.Message));
        }
        else
        {
            target.Text = (result.Success ? "✓ " : "✗ ") + result.Message;
        }
    }

    public static void Clear(TextBlock? target)
    {
        if (target is null)
        {
            return;
        }

        // Setting Text also replaces any icon inlines left by Show.
        target.Text = string.Empty;
    }

    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
