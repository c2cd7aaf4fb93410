using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;

namespace MelsaRa.SafeErase.Function.Tasks
{
    /// <summary>
    /// A task of SafeErase: what it erases (the predefined targets and the ones the user selected), its place in
    /// the task tree and how it is shown. Each task exists once, registered in <see cref="AllTasks"/> by its id.
    /// </summary>
    [Serializable]
    public class BaseTask
    {
        /// <summary>
        /// Which "ignore" rule of the catalogue applies to a task.
        /// </summary>
        public enum IgnoreID
        {
            Default
        }

        /// <summary>
        /// Every task created so far, by id.
        /// </summary>
        public static Dictionary<Guid, BaseTask> AllTasks { get; } = [];

        /// <summary>
        /// Creates the task; each task class hides it with its own.
        /// </summary>
        public static void Create()
        {
        }

        public Guid Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string NameForAnalyser { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The program a catalogue task belongs to; empty for the tasks of SafeErase itself.
        /// </summary>
        public string ProgramName { get; set; }

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Whether the user selects what the task erases.
        /// </summary>
        public bool ShowWhatToDelete { get; set; }

        public bool IsNotAvailibleInBlueCon { get; set; }

        public bool IsNotAvailibleInTrialPhase { get; set; }

        public BaseTask Parent { get; set; }

        public Collection<BaseTask> ChildTasks { get; } = [];

        public List<EraseTarget> PredefinedEraseTargets { get; set; } = [];

        public Collection<EraseTarget> UserSelectedEraseTargets { get; set; } = [];

        /// <summary>
        /// The SQLite databases the task cleans with a script instead of erasing them.
        /// </summary>
        public List<XmlSqLiteToModifyObject> SqLiteModifikationObjects { get; set; }

        /// <summary>
        /// The folder a secure move moves the targets to.
        /// </summary>
        public string TargetForFileMove { get; set; }

        public XmlInternetFileType InternetFileType { get; set; }

        public IEnumerable<EraseTarget> PredefinedAndUserEraseTargets =>
            (PredefinedEraseTargets ?? []).Concat(UserSelectedEraseTargets ?? []);

        /// <summary>
        /// The targets of this task and of its subtasks.
        /// </summary>
        public IEnumerable<EraseTarget> GetAllTargets() =>
            PredefinedAndUserEraseTargets.Concat(ChildTasks.SelectMany(child => child.GetAllTargets()));

        /// <summary>
        /// The targets the task erases now: predefined and selected, without the disabled ones, each once.
        /// </summary>
        public List<EraseTarget> ResolveEraseTargets() =>
            PredefinedAndUserEraseTargets.Where(target => target is not null && !target.IsDisabled).Distinct().ToList();

        public virtual void UpdateEnabledState()
        {
        }

        /// <summary>
        /// Adds files and folders by path to the selection; a path that does not exist is left out.
        /// </summary>
        public virtual void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            UserSelectedEraseTargets ??= [];
            foreach (var path in objectsToAdd.Where(path => !string.IsNullOrEmpty(path)))
            {
                EraseTarget target = Directory.Exists(path)
                    ? new FolderTarget(path, false)
                    : File.Exists(path) ? new FileTarget(path, new FileInfo(path).Length) : null;
                if (target is not null && !UserSelectedEraseTargets.Contains(target))
                {
                    UserSelectedEraseTargets.Add(target);
                }
            }
        }

        /// <summary>
        /// Clears the selection.
        /// </summary>
        public virtual void ClearSelectedObjects()
        {
            UserSelectedEraseTargets?.Clear();
        }
    }
}
