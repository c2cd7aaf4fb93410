using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.Support;
using System;
using System.IO;
using System.Windows;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public partial class SelectTargetFileControl : System.Windows.Controls.UserControl
{
    public System.Action? UpdateButtonsCallback { get; set; }

    /// <summary>
    /// The assembled full path — from the dialog editor while it owns the state, otherwise from the
    /// control's own rows. Set through the same editor, so the rows and the dialog stay one edit.
    /// </summary>
    public string Path
    {
        get
        {
            if (_editor != null) { return _editor.Path; }
            string folder = this.FolderTextBox.Text?.Trim() ?? string.Empty;
            string file = this.FileNameTextBox.Text?.Trim() ?? string.Empty;
            string combined;
            // An empty folder yields the file text alone, so a bare name is not given a directory.
            // For example, "C:\Backups" plus "data.7z" gives "C:\Backups\data.7z".
            try { combined = string.IsNullOrEmpty(folder) ? file : System.IO.Path.Combine(folder, file); }
            catch { combined = folder + file; } // hostile folder text: whatever the user typed, unchanged
            return SanitizeFilePath(combined);
        }
        set
        {
            this.SetPathParts(value);
            if (_editor != null) { _editor.Path = value; }
        }
    }

    /// <summary>Fills both rows from one full path.</summary>
    private void SetPathParts(string? fullPath)
    {
        // The flag stays raised while both rows are rewritten. The finally block clears it even if
        // setting the text throws.
        _updatingParts = true;
        try
        {
            string folder = string.Empty;
            // A null path leaves both rows empty.
            string file = fullPath ?? string.Empty;
            if (!string.IsNullOrEmpty(fullPath))
            {
                try { folder = System.IO.Path.GetDirectoryName(fullPath) ?? string.Empty; file = System.IO.Path.GetFileName(fullPath); }
                catch { /* hostile path text: the file row carries the whole string */ }
            }
            this.FolderTextBox.Text = folder;
            this.FileNameTextBox.Text = file;
        }
        finally { _updatingParts = false; }
    }

    /// <summary>
    /// Strips Windows Explorer-invalid trailing characters from the filename portion:
    /// removes trailing dots and spaces from the stem, and removes them from the extension.
    /// Never changes leading dots (e.g. .gitignore) or internal structure.
    /// </summary>
    private static string SanitizeFilePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) { return path ?? string.Empty; }
        try
        {
            string? directory = System.IO.Path.GetDirectoryName(path);
            string filename = System.IO.Path.GetFileName(path);
            string stem = System.IO.Path.GetFileNameWithoutExtension(filename);
            string ext = System.IO.Path.GetExtension(filename);

            // Strip trailing dots and spaces from the stem (Explorer-invalid at end)
            stem = stem.TrimEnd('.', ' ');

            // Strip trailing dots and spaces from the extension
            // (leading dot is part of extension, e.g. .7z — trim from the rest)
            if (!string.IsNullOrEmpty(ext))
            {
                // ext starts with '.', remove any trailing dots/spaces after it
                ext = ext.Substring(1).Trim('.', ' ');
                // An extension of only dots or spaces trims to empty, and no bare dot is added
                // back. For example, "data. " becomes "data".
                if (!string.IsNullOrEmpty(ext))
                {
                    ext = "." + ext;
                }
            }

            filename = stem + ext;
            // GetDirectoryName returns null for a root like "C:\", and then only the cleaned name
            // is returned. An empty directory combines back to the name alone.
            return directory != null ? System.IO.Path.Combine(directory, filename) : filename;
        }
        catch
        {
            // If the text cannot be parsed, it is returned unchanged, so validation sees exactly
            // what was typed.
            return path;
        }
    }

    /// <summary>
    /// The amount of space required, for validation. Set through <see cref="Init"/> or
    /// <see cref="UpdateStatus"/>; optional, as validation may happen in another moment.
    /// </summary>
    public ulong? RequiredSpace { get; private set; }

    /// <summary>
    /// Whether the bytes needed fit on the target's drive. This reflects the destination math verdict
    /// only — an invalid path is surfaced by the caller's own validation, not guessed here.
    /// </summary>
    public bool IsSpaceSufficient { get; private set; } = true;

    /// <summary>
    /// Runs every path through <see cref="PathValidator"/> — as a folder for restore/retrieve, as a file
    /// path for a backup.
    /// </summary>
    private PathCheckResult CheckTarget(string path, ulong? requiredSpace)
        => this.Kind == TargetKind.Folder
            ? PathValidator.CheckFolder(path, requiredSpace)
            : PathValidator.CheckPath(path, requiredSpace);

    /// <summary>Determines whether the current path is usable for the backup or retrieve operation.</summary>
    public bool IsValid
    {
        get
        {
            string path = this.Path;
            // A blank or whitespace-only path fails before any disk check runs.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // A FileTooLarge result still counts as a usable path, and IsValid never checks free
            // space. Only the other failure results make the path invalid.
            return this.CheckTarget(path, this.RequiredSpace) switch
            {
                PathCheckResult.OK or PathCheckResult.WillBeCreated => true,
                PathCheckResult.FileTooLarge => true,
                _ => false,
            };
        }
    }

    /// <summary>Set the initial input path and update status.</summary>
    /// <param name="path">The initial input path to set.</param>
    /// <param name="requiredSpace">The amount of space required.</param>
    public void Init(string? path, ulong? requiredSpace)
    {
        // The path is stored first, so UpdateStatus works from the new rows.
        this.Path = path;
        this.UpdateStatus(requiredSpace);
    }
}
