/*
 * Orders restore-file rows for a sortable list. The special parent-folder row stays first, folders
 * come before files, and rows of the same kind are compared by the column name given at
 * construction. Unknown column names fall back to full path. Descending order negates only the
 * final step, so the parent-folder rule never flips, but the folder-before-file order does.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
    public class RestoreFileRowComparer : IComparer<RestoreFileRowViewModel>
    {
        private string SortColumn { get; }
        private ListSortDirection Direction { get; }

        public RestoreFileRowComparer(ListSortDirection direction, string sortColumn)
        {
            Direction = direction;
            SortColumn = sortColumn;
        }

        public int Compare(
            RestoreFileRowViewModel? a,
            RestoreFileRowViewModel? b)
        {
            // Null rows throw instead of sorting to an end, so callers must pass only non-null
            // rows.
            if (a is null) { throw new ArgumentNullException(nameof(a)); }
            if (b is null) { throw new ArgumentNullException(nameof(b)); }

            // SpecialParentFolder always floats to the top regardless of direction, so the
            // user always has a visible escape-hatch entry to navigate up a directory.
            if (a.IsSpecialParentFolder && !b.IsSpecialParentFolder)
            {
                return -1;
            }

            if (!a.IsSpecialParentFolder && b.IsSpecialParentFolder)
            {
                return 1;
            }

            if (a.IsSpecialParentFolder && b.IsSpecialParentFolder)
            {
                return 0;
            }

            int compared;

            // This order is stored in compared rather than returned, so descending sorts put files
            // before folders.
            if (a.IsFile && b.IsFolder)
            {
                compared = 1;
            }
            else if (a.IsFolder && b.IsFile)
            {
                compared = -1;
            }
            else
            {
                // For "IsEnabled", a null IsSelected counts as false, and false sorts before true.
                // The numeric and time columns return only -1, 0 or 1. Paths use a case-sensitive
                // invariant-culture comparison.
                compared = SortColumn switch
                {
                    "IsEnabled" => (a.IsSelected == true).CompareTo(b.IsSelected == true),
                    "ChildrenLength" => a.ChildrenLength == b.ChildrenLength ? 0 :
                                        (a.ChildrenLength > b.ChildrenLength ? 1 : -1),
                    "ChildrenCount" => a.ChildrenCount == b.ChildrenCount ? 0 :
                                       (a.ChildrenCount > b.ChildrenCount ? 1 : -1),
                    "CreationTime" => a.CreationTime == b.CreationTime ? 0 :
                                      (a.CreationTime > b.CreationTime ? 1 : -1),
                    "FullPath" =>
                        string.Compare(a.FullPath, b.FullPath,
                            ignoreCase: false, CultureInfo.InvariantCulture),
                    _ =>
                        string.Compare(a.FullPath, b.FullPath,
                            ignoreCase: false, CultureInfo.InvariantCulture)
                };
            }

            // For example, a folder compared with a file gives -1 ascending and 1 descending.
            return Direction == ListSortDirection.Descending
                ? compared * -1
                : compared;
        }
    }
}
