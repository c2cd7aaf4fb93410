using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using static MelsaRa.SafeErase.Function.Orchestration.MessageChannel;


#nullable enable
namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    /// <summary>
    /// Resolves directories to erase targets. For a link, the user chooses whether the link folder itself or its target is erased.
    /// </summary>
    public class DirectoryHelper
    {
        /// <summary>
        /// The targets of a directory which may be a link.
        /// A link asks whether to erase the link itself or its target, a real folder is returned as it is.
        /// </summary>
        public static EraseTarget[] ResolveDirectoryToEraseTargets(DirectoryInfo directory)
        {
            var targets = new List<EraseTarget>();
            if (FileSystemLinks.IsLink(directory))
            {
                // Question with three answers:
                // No: Erase the link folder itself.
                // Yes: Erase the target of the link.
                // Abort: No erase target at all.
                MessageChannel.SendQuestionEvent(new MessageChannel.QuestionEventArgs(new QuestionParameter()
                {
                    ButtonLeftText = Strings.DeleteReparsePoint,
                    ButtonLeftResult = Strings.No,
                    ButtonLeftResultChar = Strings.DeleteReparsePointAbbreviaton[0],
                    ButtonMiddleText = Strings.DeleteReparsePointTarget,
                    ButtonMiddleResultChar = Strings.DeleteReparsePointTargetAbbreviation[0],
                    ButtonMiddleResult = Strings.Yes,
                    ButtonRightText = Strings.DeleteReparsePointAbort,
                    ButtonRightResultChar = Strings.DeleteReparsePointAbortAbbreviation[0],
                    ButtonRightResult = Strings.Abort,
                    MessageText = Strings.DeleteReparsePointQuestion + "\n" + string.Format(Strings.DeleteReparsePointPaths, directory.FullName, DisplayTarget(directory)),
                    Caption = Strings.DeleteReparsePointQuestionCaption,
                    UseLargeButtons = true
                }), true);

                if (MessageChannel.PressedButtonResult == Strings.Abort)
                {
                    return targets.ToArray();
                }
                if (MessageChannel.PressedButtonResult == Strings.Yes)
                {
                    targets.AddRange(ResolveLinkTargetToEraseTargets(directory));
                }
                else
                {
                    targets.Add(new FolderTarget(directory.FullName, false));
                }
            }
            else
            {
                targets.Add(new FolderTarget(directory.FullName, false));
            }
            return targets.ToArray();
        }

        private static string DisplayTarget(DirectoryInfo link)
        {
            try
            {
                return link.ResolveLinkTarget(true)?.FullName ?? link.LinkTarget ?? "?";
            }
            catch (Exception)
            {
                return link.LinkTarget ?? "?";
            }
        }

        /// <summary>
        /// A link is never followed when its target is not an existing directory of the local file system.
        /// </summary>
        internal static EraseTarget[] ResolveLinkTargetToEraseTargets(DirectoryInfo link) => ResolveLinkTargetToEraseTargets(link, IsRefusedLinkTarget);

        /// <summary>
        /// The link target is data read from disk and may point outside the local file system, into another volume or onto a
        /// path the command line manager refuses to take.
        /// The policy is passed in order to cover all paths inside unit tests.
        /// </summary>
        internal static EraseTarget[] ResolveLinkTargetToEraseTargets(DirectoryInfo link, Func<string, bool> isRefused)
        {
            if (link.LinkTarget?.Contains(@"\Volume{", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // Volume GUID targets are refused.
                ReportRefusedTarget(link.LinkTarget);
                return Array.Empty<EraseTarget>();
            }
            if (link.ResolveLinkTarget(true) is DirectoryInfo target && target.Exists)
            {
                if (isRefused(target.FullName))
                {
                    ReportRefusedTarget(target.FullName);
                    return Array.Empty<EraseTarget>();
                }
                return new EraseTarget[] { new FolderTarget(target.FullName, false) };
            }
            return Array.Empty<EraseTarget>();
        }

        internal static bool IsRefusedLinkTarget(string fullPath) =>
            !MelsaRa.SafeErase.Function.Configuration.CommandLinePaths.IsUsable(fullPath)
                || !LinkTargetPolicy.IsLocalPath(fullPath)
                || LinkTargetPolicy.IsProtected(fullPath);

        private static void ReportRefusedTarget(string target)
        {
            MessageChannel.SendQuestionEvent(new MessageChannel.QuestionEventArgs(new QuestionParameter()
            {
                Caption = Strings.DeleteReparsePointQuestionCaption,
                MessageText = string.Format(Strings.DeleteReparsePointTargetRefused, target),
                ButtonRightText = Strings.OK,
                ButtonRightResult = Strings.OK,
                MessageIcon = MessageChannel.EIcon.Warning,
                DefaultDialogResult = Strings.OK
            }), true);
        }
    }
}
