/*
 * Applies and removes per-user browser policies for child profiles by editing each Windows user's
 * registry hive. Synchronize maps enabled profiles by SID and visits every local user's hive
 * through WithUserHive, which uses the hive in place if it is loaded or temporarily loads
 * NTUSER.DAT with reg.exe. For assigned users, Apply sets the Chrome and Edge private-mode
 * availability values, force-installs the extension in Chrome, Edge and Firefox, and writes the
 * managed settings; for everyone else it undoes them. Before changing a pre-existing setting the
 * code saves the original under a backup key in the same hive, and it restores that original only
 * while the current value still equals what was written. RemoveAllPolicies runs the same undo on
 * the 64-bit machine hive and on every profile listed in ProfileList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalneRex.Core.Licensing;
using ZalneRex.Core.Models;
using Microsoft.Win32;

namespace ZalneRex.Agent;

internal static class ChromeFamilyPolicy
{
    private const string ChromiumExtensionId = "paapglecanmcfaggkgcjnjfefekjkpdo";
    private const string EdgeExtensionId = "cepfcbdljpjjpjbhdfapljfpddgdkcef";
    private const string FirefoxExtensionId = "focus@zalnerextechnology.com";
    /// <summary>
    /// Managed-storage keys for the Chrome extension (keyed by the Chromium id) and the Edge
    /// extension (keyed by the Edge id); WritePolicy fills both with the same values.
    /// </summary>
    private static readonly string[] ChromiumPolicyPaths =
    [
        @"Software\Policies\Google\Chrome\3rdparty\extensions\" + ChromiumExtensionId + @"\policy",
        @"Software\Policies\Microsoft\Edge\3rdparty\extensions\" + EdgeExtensionId + @"\policy",
    ];
    private static readonly string FirefoxPolicyPath = @"Software\Policies\Mozilla\Firefox\3rdparty\Extensions\" + FirefoxExtensionId;

    /// <summary>
    /// The machine-wide BrowserManagementEnabled switch defaults to 1 when the key or value is
    /// missing; only an explicit 0 empties the assignments, which turns every user below into a
    /// cleanup. Disabled profiles and profiles without a SID are dropped, and when several profiles
    /// share a SID (compared case-insensitively) the first one wins.
    /// </summary>
    public static void Synchronize(DeviceLicense license, IReadOnlyList<ChildProfile> assignments, IEnumerable<string> localUserSids)
    {
        using (var managementKey = Registry.LocalMachine.OpenSubKey(@"Software\ZalneRex"))
            if (Convert.ToInt32(managementKey?.GetValue("BrowserManagementEnabled", 1) ?? 1) == 0)
                assignments = Array.Empty<ChildProfile>();
        var bySid = assignments
            .Where(profile => profile.Enabled && !string.IsNullOrWhiteSpace(profile.UserSid))
            .GroupBy(profile => profile.UserSid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Blank and duplicate SIDs are skipped so each hive is opened once; a SID with no profile
        // gets null, which removes anything previously applied.
        foreach (var sid in localUserSids.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            WithUserHive(sid, root => Apply(root, license, bySid.TryGetValue(sid, out var profile) ? profile : null));
        }
    }

    /// <summary>
    /// Private-mode and Firefox settings are handled first, then the Chromium force-install lists,
    /// and only then the managed-storage keys, which are deleted when there is no profile and
    /// otherwise written for all three browsers.
    /// </summary>
    private static void Apply(RegistryKey root, DeviceLicense license, ChildProfile? profile)
    {
        UpdatePrivateBrowsing(root, profile is not null);
        UpdateFirefoxInstall(root, profile is not null);
        // This Edge path keyed by the Chromium id is not in ChromiumPolicyPaths, so it is deleted
        // for assigned and unassigned users alike.
        root.DeleteSubKeyTree(@"Software\Policies\Microsoft\Edge\3rdparty\extensions\" + ChromiumExtensionId + @"\policy", false);
        UpdateForceInstall(root, @"Google\Chrome", profile is not null);
        UpdateForceInstall(root, @"Microsoft\Edge", profile is not null);
        if (profile is null) { foreach (var path in ChromiumPolicyPaths) root.DeleteSubKeyTree(path, false); root.DeleteSubKeyTree(FirefoxPolicyPath, false); return; }
        foreach (var path in ChromiumPolicyPaths) WritePolicy(root, path, license, profile);
        WritePolicy(root, FirefoxPolicyPath, license, profile);
    }

    /// <summary>
    /// The backup key doubles as a marker that this hive was changed: with no assignment and no
    /// backup there is nothing to undo. Re-reading the machine switch can only turn an assignment
    /// off.
    /// </summary>
    private static void UpdateFirefoxInstall(RegistryKey root, bool assigned)
    {
        using (var management = Registry.LocalMachine.OpenSubKey(@"Software\ZalneRex"))
            assigned &= Convert.ToInt32(management?.GetValue("BrowserManagementEnabled", 1) ?? 1) != 0;
        using (var backup = root.OpenSubKey(@"Software\ZalneRex\BrowserPolicyBackup\Firefox"))
        {
            if (!assigned && backup is null) return;
            using (var policies = root.OpenSubKey(@"Software\Policies\Mozilla\Firefox", true))
            {
                var raw = policies?.GetValue("ExtensionSettings");
                // The ExtensionSettings value may be a string, a multi-string (lines joined with
                // newlines) or absent (treated as an empty object); any other registry kind, or
                // JSON that is not an object, throws.
                var text = raw switch { string value => value, string[] values => string.Join("\n", values), null => "{}", _ => throw new InvalidOperationException("Unsupported Firefox ExtensionSettings policy format.") };
                var settings = JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException("Firefox ExtensionSettings must be a JSON object.");
                if (assigned)
                {
                    // The backup is written only the first time, so repeated syncs never overwrite
                    // the real original with the entry written here. An empty OriginalEntry means
                    // the id had no entry; a missing value is recorded with HadPolicy 0 and kind
                    // MultiString.
                    if (backup is null)
                        using (var created = root.CreateSubKey(@"Software\ZalneRex\BrowserPolicyBackup\Firefox"))
                        {
                            created.SetValue("OriginalEntry", settings[FirefoxExtensionId]?.ToJsonString() ?? "");
                            created.SetValue("HadPolicy", raw is null ? 0 : 1);
                            created.SetValue("OriginalKind", (int)(raw is null ? RegistryValueKind.MultiString : policies!.GetValueKind("ExtensionSettings")));
                        }
                    settings[FirefoxExtensionId] = new JsonObject { ["installation_mode"] = "force_installed", ["install_url"] = "https://addons.mozilla.org/firefox/downloads/latest/focus@zalnerextechnology.com/latest.xpi" };
                    using var write = root.CreateSubKey(@"Software\Policies\Mozilla\Firefox")!;
                    // The whole settings object is written back as a single-element multi-string,
                    // keeping every other extension's entry.
                    write.SetValue("ExtensionSettings", new[] { settings.ToJsonString() }, RegistryValueKind.MultiString);
                }
                else if (backup is not null)
                {
                    var current = settings[FirefoxExtensionId] as JsonObject;
                    // The original is restored only if the entry still has exactly the mode and
                    // URL written above; if something else replaced it, it is left alone, but the
                    // backup is still removed.
                    if (current?["install_url"]?.GetValue<string>() == "https://addons.mozilla.org/firefox/downloads/latest/focus@zalnerextechnology.com/latest.xpi"
                        && current?["installation_mode"]?.GetValue<string>() == "force_installed")
                    {
                        var original = backup.GetValue("OriginalEntry") as string;
                        if (string.IsNullOrEmpty(original)) settings.Remove(FirefoxExtensionId); else settings[FirefoxExtensionId] = JsonNode.Parse(original);
                        if (policies is not null)
                        {
                            // If the object ends up empty and there was no value before, the value
                            // is deleted; otherwise it is rewritten in its recorded kind, so an
                            // original String value goes back as a String.
                            if (settings.Count == 0 && Convert.ToInt32(backup.GetValue("HadPolicy", 0)) == 0) policies.DeleteValue("ExtensionSettings", false);
                            else if (Convert.ToInt32(backup.GetValue("OriginalKind")) == (int)RegistryValueKind.String) policies.SetValue("ExtensionSettings", settings.ToJsonString(), RegistryValueKind.String);
                            else policies.SetValue("ExtensionSettings", new[] { settings.ToJsonString() }, RegistryValueKind.MultiString);
                        }
                    }
                    backup.Dispose();
                    root.DeleteSubKeyTree(@"Software\ZalneRex\BrowserPolicyBackup\Firefox", false);
                }
            }
        }
    }

    /// <summary>
    /// Force-install entries are numbered values holding "id;updateUrl". Every entry for this
    /// browser's id is examined: when assigned, the first is rewritten with the current URL and
    /// later duplicates are deleted; when unassigned, all are deleted. Without an existing entry a
    /// new one goes into the first free number, e.g. with "1" and "2" taken it becomes "3"; past
    /// 10000 it throws.
    /// </summary>
    private static void UpdateForceInstall(RegistryKey root, string browser, bool assigned)
    {
        var edge = browser == @"Microsoft\Edge";
        var extensionId = edge ? EdgeExtensionId : ChromiumExtensionId;
        var updateUrl = edge ? "https://edge.microsoft.com/extensionwebstorebase/v1/crx" : "https://clients2.google.com/service/update2/crx";
        using (var management = Registry.LocalMachine.OpenSubKey(@"Software\ZalneRex"))
            assigned = assigned && Convert.ToInt32(management?.GetValue("BrowserManagementEnabled", 1) ?? 1) != 0;
        var path = @"Software\Policies\" + browser + @"\ExtensionInstallForcelist";
        using var key = root.OpenSubKey(path, true);
        var hasZalneRexEntry = false;
        if (key is not null)
        {
            foreach (var name in key.GetValueNames())
            {
                var value = key.GetValue(name) as string;
                // Only the text before the first ';' is compared, ignoring case; non-string values
                // read as null and are skipped.
                if (!string.Equals(value?.Split(';')[0], extensionId, StringComparison.OrdinalIgnoreCase))
                {
                    // Chrome skips everything else, but Edge entries carrying the Chromium id fall
                    // through and, since they fail the check below, are always deleted.
                    if (!edge) continue;
                    if (!string.Equals(value?.Split(';')[0], ChromiumExtensionId, StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (assigned && !hasZalneRexEntry && string.Equals(value?.Split(';')[0], extensionId, StringComparison.OrdinalIgnoreCase))
                {
                    key.SetValue(name, extensionId + ";" + updateUrl);
                    hasZalneRexEntry = true;
                    continue;
                }
                key.DeleteValue(name, false);
            }
        }
        if (hasZalneRexEntry) return;
        if (!assigned)
        {
            // The list key itself is removed only when nothing else remains in it, so other
            // extensions' entries keep it alive; the handle is closed before the delete.
            var removable = key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
            key?.Dispose();
            if (removable) root.DeleteSubKey(path, false);
            return;
        }
        using var write = root.CreateSubKey(path, true)!;
        for (var index = 1; index <= 10000; index++)
            if (write.GetValue(index.ToString()) is null) { write.SetValue(index.ToString(), extensionId + ";" + updateUrl); return; }
        throw new InvalidOperationException("No free browser extension policy slot.");
    }

    /// <summary>
    /// For Chrome and Edge, an assigned user gets the availability value set to DWORD 1, after the
    /// first call records whether a value existed plus its data and kind.
    /// </summary>
    private static void UpdatePrivateBrowsing(RegistryKey root, bool assigned)
    {
        foreach (var (browser, value, backup) in new[] { (@"Google\Chrome", "IncognitoModeAvailability", "Chrome"), (@"Microsoft\Edge", "InPrivateModeAvailability", "Edge") })
        {
            var path = @"Software\Policies\" + browser;
            var backupPath = @"Software\ZalneRex\BrowserPolicyBackup\" + backup;
            using var backupKey = root.OpenSubKey(backupPath, true);
            if (assigned)
            {
                using var policy = root.CreateSubKey(path, true)!;
                if (backupKey is null)
                {
                    using var created = root.CreateSubKey(backupPath, true)!;
                    var original = policy.GetValue(value);
                    created.SetValue("HadValue", original is null ? 0 : 1, RegistryValueKind.DWord);
                    if (original is not null) { var kind = policy.GetValueKind(value); created.SetValue("OriginalValue", original, kind); created.SetValue("OriginalKind", (int)kind, RegistryValueKind.DWord); }
                }
                policy.SetValue(value, 1, RegistryValueKind.DWord);
            }
            else if (backupKey is not null)
            {
                using var policy = root.OpenSubKey(path, true);
                var current = policy?.GetValue(value);
                // A DWORD reads back as an int, so only an unchanged DWORD 1 triggers restoring or
                // deleting; any other current value is kept while the backup is still discarded.
                if (current is int v && v == 1)
                    if (Convert.ToInt32(backupKey.GetValue("HadValue", 0)) != 0)
                        policy!.SetValue(value, backupKey.GetValue("OriginalValue")!, (RegistryValueKind)Convert.ToInt32(backupKey.GetValue("OriginalKind")));
                    else policy!.DeleteValue(value, false);
                backupKey.Dispose();
                root.DeleteSubKeyTree(backupPath, false);
            }
        }
    }

    /// <summary>
    /// The machine part clears only the force-install lists and managed-storage keys in the 64-bit
    /// view; private-mode and Firefox backups live per user and are undone in the loop below.
    /// </summary>
    public static void RemoveAllPolicies()
    {
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            UpdateForceInstall(machine, @"Google\Chrome", false);
            UpdateForceInstall(machine, @"Microsoft\Edge", false);
            foreach (var path in ChromiumPolicyPaths) machine.DeleteSubKeyTree(path, false);
            machine.DeleteSubKeyTree(@"Software\Policies\Microsoft\Edge\3rdparty\extensions\" + ChromiumExtensionId + @"\policy", false);
            machine.DeleteSubKeyTree(FirefoxPolicyPath, false);
        }
        using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        // Every SID under ProfileList is visited, whether or not it ever had a profile assigned;
        // users without a loaded hive or NTUSER.DAT are skipped by WithUserHive.
        foreach (var sid in profiles?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            WithUserHive(sid, root =>
            {
                UpdatePrivateBrowsing(root, false);
                UpdateFirefoxInstall(root, false);
                UpdateForceInstall(root, @"Google\Chrome", false);
                UpdateForceInstall(root, @"Microsoft\Edge", false);
                foreach (var path in ChromiumPolicyPaths) root.DeleteSubKeyTree(path, false);
                root.DeleteSubKeyTree(@"Software\Policies\Microsoft\Edge\3rdparty\extensions\" + ChromiumExtensionId + @"\policy", false);
                root.DeleteSubKeyTree(FirefoxPolicyPath, false);
            });
        }
    }

    /// <summary>
    /// Writes four string values, creating the key if needed; trailing slashes are trimmed from the
    /// server URL, so "host/api//" becomes "host/api". The device name combines the machine name
    /// and the profile name.
    /// </summary>
    private static void WritePolicy(RegistryKey root, string path, DeviceLicense license, ChildProfile profile)
    {
        using var key = root.CreateSubKey(path, true) ?? throw new InvalidOperationException("Windows could not configure the ZalneRex browser policy for an assigned child account.");
        key.SetValue("serverUrl", license.ServerUrl.TrimEnd('/'), RegistryValueKind.String);
        key.SetValue("licenseToken", license.LicenseToken, RegistryValueKind.String);
        key.SetValue("familyProfileId", profile.ProfileId, RegistryValueKind.String);
        key.SetValue("deviceName", $"Browser on {Environment.MachineName} ({profile.ProfileName})", RegistryValueKind.String);
    }

    /// <summary>
    /// A signed-in user's hive is already under HKEY_USERS and is edited in place. Otherwise the
    /// profile path is expanded and its NTUSER.DAT loaded under a temporary name derived from the
    /// SID's hash; no file means the user is silently skipped, while a failed load throws.
    /// </summary>
    private static void WithUserHive(string sid, Action<RegistryKey> action)
    {
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        using (var loadedHive = users.OpenSubKey(sid, true))
            if (loadedHive is not null) { action(loadedHive); return; }
        using var profile = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
        var imagePath = Environment.ExpandEnvironmentVariables(profile?.GetValue("ProfileImagePath") as string ?? "");
        var hivePath = Path.Combine(imagePath, "NTUSER.DAT");
        if (!File.Exists(hivePath)) return;
        var temporaryName = $"ZalneRexPolicy_{Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(sid))}";
        if (!RunRegistry("load", @"HKU\" + temporaryName, hivePath)) throw new IOException("Could not load browser policy hive for " + sid + ". Sign this user out and retry.");
        try
        {
            using var loaded = users.OpenSubKey(temporaryName, true);
            if (loaded is not null) action(loaded);
        }
        finally
        {
            // The unload runs even if the action throws, and its result is ignored.
            RunRegistry("unload", @"HKU\" + temporaryName);
        }
    }

    private static bool RunRegistry(string verb, params string[] arguments)
    {
        // Arguments are joined onto the verb, each wrapped in double quotes; the result is true
        // only for a process that exited with code 0.
        using var process = new Process { StartInfo = new ProcessStartInfo("reg.exe") { UseShellExecute = false, CreateNoWindow = true } };
        process.StartInfo.Arguments = verb;
        foreach (var argument in arguments) process.StartInfo.Arguments += " \"" + argument + "\"";
        process.Start();
        // A reg.exe still running after 10 seconds is stopped and counts as a failure.
        if (!process.WaitForExit(10000)) process.Kill();
        return process.HasExited && process.ExitCode == 0;
    }
}
