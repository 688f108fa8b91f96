/*
 * Keeps per-user browser extension policy in step with child-profile assignments. For each given
 * user SID, WithUserHive either uses the hive already loaded under HKEY_USERS or mounts the user's
 * NTUSER.DAT through reg.exe. Apply then writes the force-install entry and policy values when an
 * enabled profile is assigned to that SID, and removes them when none is. A machine value
 * BrowserManagementEnabled of 0 makes every user count as unassigned. RemoveAllPolicies clears the
 * same entries from the 64-bit machine hive and from every profile in ProfileList.
 */
using System.Diagnostics;
using Microsoft.Win32;
using ZalneRex.Core.Licensing;
using ZalneRex.Core.Models;

namespace ZalneRex.Agent;

internal static class ChromeFamilyPolicy
{
    private const string ChromiumExtensionId = "CHROMIUM_EXTENSION_ID";
    private const string FirefoxExtensionId = "focus@browser-policy.example";
    /// <summary>
    /// These paths are relative to whichever root is passed in, a user hive or the machine hive.
    /// Chrome and Edge get the same extension id.
    /// </summary>
    private static readonly string[] ChromiumPolicyPaths =
    [
        $@"Software\Policies\Google\Chrome\3rdparty\extensions\{ChromiumExtensionId}\policy",
        $@"Software\Policies\Microsoft\Edge\3rdparty\extensions\{ChromiumExtensionId}\policy"
    ];
    private static readonly string FirefoxPolicyPath = $@"Software\Policies\Mozilla\Firefox\3rdparty\Extensions\{FirefoxExtensionId}";

    public static void Synchronize(
        DeviceLicense license,
        IReadOnlyList<ChildProfile> assignments,
        IEnumerable<string> localUserSids)
    {
        using (var installed = Registry.LocalMachine.OpenSubKey(@"Software\ZalneRex"))
        {
            // A missing key or value counts as 1, so only an explicit 0 disables. Emptying the
            // list sends every SID down the removal branch, so existing policies are stripped
            // rather than left in place.
            if (Convert.ToInt32(installed?.GetValue("BrowserManagementEnabled", 1) ?? 1) == 0)
            {
                assignments = [];
            }
        }
        // Disabled or SID-less profiles are dropped, so their users lose their policies. When
        // several profiles share a SID in any casing, the first in list order wins.
        var bySid = assignments
            .Where(profile => profile.Enabled && !string.IsNullOrWhiteSpace(profile.UserSid))
            .GroupBy(profile => profile.UserSid!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Only SIDs in this list are touched, and each is handled once regardless of case.
        // GetValueOrDefault yields null for an unassigned SID, which makes Apply remove that
        // user's policies.
        foreach (var sid in localUserSids.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            WithUserHive(
                sid,
                root => Apply(root, license, bySid.GetValueOrDefault(sid)));
        }
    }

    private static void Apply(RegistryKey root, DeviceLicense license, ChildProfile? profile)
    {
        UpdateForceInstall(root, "Google\\Chrome", profile is not null);
        UpdateForceInstall(root, "Microsoft\\Edge", profile is not null);

        if (profile is null)
        {
            foreach (var path in ChromiumPolicyPaths)
            {
                root.DeleteSubKeyTree(path, false);
            }

            root.DeleteSubKeyTree(FirefoxPolicyPath, false);
            return;
        }

        // The Chromium paths and the Firefox path all receive identical values.
        foreach (var path in ChromiumPolicyPaths)
        {
            WritePolicy(root, path, license, profile);
        }

        WritePolicy(root, FirefoxPolicyPath, license, profile);
    }

    private static void UpdateForceInstall(RegistryKey root, string browser, bool assigned)
    {
        using (var installed = Registry.LocalMachine.OpenSubKey(@"Software\ZalneRex"))
        {
            // The machine switch is checked again here, so a disabled machine always removes the
            // entry, whatever the caller passed.
            assigned = assigned && Convert.ToInt32(installed?.GetValue("BrowserManagementEnabled", 1) ?? 1) != 0;
        }

        var path = $@"Software\Policies\{browser}\ExtensionInstallForcelist";
        using (var existing = root.OpenSubKey(path, true))
        {
            if (existing is not null)
            {
                foreach (var name in existing.GetValueNames())
                {
                    // Only the text before the first ';' is compared, case-insensitively, and
                    // non-string values are ignored. When assigned, the first match ends the call
                    // without writing; when unassigned, every match is deleted.
                    if (existing.GetValue(name) is string value &&
                        string.Equals(value.Split(';')[0], ChromiumExtensionId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (assigned)
                        {
                            return;
                        }

                        existing.DeleteValue(name, false);
                    }
                }
            }

            if (!assigned)
            {
                // The key is deleted only when it holds no other values or subkeys, so other
                // extensions' entries keep it. The handle is closed before the delete.
                var empty = existing is not null && existing.ValueCount == 0 && existing.SubKeyCount == 0;
                existing?.Dispose();
                if (empty)
                {
                    root.DeleteSubKey(path, false);
                }
                return;
            }

            // The lowest free numeric slot is filled. With "1" and "3" taken, the entry goes into
            // "2". If all 10000 slots are used, the method throws.
            using var list = root.CreateSubKey(path, true);
            for (var index = 1; index <= 10000; index++)
            {
                if (list.GetValue(index.ToString()) is null)
                {
                    list.SetValue(index.ToString(), $"{ChromiumExtensionId};https://clients2.google.com/service/update2/crx");
                    return;
                }
            }
            throw new InvalidOperationException("No free browser extension policy slot.");
        }
    }

    public static void RemoveAllPolicies()
    {
        // Opening the 64-bit view reaches the same keys even when the process is 32-bit.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            UpdateForceInstall(machine, "Google\\Chrome", false);
            UpdateForceInstall(machine, "Microsoft\\Edge", false);
            foreach (var path in ChromiumPolicyPaths)
            {
                machine.DeleteSubKeyTree(path, false);
            }

            machine.DeleteSubKeyTree(FirefoxPolicyPath, false);
        }

        // Profiles without a hive file on disk are skipped by WithUserHive. This removal ignores
        // the BrowserManagementEnabled switch.
        using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        foreach (var sid in profiles?.GetSubKeyNames() ?? [])
        {
            WithUserHive(sid, root =>
            {
                UpdateForceInstall(root, "Google\\Chrome", false);
                UpdateForceInstall(root, "Microsoft\\Edge", false);
                foreach (var path in ChromiumPolicyPaths)
                {
                    root.DeleteSubKeyTree(path, false);
                }

                root.DeleteSubKeyTree(FirefoxPolicyPath, false);
            });
        }
    }

    private static void WritePolicy(RegistryKey root, string path, DeviceLicense license, ChildProfile profile)
    {
        using var key = root.CreateSubKey(path, true)
            ?? throw new InvalidOperationException("Windows could not configure the ZalneRex browser policy for an assigned child account.");
        key.SetValue("serverUrl", license.ServerUrl.TrimEnd('/'), RegistryValueKind.String);
        key.SetValue("licenseToken", license.LicenseToken, RegistryValueKind.String);
        key.SetValue("familyProfileId", profile.ProfileId, RegistryValueKind.String);
        // For example, machine "PC1" and display name "Sam" give "Browser on PC1 (Sam)".
        key.SetValue("deviceName", $"Browser on {Environment.MachineName} ({profile.DisplayName})", RegistryValueKind.String);
    }

    private static void WithUserHive(string sid, Action<RegistryKey> action)
    {
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        // A signed-in user's hive is already loaded under HKU\<sid>, so the action runs on it
        // directly without mounting.
        using (var loaded = users.OpenSubKey(sid, true))
        {
            if (loaded is not null)
            {
                action(loaded);
                return;
            }
        }

        using var profile = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
        // ProfileImagePath can contain environment variables, which are expanded here. A missing
        // profile or hive file makes the method return without running the action.
        var profilePath = Environment.ExpandEnvironmentVariables(profile?.GetValue("ProfileImagePath") as string ?? "");
        var hivePath = Path.Combine(profilePath, "NTUSER.DAT");
        if (!File.Exists(hivePath))
        {
            return;
        }

        // The mount name is derived from the SID's hash, giving each SID its own key name under
        // HKU.
        var mount = $"ZalneRexPolicy_{Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(sid))}";
        if (!RunRegistry("load", $@"HKU\{mount}", hivePath))
        {
            // The exception stops Synchronize's loop, so the remaining SIDs are not processed.
            throw new IOException("Could not load browser policy hive for " + sid + ". Sign this user out and retry.");
        }
        try
        {
            // The using scope ends with the try block, so this handle is closed before the finally
            // unloads the hive. Unloading runs even if the action throws, and its result is
            // ignored.
            using var mounted = users.OpenSubKey(mount, true);
            if (mounted is not null)
            {
                action(mounted);
            }
        }
        finally
        {
            RunRegistry("unload", $@"HKU\{mount}");
        }
    }

    /// <summary>
    /// ArgumentList passes each argument separately, so hive paths containing spaces arrive intact.
    /// The method returns true only when reg.exe exits with code 0.
    /// </summary>
    private static bool RunRegistry(string verb, params string[] arguments)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = "reg.exe",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        process.StartInfo.ArgumentList.Add(verb);
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.Start();
        // A process still running after 10 seconds is stopped and counts as a failure.
        if (!process.WaitForExit(10_000))
        {
            process.Kill();
        }
        return process.HasExited && process.ExitCode == 0;
    }
}
