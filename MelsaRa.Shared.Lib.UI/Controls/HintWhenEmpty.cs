using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The hint laid over a list while it has no items: a title and a line of text.</summary>
public class HintWhenEmpty : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(HintWhenEmpty), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(HintWhenEmpty), new PropertyMetadata(string.Empty));

    static HintWhenEmpty()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HintWhenEmpty), new FrameworkPropertyMetadata(typeof(HintWhenEmpty)));
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
