using System.Windows.Controls;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    /// <summary>
    /// Entry of an IPv4 address (IP address, subnet mask, gateway, DNS server) in the network dialog.
    /// </summary>
    public class IpAddressBox : TextBox
    {
        public string Address
        {
            get { return Text.Trim(); }
            set { Text = value; }
        }
    }
}
