using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration
{
    /// <summary>
    /// Represents the weight/steps for each task to calculate incremental progress.
    /// </summary>
    public class ProgressWeight
    {
        public Guid TaskId { get; }
        public double TotalWeight { get; private set; }
        public int SubStepCount { get; }
        public double WeightPerSubStep { get; }
        public double CurrentProgress { get; set; }
        public string? TaskName { get; }

        /// <summary>
        /// Default step weight for a simple operation.
        /// </summary>
        public const double DefaultInstantWeight = 1.0;

        /// <summary>
        /// Weight multiplier for erase operations (each pass counts as a substep but may take longer).
        /// </summary>
        public const double ErasePassWeightMultiplier = 1.0;

        /// <summary>
        /// Minimum weight for any task to ensure it contributes to progress.
        /// </summary>
        public const double MinimumTaskWeight = 0.1;

        /// <summary>
        /// Clamps give every task at least one substep and at least 0.1 per substep, so TotalWeight
        /// is never below 0.1. Example: 0 substeps at 0.05 gives 1 × 0.1 = 0.1.
        /// </summary>
        public ProgressWeight(BaseTask task, int subStepCount, double weightPerSubStep = DefaultInstantWeight)
        {
            TaskId = task.Id;
            TaskName = task.Name ?? "Unknown Task";
            SubStepCount = Math.Max(1, subStepCount);
            WeightPerSubStep = Math.Max(MinimumTaskWeight, weightPerSubStep);
            TotalWeight = SubStepCount * WeightPerSubStep;
            CurrentProgress = 0;
        }

        /// <summary>
        /// Calculates the overall progress weight for a collection of tasks.
        /// </summary>
        /// <param name="tasks">The tasks to calculate weights for.</param>
        /// <returns>Dictionary mapping task Id to its ProgressWeight.</returns>
        public static Dictionary<Guid, ProgressWeight> CalculateWeights(IEnumerable<BaseTask> tasks)
        {
            var weights = new Dictionary<Guid, ProgressWeight>();

            foreach (var task in tasks)
            {
                var weight = CalculateTaskWeight(task);
                // Assigning through the indexer means a duplicate task Id replaces the earlier
                // entry instead of throwing, so the task counts once.
                weights[task.Id] = weight;
            }

            return weights;
        }

        /// <summary>
        /// Calculates the progress weight for a single task.
        /// </summary>
        /// <param name="task">The task to calculate weight for.</param>
        /// <returns>ProgressWeight for the task.</returns>
        public static ProgressWeight CalculateTaskWeight(BaseTask task)
        {
            int subSteps = 1;
            double weightPerSubStep = DefaultInstantWeight;

            switch (task)
            {
                // Real erase operations - weight by targets
                case DiskEraseTask:
                case DeleteFilesFoldersTask:
                {
                    // Each target gets a substep
                    var allTargets = task.GetAllTargets().ToList();
                    // A task with no targets still counts as one substep.
                    var targetCount = Math.Max(1, allTargets.Count);

                    subSteps = targetCount;
                    weightPerSubStep = DefaultInstantWeight;
                    break;
                }

                case FreeSpaceWipingTask:
                {
                    // Free space wiping has multiple components, each counts as substep
                    var allTargets = task.GetAllTargets().ToList();
                    var targetCount = allTargets.Count;

                    // Count enabled wiping features
                    var features = 0;
                    // The flags come from the static Parameter, so every free-space task gets the
                    // same feature count.
                    if (FreeSpaceWipingTask.Parameter.EraseClusterTips) features++;
                    if (FreeSpaceWipingTask.Parameter.EraseMFTRecords) features++;
                    if (FreeSpaceWipingTask.Parameter.EraseFreeSpace) features++;

                    // Example: 2 targets with all three features give 6 substeps × 10 = weight 60.
                    // With no feature enabled, it counts as one feature: 2 × 10 = 20.
                    subSteps = Math.Max(1, targetCount * Math.Max(1, features));
                    weightPerSubStep = DefaultInstantWeight * 10; // Free space wiping is heavier
                    break;
                }

                // Internet/Windows file deletion - counts the targets of each subtask
                case DeleteInternetFilesTask or DeleteWindowsAndAppFilesTask:
                {
                    // If child tasks exist, count folders from each subtask
                    if (task.ChildTasks is not null && task.ChildTasks.Any())
                    {
                        subSteps = 0;
                        foreach (var child in task.ChildTasks)
                        {
                            var allTargets = child.GetAllTargets().ToList();
                            // Each child counts at least once even without targets. Children with
                            // 0 and 3 targets give 1 + 3 = 4 substeps.
                            subSteps += Math.Max(1, allTargets.Count);
                        }
                        subSteps = Math.Max(1, subSteps);
                    }
                    else
                    {
                        // Fallback: count what's in the task itself
                        var allTargets = task.GetAllTargets().ToList();
                        subSteps = Math.Max(1, allTargets.Count);
                    }
                    weightPerSubStep = DefaultInstantWeight;
                    break;
                }

                // All other tasks - single substep with base weight
                default:
                    subSteps = 1;
                    weightPerSubStep = DefaultInstantWeight;
                    break;
            }

            return new ProgressWeight(task, subSteps, weightPerSubStep);
        }

        /// <summary>
        /// Calculates total weight across all tasks.
        /// </summary>
        /// <param name="weights">Dictionary of progress weights.</param>
        /// <returns>Total weight.</returns>
        public static double CalculateTotalWeight(Dictionary<Guid, ProgressWeight> weights)
        {
            return weights.Values.Sum(w => w.TotalWeight);
        }

        /// <summary>
        /// Calculates the overall progress percentage.
        /// </summary>
        /// <param name="weights">Dictionary of progress weights.</param>
        /// <param name="currentTaskId">Id of the currently executing task.</param>
        /// <param name="currentTaskProgress">Progress percentage (0-100) of the current task.</param>
        /// <returns>Overall progress percentage.</returns>
        public static double CalculateOverallProgress(
            Dictionary<Guid, ProgressWeight> weights,
            Guid currentTaskId,
            double currentTaskProgress)
        {
            var totalWeight = CalculateTotalWeight(weights);
            // Only an empty dictionary reaches this, since each weight is at least 0.1.
            if (totalWeight <= 0) return 0;

            var progressWeight = 0.0;

            foreach (var weight in weights.Values)
            {
                // For the current task, the passed progress replaces its stored CurrentProgress,
                // even one set to 100 by MarkCompleted.
                if (weight.TaskId == currentTaskId)
                {
                    // Current task: use its actual progress
                    progressWeight += weight.TotalWeight * (currentTaskProgress / 100.0);
                }
                else if (weight.CurrentProgress >= 100)
                {
                    // Already completed tasks count fully
                    progressWeight += weight.TotalWeight;
                }
                else
                {
                    // Pending tasks count proportionally to their own progress
                    progressWeight += weight.TotalWeight * (weight.CurrentProgress / 100.0);
                }
            }

            // Capped because currentTaskProgress is not range-checked. Example: weights 1
            // (completed) and 3 (current at 50) give (1 + 1.5) / 4 = 62.5%.
            return Math.Min(100.0, (progressWeight / totalWeight) * 100.0);
        }

        /// <summary>
        /// Marks the task as completed.
        /// </summary>
        public void MarkCompleted()
        {
            // From now on the task counts fully unless it is passed as the current task.
            CurrentProgress = 100;
        }

        public override string ToString()
        {
            return $"{TaskName}: {SubStepCount} sub-steps, {TotalWeight:F2} total weight, {CurrentProgress:F1}% complete";
        }
    }
}
