/*
 * Wraps an IRestoreFileNode as a bindable row, reading its flags, name, sizes and times straight
 * from the node on each access. Selection writes go back to the node and raise a change notice.
 * RaiseIsSelectedChanged refreshes the row when the node's selection changed elsewhere. The icon
 * is chosen once, on first read, and cached.
 */
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using System;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

public class RestoreFileRowViewModel : ObservableObject
{
   private ImageSource? _icon;
   private bool _iconChecked;

   public IRestoreFileNode Node { get; }

   public RestoreFileRowViewModel(IRestoreFileNode node)
   {
      Node = node;
   }

   public bool IsRoot => Node.IsRoot;
   public bool IsFolder => Node.IsFolder;
   public bool IsVolume => Node.IsVolume;
   public bool IsFile => Node.IsFile;

   public bool IsSpecialParentFolder => Node.IsSpecialParentFolder;
   /// <summary>
   /// Length is shown only for files that are not the special parent folder.
   /// </summary>
   public bool IsFileLengthHidden => IsSpecialParentFolder || IsFile == false;

   public string Name => Node.Name;
   public string FullPath => Node.FullPath;

   /// <summary>
   /// The "0"/"1" prefix sorts folders before files, e.g. "0Docs" before "1a.txt".
   /// </summary>
   public string NameForSorting
   {
      get
      {
         if (IsFile)
            return $"1{Name}";
         return $"0{Name}";
      }
   }

   public long Length => Node.Length;
   public long? ChildrenCount => IsFolder ? Node.ChildrenCount : null;
   /// <summary>
   /// Folders report the summed length of their child files, and other nodes report their own
   /// length.
   /// </summary>
   public long? ChildrenLength => IsFolder ? Node.ChildrenFilesLength : Node.Length;
   public DateTime? CreationTime
   {
      get
      {
         // Root and volume rows show their newest child creation time, and DateTime.MinValue
         // counts as unknown and becomes null.
         DateTime? result = Node.IsRoot || Node.IsVolume ? Node.ChildrenMaxCreationTime : Node.CreationTime;
         if (result == DateTime.MinValue)
            return null;
         return result;
      }
   }

   public bool? IsSelected
   {
      get => IsSpecialParentFolder ? null : Node.IsSelected;
      set
      {
         if (IsSpecialParentFolder)
            return;

         if (IsSelected != value)
         {
            // A null value from a three-state checkbox is stored as false.
            Node.IsSelected = value == true;
            RaisePropertyChanged();
         }
      }
   }

   public void RaiseIsSelectedChanged()
   {
      RaisePropertyChanged(nameof(IsSelected));
   }

   public ImageSource? IconPath
   {
      get
      {
         if (_iconChecked == false)
         {
            if (IsVolume)
            {
               _icon = IconHelper.GetDefaultDriveIcon();
            }
            else if (IsFolder)
            {
               _icon = IconHelper.GetDefaultFolderIcon();
            }
            else if (IsFile)
            {
               _icon = IconHelper.GetDefaultFileIcon();
            }
            // This is set even when no branch matched, so such a node keeps a null icon without
            // being checked again.
            _iconChecked = true;
         }

         return _icon;
      }
   }

}
