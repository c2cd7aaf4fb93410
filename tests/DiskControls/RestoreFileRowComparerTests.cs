using System.ComponentModel;
using MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

namespace MelsaRa.SafeErase.Tests.DiskControls;

/// <summary>The sort order of the restore file list (RestoreFileRowComparer).</summary>
public class RestoreFileRowComparerTests
{
    private static readonly RestoreFileRowViewModel Up = new() { IsSpecialParentFolder = true, IsFolder = true, FullPath = @"C:\" };
    private static readonly RestoreFileRowViewModel Docs = new() { IsFolder = true, FullPath = @"C:\Docs", ChildrenCount = 9, ChildrenLength = 900 };
    private static readonly RestoreFileRowViewModel Music = new() { IsFolder = true, FullPath = @"C:\Music", ChildrenCount = 2, ChildrenLength = 5000 };
    private static readonly RestoreFileRowViewModel A = new() { IsFile = true, FullPath = @"C:\a.txt", ChildrenLength = 50, CreationTime = new DateTime(2024, 5, 1) };
    private static readonly RestoreFileRowViewModel B = new() { IsFile = true, FullPath = @"C:\b.txt", ChildrenLength = 10, CreationTime = new DateTime(2023, 1, 1) };

    [Theory]
    [InlineData(ListSortDirection.Ascending, "FullPath", "C:\\|C:\\Docs|C:\\Music|C:\\a.txt|C:\\b.txt")]
    [InlineData(ListSortDirection.Descending, "FullPath", "C:\\|C:\\b.txt|C:\\a.txt|C:\\Music|C:\\Docs")]
    [InlineData(ListSortDirection.Ascending, "ChildrenLength", "C:\\|C:\\Docs|C:\\Music|C:\\b.txt|C:\\a.txt")]
    [InlineData(ListSortDirection.Ascending, "ChildrenCount", "C:\\|C:\\Music|C:\\Docs|C:\\b.txt|C:\\a.txt")]
    [InlineData(ListSortDirection.Ascending, "CreationTime", "C:\\|C:\\Music|C:\\Docs|C:\\b.txt|C:\\a.txt")]
    public void ParentEntryStaysOnTop_FoldersBeforeFilesAscending_ThenTheColumn(ListSortDirection direction, string column, string expected)
    {
        var rows = new[] { B, Music, A, Up, Docs }.OrderBy(r => r, new RestoreFileRowComparer(direction, column)); // stable: ties keep this order

        Assert.Equal(expected, string.Join("|", rows.Select(r => r.FullPath)));
    }

    [Fact]
    public void TwoSelectedRows_SortAlike()
    {
        var comparer = new RestoreFileRowComparer(ListSortDirection.Ascending, "IsEnabled");
        var selected = new RestoreFileRowViewModel { IsFile = true, IsSelected = true };

        Assert.Equal((0, 1, -1), (comparer.Compare(selected, new() { IsFile = true, IsSelected = true }), comparer.Compare(selected, A), comparer.Compare(A, selected)));
    }

    [Fact]
    public void NullRows_AreRefused()
    {
        Assert.Throws<ArgumentNullException>(() => new RestoreFileRowComparer(ListSortDirection.Ascending, "FullPath").Compare(null, A));
    }
}
