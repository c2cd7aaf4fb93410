using System.Windows;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Visual-tree searches.</summary>
public static class TreeSearch
{
    /// <summary>The nearest element of type <typeparamref name="T"/> from <paramref name="current"/> up
    /// (the element itself included); null when there is none.</summary>
    public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T found)
            {
                return found;
            }

            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
