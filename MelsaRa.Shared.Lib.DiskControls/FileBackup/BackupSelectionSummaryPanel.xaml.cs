/*
 * Summarizes the backup sources whose Selected is true: how many there are, their total file count
 * and their total byte size. A total of zero shows as a dash. With no selection, including a null
 * list, only the hint text shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

public partial class BackupSelectionSummaryPanel : UserControl
{
    private const string EmptyValue = "-";

    public BackupSelectionSummaryPanel()
    {
        InitializeComponent();
    }

    public string HintText
    {
        get => SelectionHintText.Text;
        set => SelectionHintText.Text = value;
    }

    public void Update(IEnumerable<IBackupSource>? sources)
    {
        var selected = sources?.Where(s => s.Selected == true).ToList() ?? new List<IBackupSource>();
        var hasSelection = selected.Count > 0;

        SelectionHintText.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        // Hidden rather than Collapsed keeps the stats area's layout space while the hint shows.
        StatsPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Hidden;

        if (!hasSelection)
            return;

        SelectedFoldersText.Text = string.Format(Properties.Resources.BackupSource_SelectedCount, selected.Count);

        var totalFiles = selected.Sum(s => s.FilesCount ?? 0);
        TotalFilesText.Text = totalFiles > 0 ? totalFiles.ToString("N0") : EmptyValue;

        // Null lengths add zero. A positive total goes through ConvertBytes with two decimals and
        // falls back to the dash if that returns null.
        var totalSize = (ulong)selected.Sum(s => s.FilesLength ?? 0);
        EstimatedSizeText.Text = totalSize > 0 ? Converter.ConvertBytes(totalSize, 2, true) ?? EmptyValue : EmptyValue;
    }
}
