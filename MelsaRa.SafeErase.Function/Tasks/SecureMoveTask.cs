using System;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Tasks
{
    /// <summary>
    /// Moves the selected files to <see cref="BaseTask.TargetForFileMove"/> and erases them at their old place.
    /// </summary>
    [Serializable]
    public class SecureMoveTask : BaseTask
    {
        public static readonly Guid TaskGuid = new Guid("{C3C6D728-8D76-4C5E-8BA4-2EDADAABADD1}");

        private static SecureMoveTask _instance;

        public static SecureMoveTask Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                _instance = new SecureMoveTask
                {
                    Id = TaskGuid,
                    Name = Strings.SecureMoveFiles,
                    NameForAnalyser = string.Empty,
                    Description = Strings.SecureMoveFiles,
                    ShowWhatToDelete = true
                };
                AllTasks.Add(TaskGuid, _instance);
                return _instance;
            }
        }
    }
}
