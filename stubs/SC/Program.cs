/*
 * STAND-IN for Windows' SC.EXE, for the commands KitServices and ServiceControllerExtensions run:
 *   create <name> binPath= <path> [DisplayName= <text>] [type= own|share|kernel|filesys]
 *          [error= ignore|normal|severe|critical] [start= boot|system|auto|demand|disabled|delayed-auto]
 *          [depend= <a/b>]
 *   description <name> <text>
 *   config <name> start= <mode>
 *   delete <name>
 * It writes the service keys under HKLM\SYSTEM\CurrentControlSet\Services, in Mono's registry,
 * the way SC.EXE does on Windows, where the ServiceController stand-in and KitServices read them.
 * Options and commands match without case; a failure prints SC's message and exits with the
 * Windows error code.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal static class Program
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    private static readonly Dictionary<string, int> StartCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "boot", 0 }, { "system", 1 }, { "auto", 2 }, { "delayed-auto", 2 }, { "demand", 3 }, { "disabled", 4 }
    };

    private static readonly Dictionary<string, int> TypeCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "kernel", 1 }, { "filesys", 2 }, { "own", 0x10 }, { "share", 0x20 }
    };

    private static readonly Dictionary<string, int> ErrorCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "ignore", 0 }, { "normal", 1 }, { "severe", 2 }, { "critical", 3 }
    };

    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("DESCRIPTION:\n        SC stand-in. USAGE: sc <create|description|config|delete> <service> [options]");
            return 1639;
        }

        string command = args[0].ToLowerInvariant();
        string keyPath = ServicesKey + args[1];
        var options = ReadOptions(args);
        bool exists;
        using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(keyPath))
        {
            exists = existing != null;
        }

        if (command == "create" ? exists : !exists)
        {
            return command == "create"
                ? Fail("CreateService", 1073, "The specified service already exists.")
                : Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
        }

        switch (command)
        {
            case "create":
                if (!options.TryGetValue("binpath", out string binPath))
                    return Fail("CreateService", 87, "The parameter is incorrect.");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    key.SetValue("Type", TypeCodes[Option(options, "type", "own")], RegistryValueKind.DWord);
                    key.SetValue("ErrorControl", ErrorCodes[Option(options, "error", "normal")], RegistryValueKind.DWord);
                    key.SetValue("ImagePath", binPath, RegistryValueKind.ExpandString);
                    key.SetValue("DisplayName", Option(options, "displayname", args[1]));
                    // ObjectName is always LocalSystem here, and any obj= option is ignored.
                    // SC.EXE create takes the account from obj=.
                    key.SetValue("ObjectName", "LocalSystem");
                    if (options.TryGetValue("depend", out string depend))
                        key.SetValue("DependOnService", depend.Split('/'), RegistryValueKind.MultiString);
                    SetStart(key, Option(options, "start", "demand"));
                }

                return Succeed("CreateService");

            case "description":
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                {
                    key.SetValue("Description", args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2) : string.Empty);
                }

                return Succeed("ChangeServiceConfig2");

            case "config":
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                {
                    // Only start= is applied. SC.EXE config also changes settings such as binPath=
                    // and DisplayName=, which this stub reads into options and drops.
                    if (options.TryGetValue("start", out string start)) SetStart(key, start);
                }

                return Succeed("ChangeServiceConfig");

            case "delete":
                // The key tree is removed at once. SC.EXE only marks the service for deletion
                // through the service control manager, and the service disappears once it is
                // stopped and its handles are closed.
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
                return Succeed("DeleteService");

            default:
                return Fail(command, 1639, "Invalid command line.");
        }
    }

    /// <summary>
    /// SC options are "name=" followed by the value as the next argument.
    /// </summary>
    private static Dictionary<string, string> ReadOptions(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i + 1 < args.Length; i++)
        {
            if (args[i].EndsWith("="))
            {
                options[args[i].TrimEnd('=')] = args[++i];
            }
        }

        return options;
    }

    private static string Option(Dictionary<string, string> options, string name, string fallback) =>
        options.TryGetValue(name, out string value) ? value : fallback;

    private static void SetStart(RegistryKey key, string mode)
    {
        key.SetValue("Start", StartCodes[mode], RegistryValueKind.DWord);
        key.SetValue("DelayedAutostart", string.Equals(mode, "delayed-auto", StringComparison.OrdinalIgnoreCase) ? 1 : 0, RegistryValueKind.DWord);
    }

    private static int Succeed(string operation)
    {
        Console.WriteLine("[SC] " + operation + " SUCCESS");
        return 0;
    }

    private static int Fail(string operation, int code, string message)
    {
        Console.WriteLine("[SC] " + operation + " FAILED " + code + ":\n\n" + message);
        return code;
    }
}
