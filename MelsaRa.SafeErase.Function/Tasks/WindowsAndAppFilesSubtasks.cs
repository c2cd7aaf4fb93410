using System;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Tasks
{
    // The subtasks of DeleteWindowsAndAppFilesTask beside the temporary files, the picture preview cache and the
    // recycle bin: each erases the content of the Windows folders its name says, when they exist.

    [Serializable]
    public class DeleteLastOpenedFilesTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{FE3267C8-785D-49D8-A4B1-A64998024AA3}");

        private static DeleteLastOpenedFilesTask _instance;

        public static DeleteLastOpenedFilesTask Instance => _instance ??= WindowsSubtask.Create(new DeleteLastOpenedFilesTask(), TaskGuid,
            "Recently opened files", Environment.GetFolderPath(Environment.SpecialFolder.Recent));
    }

    [Serializable]
    public class DeleteAdobeFlashTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{1670108E-B111-41AA-A7A3-DAF4395F3108}");

        private static DeleteAdobeFlashTask _instance;

        public static DeleteAdobeFlashTask Instance => _instance ??= WindowsSubtask.Create(new DeleteAdobeFlashTask(), TaskGuid,
            "Adobe Flash Player data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player"));
    }

    [Serializable]
    public class DeleteDumpsTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{DDC06B4D-82E1-435F-8727-E37DCDAB18C8}");

        private static DeleteDumpsTask _instance;

        public static DeleteDumpsTask Instance => _instance ??= WindowsSubtask.Create(new DeleteDumpsTask(), TaskGuid,
            "Crash dumps", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"));
    }

    [Serializable]
    public class DeleteCheckDiskFilesTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{D2E8D577-93BE-4E64-9607-6FFAB5E748BD}");

        private static DeleteCheckDiskFilesTask _instance;

        // The fragments check disk saves in FOUND.000, FOUND.001 ... on the system volume; the folders go with them.
        public static DeleteCheckDiskFilesTask Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = WindowsSubtask.Create(new DeleteCheckDiskFilesTask(), TaskGuid, "Check disk fragments");
                    _instance.PredefinedEraseTargets.AddRange(WindowsSubtask.Folders(Path.GetPathRoot(Environment.SystemDirectory), "FOUND.???")
                        .Select(folder => new FolderTarget(folder, false)));
                }
                return _instance;
            }
        }
    }

    [Serializable]
    public class DeleteFTPAccountsTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{FE33119B-66FF-4F5E-9E1F-22A3114606AF}");

        private static DeleteFTPAccountsTask _instance;

        public static DeleteFTPAccountsTask Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = WindowsSubtask.Create(new DeleteFTPAccountsTask(), TaskGuid, "FTP accounts");
                    _instance.PredefinedEraseTargets.Add(new RegistryTarget(@"HKEY_CURRENT_USER\Software\Microsoft\FTP"));
                }
                return _instance;
            }
        }
    }

    internal static class WindowsSubtask
    {
        internal static T Create<T>(T task, Guid id, string name, params string[] folders) where T : BaseTask
        {
            task.Id = id;
            task.Name = name;
            task.NameForAnalyser = name;
            task.Description = name;
            task.IsNotAvailibleInBlueCon = true;
            task.Parent = DeleteWindowsAndAppFilesTask.Instance;
            task.PredefinedEraseTargets.AddRange(folders.Where(Directory.Exists).Select(folder => new FolderTarget(folder, true)));
            BaseTask.AllTasks[id] = task;
            return task;
        }

        internal static string[] Folders(string root, string pattern)
        {
            try
            {
                return string.IsNullOrEmpty(root) ? [] : Directory.GetDirectories(root, pattern);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }
}
