using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Fills TextBlocks from resource texts.</summary>
public static class TextBlockHelper
{
    private static readonly Regex Markup = new(@"<(b|i|u)>(.*?)</\1>|\r?\n", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Sets the text as inlines: <c>&lt;b&gt;</c>, <c>&lt;i&gt;</c> and <c>&lt;u&gt;</c> spans become bold,
    /// italic and underlined runs, a line break becomes a LineBreak; the rest is plain text.
    /// </summary>
    public static void SetFormattedText(TextBlock textBlock, string text)
    {
        textBlock.Inlines.Clear();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        int position = 0;
        foreach (Match match in Markup.Matches(text))
        {
            if (match.Index > position)
            {
                textBlock.Inlines.Add(new Run(text.Substring(position, match.Index - position)));
            }

            if (!match.Groups[1].Success)
            {
                textBlock.Inlines.Add(new LineBreak());
            }
            else
            {
                var run = new Run(match.Groups[2].Value);
                switch (match.Groups[1].Value.ToLowerInvariant())
                {
                    case "b":
                        run.FontWeight = FontWeights.SemiBold;
                        break;
                    case "i":
                        run.FontStyle = FontStyles.Italic;
                        break;
                    default:
                        run.TextDecorations = TextDecorations.Underline;
                        break;
                }
                textBlock.Inlines.Add(run);
            }

            position = match.Index + match.Length;
        }

        if (position < text.Length)
        {
            textBlock.Inlines.Add(new Run(text.Substring(position)));
        }
    }
}
