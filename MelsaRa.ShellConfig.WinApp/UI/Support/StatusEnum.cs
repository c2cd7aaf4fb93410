/*
 * Defines five named status values; None is the default, being zero.
 */
using MelsaRa.ShellConfig.Lib;
using System.Windows;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    public enum StatusEnum
    {
        None,
        OK,
        Warning,
        Error,
        Refresh,
    }
}
