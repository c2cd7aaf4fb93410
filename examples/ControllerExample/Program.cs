// Example: the SafeErase WinApp's part around the Controller, and no more. Started with the WinApp's command line
// (e.g. "ControllerExample /SILENT /FILE "C:\a.txt|C:\folder"", "/SILENT /EMPTYREC", or the shell extension's
// /FILELIST:... /FILELISTSHA256:...), it turns the arguments into tasks, checks the licence as the command line
// does, runs Controller.Start and saves the report to the reports folder of the settings.
using System.Collections.ObjectModel;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.Licensing;

string[] commandLine = Environment.GetCommandLineArgs();

ContextMenuFunction function = ContextMenuStart.Determine(commandLine, SharedConfig.IsRecoveryEnvironment);
CommandLineParseResult parsed = CommandLineInitializer.ParseArguments(commandLine);
if (!parsed.Success)
{
    Console.Error.WriteLine(parsed.ErrorMessage);
    return 1;
}

List<BaseTask> tasks = CommandLineInitializer.CreateTasksFromArguments(parsed);
ContextMenuFileList.DeleteUsedList(commandLine);
if (tasks.Count == 0)
{
    Console.Error.WriteLine("usage: ControllerExample [/SILENT] (/FILE \"path|path...\" | /EMPTYREC | /FILELIST:<list> /FILELISTSHA256:<hash>)");
    return 1;
}
Console.WriteLine($"context menu: {function}; tasks: {string.Join(", ", tasks.Select(task => task.Name))}");

// The licence, as the command line checks it: an activated licence or a trial that has not expired.
CryptoClient.PK = SharedGlobals.PK;
if (!SharedConfig.LoadGlobalSettings(createNew: false))
{
    Console.Error.WriteLine("The settings with the license of SafeErase could not be read.");
    return 2;
}
AppClientLicense.UseRememberedUserIDInFortressMode();
AppClientLicense license = new();
license.ValidateLicense();
bool licensed = license.HasLicense && (license.IsTrial ? license.GetTrialDaysLeft() > 0 : license.IsLicenseValid);
if (!licensed)
{
    Console.Error.WriteLine("SafeErase is not activated on this computer.");
    return 2;
}

using ManualResetEventSlim finished = new();
Controller.EngineProgressMessage += (_, e) =>
{
    if (!string.IsNullOrEmpty(e.Progress.DataGridLogMessage))
        Console.WriteLine($"{e.Progress.ProgressInPercent,3}% {e.Progress.DataGridLogMessage}");
};
Controller.EngineFinished += (_, _) => finished.Set();

string reportsFolder = SharedConfig.UserSettings.ReportsFolder;
if (!Controller.Start(new Collection<BaseTask>(tasks), SharedConfig.UserSettings.StdMethod, onlyAnalyze: false,
        autoSaveReportAfterExecution: false, reportsFolder, isAutoClean: false))
{
    Console.Error.WriteLine("An erase run is already in progress.");
    return 3;
}
finished.Wait();

string report = Controller.SaveReport(string.Empty);
Console.WriteLine(string.IsNullOrEmpty(report) ? "The report was not saved." : $"report: {report}");
return 0;
