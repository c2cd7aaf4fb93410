using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A small busy indicator (an indeterminate bar) shown while work runs.</summary>
public class WaitProgress : Control
{
    static WaitProgress()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WaitProgress), new FrameworkPropertyMetadata(typeof(WaitProgress)));
    }
}
