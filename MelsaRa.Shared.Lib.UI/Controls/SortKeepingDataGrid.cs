using System.Collections;
using System.ComponentModel;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A DataGrid that keeps the user's sort when its items are replaced: the sort descriptions and the
/// columns' sort arrows are taken over to the new items.
/// </summary>
public class SortKeepingDataGrid : DataGrid
{
    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        var sorts = Items.SortDescriptions.ToList();
        var directions = Columns.Select(c => c.SortDirection).ToList();

        base.OnItemsSourceChanged(oldValue, newValue);

        if (sorts.Count == 0)
        {
            return;
        }

        Items.SortDescriptions.Clear();
        foreach (var sort in sorts)
        {
            Items.SortDescriptions.Add(sort);
        }

        for (int i = 0; i < Columns.Count && i < directions.Count; i++)
        {
            Columns[i].SortDirection = directions[i];
        }

        Items.Refresh();
    }
}
