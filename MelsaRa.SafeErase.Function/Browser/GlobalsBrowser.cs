/*
 * Holds browser executable names and a beta tag as public static fields that are not readonly, so
 * any code can reassign them at run time; every value is uppercase.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration;

namespace MelsaRa.SafeErase.Function.Browser;

/// <summary>
/// Global Browser relevant variables and definitions
/// </summary>
public static class GlobalsBrowser
{
    /// <summary>
    /// Unlike the other executable names here, this value carries no ".EXE" extension.
    /// </summary>
    public static string BrowserMozillaFirefoxExecutable = @"FIREFOX";
    public static string BrowserInternetExplorerExecutable = @"IEXPLORE.EXE";
    public static string BrowserMicrosoftEdgeBetaExecutable = @"MSEDGE.EXE";
    public static string BrowserMicrosoftEdgeExecutable = @"MICROSOFTEDGE.EXE";
    public static string BrowserBetaTag = @"BETA";
    public static string BrowserGoogleChromeExecutable = @"CHROME.EXE";
    public static string BrowserGoogleChromeBetaExecutable = @"CHROMEBETA.EXE";

}
