/*
 * A tree node holding a title, a DriverLoader Device and child nodes, whose observable collection
 * the constructor creates empty.
 */
using System.Collections.ObjectModel;
using static MelsaRa.ShellConfig.Lib.DriverLoader;

namespace MelsaRa.ShellConfig.WinApp
{
    public class MenuItem
    {
        public string Title { get; set; } = string.Empty;

        public MenuItem()
        {
            Items = new ObservableCollection<MenuItem>();
        }

        public Device Device { get; set; }

        public ObservableCollection<MenuItem> Items { get; set; }
    }
}
