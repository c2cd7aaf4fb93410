using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

/// <summary>
/// Event args for when backup source selection changes.
/// </summary>
public class BackupSourceEventArgs : EventArgs
{
    /// <summary>
    /// The source whose selection changed; the constructor accepts null unchecked.
    /// </summary>
    public IBackupSource Source { get; }

    public BackupSourceEventArgs(IBackupSource source)
    {
        Source = source;
    }
}
