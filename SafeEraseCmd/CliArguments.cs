using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.CLI;

/// <summary>
/// Finds the command among the arguments and checks the options against the ones the help lists for it.
/// </summary>
internal static class CliArguments
{
    // Options that take a value: the value is never taken for the command.
    static readonly string[] ValueOptions =
    {
        "--method", "-m", "--file", "-f", "--directory", "-d", "--folder", "--volume", "-v", "--disk",
        "--region", "-r", "--serial", "--expect-size", "--list-file", "-l", "--source", "-s", "--target", "-t"
    };

    // Each entry is one option with its names; a value option has IsValue set.
    record Option(bool IsValue, params string[] Names);

    static readonly Option[] Common = { new(true, "--method", "-m"), new(false, "--verbose"), new(false, "--quiet", "-q") };
    static readonly Option Yes = new(false, "--yes", "-y");
    static readonly Option Force = new(false, "--force");
    static readonly Option AnalyzeOnly = new(false, "--analyze-only");
    static readonly Option FollowLinks = new(false, "--follow-links");
    static readonly Option AllUsers = new(false, "--all-users");
    static readonly Option Serial = new(true, "--serial");

    static readonly Option[] WipeDisk =
    {
        new(true, "--disk", "-d"), Serial, new(true, "--expect-size"), AnalyzeOnly, new(false, "--ignore-ssd"), new(false, "--format"), Yes
    };

    static readonly Option[] WipeRegion = WipeDisk.Where(o => o.Names[0] != "--format").Append(new(true, "--region", "-r")).ToArray();

    static readonly Dictionary<string, Option[]> CommandOptions = new(StringComparer.Ordinal)
    {
        ["wipe-file"] = new[] { new Option(true, "--file", "-f"), Force },
        ["wipe-folder"] = new[] { new Option(true, "--directory", "-d", "--folder", "-f"), Yes, Force, FollowLinks },
        ["wipe-freespace"] = new[] { new Option(true, "--volume", "-v"), new(false, "--cluster-tips"), new(false, "--fs-records"), new(false, "--free-space") },
        ["wipe-disk"] = WipeDisk,
        ["wipe-region"] = WipeRegion,
        ["list"] = new[] { new Option(true, "--list-file", "-l"), Yes, Force, AnalyzeOnly, FollowLinks },
        ["wipe-trash"] = new[] { AnalyzeOnly, AllUsers, Yes },
        ["list-trash"] = new[] { new Option(false, "--drives-only"), AllUsers },
        ["secure-move"] = new[] { new Option(true, "--source", "-s"), new(true, "--target", "-t") },
        ["list-disks"] = Array.Empty<Option>(),
        ["list-methods"] = Array.Empty<Option>(),
        ["license"] = new[] { Serial },
        ["verify"] = Array.Empty<Option>(),
    };

    static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["wipe-directory"] = "wipe-folder",
        ["wipe-partition"] = "wipe-region",
        ["wipe-recyclebin"] = "wipe-trash",
        ["list-recyclebin"] = "list-trash",
    };

    /// <summary>The first argument that is neither an option nor the value of an option; null if there is none.</summary>
    public static string FindCommand(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (IsOptionName(args[i]))
            {
                if (ValueOptions.Contains(args[i], StringComparer.OrdinalIgnoreCase))
                    i++;
                continue;
            }
            return args[i];
        }
        return null;
    }

    /// <summary>
    /// Null, or the error line for an option that the help does not list for <paramref name="command"/>,
    /// an option given twice, or a value option without a value.
    /// </summary>
    public static string Check(string[] args, string command)
    {
        if (!CommandOptions.TryGetValue(Aliases.GetValueOrDefault(command, command), out var options))
            return null;

        var allowed = Common.Concat(options).ToArray();
        var seen = new HashSet<Option>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!IsOptionName(args[i]))
                continue;

            var option = allowed.FirstOrDefault(o => o.Names.Contains(args[i], StringComparer.OrdinalIgnoreCase));
            if (option == null)
                return $"The option {args[i]} is not valid for {command}.";
            if (!seen.Add(option))
                return $"The option {args[i]} is given more than once.";
            if (option.IsValue)
            {
                if (i + 1 >= args.Length || IsOptionName(args[i + 1]))
                    return $"The option {args[i]} needs a value.";
                i++;
            }
        }
        return null;
    }

    static bool IsOptionName(string arg) => arg.Length > 1 && arg[0] == '-' && !char.IsAsciiDigit(arg[1]);
}
