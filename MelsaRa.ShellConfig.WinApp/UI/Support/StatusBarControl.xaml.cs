/*
 * Status-bar control that aims its homepage hyperlink at a fixed address, shows a logo template
 * from resources and opens that address in a browser on click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.ShellConfig.WinApp.Configuration;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    /// <summary>
    /// Interaktionslogik für StatusBarControl.xaml
    /// </summary>
    public partial class StatusBarControl : UserControl
    {
        public StatusBarControl()
        {
            InitializeComponent();

            HomeURIHyperlink.NavigateUri = new Uri("https://www.vendor.example/");

            var template = (DataTemplate)FindResource(Globals.CompanyLogoPath);

            if (template != null)
            {
                CompanyLogo.ContentTemplate = template;
            }
        }

        private void Hyperlink_RequestNavigate_Homepage(object sender, RequestNavigateEventArgs e)
        {
            // Opens the same fixed address rather than reading e.Uri, and marking the event
            // handled stops it from routing further.
            Browser.OpenURI("https://www.vendor.example/");
            e.Handled = true;
        }
    }
}
