using System;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Tasks
{
    /// <summary>
    /// Erases the files and folders the user selected (also from the context menu and the command line).
    /// </summary>
    [Serializable]
    public class DeleteFilesFoldersTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{6A75F254-3DA8-4330-BDD2-F677F49A7F72}");

        private static DeleteFilesFoldersTask _instance;

        public static DeleteFilesFoldersTask Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                _instance = new DeleteFilesFoldersTask
                {
                    Id = TaskGuid,
                    Name = Strings.DeleteFilesFoldersTaskName,
                    NameForAnalyser = string.Empty,
                    Description = Strings.DeleteFilesFoldersTaskDescription,
                    ShowWhatToDelete = true
                };
                AllTasks.Add(TaskGuid, _instance);
                return _instance;
            }
        }

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            AddObjectNamesToSelectedObjects(objectsToAdd, false);
        }

        /// <summary>
        /// Adds the paths as targets. Taken from the command line, a folder is added as it is (a link folder is
        /// erased itself); otherwise the user chooses for a link folder whether the link or its target is erased.
        /// </summary>
        public void AddObjectNamesToSelectedObjects(string[] paths, bool fromCommandLine)
        {
            UserSelectedEraseTargets ??= [];
            foreach (var path in paths.Where(path => !string.IsNullOrEmpty(path)))
            {
                EraseTarget[] targets = Directory.Exists(path)
                    ? fromCommandLine
                        ? [new FolderTarget(path, false)]
                        : DirectoryHelper.ResolveDirectoryToEraseTargets(new DirectoryInfo(path))
                    : File.Exists(path) ? [new FileTarget(path, new FileInfo(path).Length)] : [];
                foreach (var target in targets.Where(target => !UserSelectedEraseTargets.Contains(target)))
                {
                    UserSelectedEraseTargets.Add(target);
                }
            }
        }
    }
}
