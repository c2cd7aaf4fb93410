/*
 * Small control whose only state is a Status dependency property, which lets markup bind or set a
 * StatusEnum value on it.
 */
using Microsoft.Win32;
using MelsaRa.ShellConfig.WinApp.UI.Dialogs;
using MelsaRa.ShellConfig.WinApp.UI.Support;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    public partial class StatusIconControl : UserControl
    {
        public StatusIconControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered without metadata, so Status defaults to the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(StatusEnum), typeof(StatusIconControl));
        public StatusEnum Status
        {
            get { return (StatusEnum)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }
    }
}
