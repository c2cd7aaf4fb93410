namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

/// <summary>
/// Test double of DiskControls' RestoreFileRowViewModel (which carries a WPF ImageSource icon): the members
/// RestoreFileRowComparer reads, set directly.
/// </summary>
public class RestoreFileRowViewModel
{
    public bool IsSpecialParentFolder { get; init; }
    public bool IsFolder { get; init; }
    public bool IsFile { get; init; }
    public bool? IsSelected { get; init; }
    public string FullPath { get; init; } = string.Empty;
    public long? ChildrenCount { get; init; }
    public long? ChildrenLength { get; init; }
    public DateTime? CreationTime { get; init; }
}
