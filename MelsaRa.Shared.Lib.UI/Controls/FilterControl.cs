using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A search box: raises <see cref="ApplyFilter"/> when the user presses Enter or the search button,
/// and again with an empty <see cref="FilterText"/> when the reset button clears it.
/// Its button icons are the DataTemplates under the keys CmdSearchPath and FilterResetPath.
/// </summary>
[TemplatePart(Name = "PART_Text", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_Search", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Reset", Type = typeof(ButtonBase))]
public class FilterControl : Control
{
    public static readonly DependencyProperty FilterTextProperty =
        DependencyProperty.Register(nameof(FilterText), typeof(string), typeof(FilterControl),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly RoutedEvent ApplyFilterEvent =
        EventManager.RegisterRoutedEvent(nameof(ApplyFilter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterControl));

    static FilterControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FilterControl), new FrameworkPropertyMetadata(typeof(FilterControl)));
    }

    public string FilterText
    {
        get => (string)GetValue(FilterTextProperty) ?? string.Empty;
        set => SetValue(FilterTextProperty, value);
    }

    public event RoutedEventHandler ApplyFilter
    {
        add => AddHandler(ApplyFilterEvent, value);
        remove => RemoveHandler(ApplyFilterEvent, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild("PART_Text") is TextBox text)
        {
            text.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    RaiseApplyFilter();
                    e.Handled = true;
                }
            };
        }

        if (GetTemplateChild("PART_Search") is ButtonBase search)
        {
            search.Click += (_, _) => RaiseApplyFilter();
        }

        if (GetTemplateChild("PART_Reset") is ButtonBase reset)
        {
            reset.Click += (_, _) =>
            {
                FilterText = string.Empty;
                RaiseApplyFilter();
            };
        }
    }

    private void RaiseApplyFilter() => RaiseEvent(new RoutedEventArgs(ApplyFilterEvent, this));
}
