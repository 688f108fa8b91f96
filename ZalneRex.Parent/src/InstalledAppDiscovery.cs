/*
 * Builds a pickable list of applications, each keyed by executable file name. It gathers entries
 * from the machine-wide uninstall keys in both registry views, from one user's uninstall key and
 * packaged-app repository, and from a fixed list of built-in Windows apps. A user's hive that is
 * already mounted under HKEY_USERS is read in place. Otherwise the user's NTUSER.DAT is found
 * through the profile list, loaded with reg.exe under a generated name, and unloaded afterwards.
 * Raw registry paths are turned into executable names by ExtractExecutableName. FindInstalledApps
 * then drops installer and updater executables, keeps one entry per executable and sorts by
 * display name.
 */
using Microsoft.Win32;

using System.Collections.ObjectModel;

namespace ZalneRex.Parent;

internal sealed record InstalledApp(string DisplayName, string ExecutableName)
{
    /// <summary>
    /// Produces text such as "Notepad  (notepad.exe)", with two spaces before the parenthesis.
    /// </summary>
    public override string ToString() => DisplayName + "  (" + ExecutableName + ")";
}

internal sealed class InstalledAppDiscovery
{
    /// <summary>
    /// Each path is read under both registry views, so up to four reads can return overlapping
    /// entries; the grouping in FindInstalledApps removes the duplicates.
    /// </summary>
    private static readonly string[] UninstallPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    /// <summary>
    /// Sources are added in a fixed order: machine, then user, then built-ins. OrderBy is stable,
    /// so among same-named executables the shortest display name wins, and on a tie the earliest
    /// source wins. For example, "Editor" beats "Editor (User)" for the same editor.exe. A blank
    /// userSid yields only machine and built-in entries.
    /// </summary>
    public IReadOnlyList<InstalledApp> FindInstalledApps(string userSid)
    {
        var apps = new List<InstalledApp>();
        ReadMachineApps(apps);
        ReadUserApps(userSid, apps);
        // Built-ins are always offered, whether or not the registry lists them.
        apps.AddRange(BuiltInWindowsApps);

        return apps
            .Where(app => !IsInfrastructureExecutable(app.ExecutableName))
            .GroupBy(app => app.ExecutableName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(app => app.DisplayName.Length).First())
            .OrderBy(app => app.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static readonly IReadOnlyList<InstalledApp> BuiltInWindowsApps = new ReadOnlyCollection<InstalledApp>(
    [
        new("Calculator", "CalculatorApp.exe"),
        new("Notepad", "notepad.exe"),
        new("Windows Media Player", "MediaPlayer.exe"),
        new("Windows Media Player (classic)", "wmplayer.exe"),
        new("Photos", "Photos.exe"),
        new("Snipping Tool", "SnippingTool.exe"),
        new("Paint", "mspaint.exe")
    ]);

    private static void ReadMachineApps(List<InstalledApp> apps)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            foreach (var path in UninstallPaths)
            {
                // A missing key gives null, which ReadUninstallKey ignores.
                using var key = hive.OpenSubKey(path);
                ReadUninstallKey(key, apps);
            }
        }
    }

    private static void ReadUserApps(string userSid, List<InstalledApp> apps)
    {
        if (string.IsNullOrWhiteSpace(userSid))
        {
            return;
        }

        var hiveName = userSid;
        var loadedTemporarily = false;
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        bool alreadyLoaded;
        // This only probes whether a key named by the SID already exists under HKU; the handle is
        // closed at once.
        using (var loaded = users.OpenSubKey(hiveName))
        {
            alreadyLoaded = loaded is not null;
        }

        if (!alreadyLoaded)
        {
            var profilePath = GetProfilePath(userSid);
            // With no profile path, hivePath is "", File.Exists returns false, and no user apps
            // are read.
            var hivePath = string.IsNullOrWhiteSpace(profilePath) ? "" : Path.Combine(profilePath, "NTUSER.DAT");
            if (!File.Exists(hivePath))
            {
                return;
            }

            // The hive is mounted under a separate name derived from a hash of the SID rather than
            // under the SID itself.
            hiveName = $"ZalneRex_{Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(userSid))}";
            loadedTemporarily = RunRegistry("load", $"HKU\\{hiveName}", hivePath);
            if (!loadedTemporarily)
            {
                return;
            }
        }

        // Keys opened inside the try are disposed when the try block ends, before the finally runs
        // the unload. The finally makes the unload run even when reading throws. The result of the
        // unload is ignored.
        try
        {
            using var user = users.OpenSubKey(hiveName);
            if (user is null)
            {
                return;
            }
            using var uninstall = user.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            ReadUninstallKey(uninstall, apps);
            ReadPackagedApps(user, apps);
        }
        finally
        {
            if (loadedTemporarily)
            {
                RunRegistry("unload", $"HKU\\{hiveName}");
            }
        }
    }

    private static string? GetProfilePath(string sid)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
        var path = key?.GetValue("ProfileImagePath") as string;
        // ProfileImagePath can contain environment variables, so it is expanded before being
        // combined with NTUSER.DAT.
        return string.IsNullOrWhiteSpace(path) ? null : Environment.ExpandEnvironmentVariables(path);
    }

    /// <summary>
    /// The verb is passed bare and each argument is wrapped in quotes. For example, ("load",
    /// "HKU\X", "C:\Profile\NTUSER.DAT") becomes: load "HKU\X" "C:\Profile\NTUSER.DAT". Returns
    /// true only if reg.exe exits with code 0.
    /// </summary>
    private static bool RunRegistry(string verb, params string[] arguments)
    {
        using var process = new System.Diagnostics.Process
        {
            StartInfo = new System.Diagnostics.ProcessStartInfo("reg.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        process.StartInfo.Arguments = verb;
        foreach (var argument in arguments)
        {
            process.StartInfo.Arguments += " \"" + argument + "\"";
        }
        process.Start();
        // Waits at most ten seconds; a reg.exe still running after that is killed and counts as
        // failure.
        if (!process.WaitForExit(10_000))
        {
            process.Kill();
        }
        return process.HasExited && process.ExitCode == 0;
    }

    private static void ReadUninstallKey(RegistryKey? uninstallKey, List<InstalledApp> apps)
    {
        if (uninstallKey is null)
        {
            return;
        }

        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
        {
            using var subKey = uninstallKey.OpenSubKey(subKeyName);
            // Entries flagged SystemComponent = 1 are skipped; a missing value defaults to 0.
            if (subKey is null || Convert.ToInt32(subKey.GetValue("SystemComponent", 0)) == 1)
            {
                continue;
            }

            var displayName = subKey.GetValue("DisplayName") as string;
            // DisplayIcon is tried first. InstallLocation, usually a directory, is used only when
            // DisplayIcon yields no executable.
            var executableName =
                ExtractExecutableName(subKey.GetValue("DisplayIcon") as string) ??
                ExtractExecutableName(subKey.GetValue("InstallLocation") as string);
            // Entries need both a non-blank name and an executable to be listed.
            if (!string.IsNullOrWhiteSpace(displayName) && executableName is not null)
            {
                apps.Add(new InstalledApp(displayName.Trim(), executableName));
            }
        }
    }

    private static void ReadPackagedApps(RegistryKey root, List<InstalledApp> apps)
    {
        // This repository path is read relative to the user hive root passed in.
        using var packagesKey = root.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        if (packagesKey is null)
        {
            return;
        }

        foreach (var packageName in packagesKey.GetSubKeyNames())
        {
            using var package = packagesKey.OpenSubKey(packageName);
            using var applications = package?.OpenSubKey("Applications");
            if (applications is null)
            {
                continue;
            }

            foreach (var applicationName in applications.GetSubKeyNames())
            {
                using var application = applications.OpenSubKey(applicationName);
                var executableName = ExtractExecutableName(application?.GetValue("Executable") as string);
                if (executableName is null)
                {
                    continue;
                }

                // The package's DisplayName applies to every application in it. An unresolved
                // "ms-resource:" reference, or a blank name, falls back to the file name, so
                // "Photos.exe" becomes "Photos".
                var displayName = package?.GetValue("DisplayName") as string;
                if (string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
                {
                    displayName = Path.GetFileNameWithoutExtension(executableName);
                }
                apps.Add(new InstalledApp(displayName, executableName));
            }
        }
    }

    /// <summary>
    /// Reduces a path to a bare .exe file name, or returns null. For example, "C:\Program
    /// Files\App\app.exe",0 is cut at the last comma because "0" parses as an int. Quotes and
    /// spaces are then trimmed, giving "app.exe". A directory is replaced by the first .exe in its
    /// top level, or by "" when it has none, which returns null. Paths not ending in .exe, such as
    /// icon files, return null.
    /// </summary>
    private static string? ExtractExecutableName(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        var path = Environment.ExpandEnvironmentVariables(displayIcon.Trim());
        var resourceIndex = path.LastIndexOf(',');
        if (resourceIndex > 0 && int.TryParse(path[(resourceIndex + 1)..], out _))
        {
            path = path[..resourceIndex];
        }
        path = path.Trim().Trim('"');
        if (Directory.Exists(path))
        {
            path = Directory.EnumerateFiles(path, "*.exe", SearchOption.TopDirectoryOnly)
                .FirstOrDefault() ?? "";
        }
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return Path.GetFileName(path);
    }

    /// <summary>
    /// The prefix test excludes any name starting with "update", such as updater.exe or Update.exe.
    /// </summary>
    private static bool IsInfrastructureExecutable(string executableName) =>
        executableName.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase) ||
        executableName.Equals("unins000.exe", StringComparison.OrdinalIgnoreCase) ||
        executableName.Equals("setup.exe", StringComparison.OrdinalIgnoreCase) ||
        executableName.StartsWith("update", StringComparison.OrdinalIgnoreCase);
}
