/*
 * Defines the policy the parent edits: a global switch and pause time over child profiles, each
 * with a Windows account SID, a focus schedule and blocked executables. PolicyFile reads and
 * writes the whole policy as one JSON file in the machine-wide application data folder, wrapped in
 * a single "ZalneRex" property. Both directions use default serializer options, so property names
 * are written as declared and matched case-sensitively on load.
 */
using System.Text.Json;

namespace ZalneRex.Core.Models;

public sealed class ZalneRexPolicy
{
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? PausedUntil { get; set; }
    public List<ChildProfile> ChildProfiles { get; set; } = [];
}

public sealed class ChildProfile
{
    /// <summary>
    /// The serializer builds the profile through this default and overwrites it only when the JSON
    /// has a ProfileId, so a stored profile without one gets a fresh GUID on every load until it is
    /// saved.
    /// </summary>
    public string ProfileId { get; set; } = Guid.NewGuid().ToString();
    public string ProfileName { get; set; } = "";
    public string? UserSid { get; set; }
    public bool Enabled { get; set; } = true;
    public bool FocusOverride { get; set; }
    public DateTimeOffset? BreakUntil { get; set; }
    public SchedulePolicy Schedule { get; set; } = new();
    /// <summary>Executable names, as InstalledAppDiscovery reports them.</summary>
    public List<string> BlockedApps { get; set; } = [];
}

/// <summary>
/// DailyWindows, when it holds any, replaces the flat Days with one shared Start and End.
/// </summary>
public sealed class SchedulePolicy
{
    public IReadOnlyList<DailyScheduleWindow> DailyWindows { get; set; } = [];
    public IReadOnlyList<DayOfWeek> Days { get; set; } = [];
    public TimeSpan Start { get; set; } = new(9, 0, 0);
    public TimeSpan End { get; set; } = new(17, 0, 0);
}

public sealed class DailyScheduleWindow
{
    public DayOfWeek Day { get; set; }
    public bool Enabled { get; set; }
    public TimeSpan Start { get; set; } = new(9, 0, 0);
    public TimeSpan End { get; set; } = new(17, 0, 0);
}

/// <summary>
/// The policy file that the tray reads: &lt;CommonApplicationData&gt;/ZalneRex/appsettings.json,
/// holding {"ZalneRex": {...}}.
/// </summary>
public static class PolicyFile
{
    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalneRex", "appsettings.json");

    /// <summary>A missing file gives a new, empty policy.</summary>
    public static ZalneRexPolicy Load()
    {
        if (!File.Exists(FilePath))
        {
            return new ZalneRexPolicy();
        }

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(FilePath));
        // GetProperty throws KeyNotFoundException when the root lacks a "ZalneRex" property, and
        // malformed JSON throws from Parse; only a JSON null there falls back to a new policy.
        return JsonSerializer.Deserialize<ZalneRexPolicy>(document.RootElement.GetProperty("ZalneRex")) ?? new ZalneRexPolicy();
    }

    public static void Save(ZalneRexPolicy policy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The file is rewritten whole with only the "ZalneRex" property, so any other top-level
        // settings in it are dropped.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Dictionary<string, ZalneRexPolicy> { ["ZalneRex"] = policy }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
