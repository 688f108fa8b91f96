/*
 * Runs a tray icon for the signed-in user that shows focus-policy status and surfaces
 * notifications written to a shared data folder. A one-second UI timer drives the work. Each tick
 * honours an exit-request file, checks for upcoming focus time at most every 15 seconds, and
 * rereads the notification JSON-lines file to show new entries addressed to this user. The context
 * menu is rebuilt from the policy file whenever it opens and after each new notification, so its
 * status reflects the file at that moment. The seen notification ids, the five most recent blocks
 * and the reminder keys already shown live only for the lifetime of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;
using System.Text.Json;
using ZalneRex.Core.Models;
using ZalneRex.Core.Scheduling;
using Timer = System.Windows.Forms.Timer;

namespace ZalneRex.Tray;
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, and Initialize must run
    /// before the context creates its NotifyIcon.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext());
    }
}

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu = new();
    private readonly Timer _pollTimer;
    /// <summary>
    /// The whole notification file is reread on every tick, so this set is what stops the same line
    /// from showing again; it grows for the life of the process.
    /// </summary>
    private readonly HashSet<Guid> _seenIds = [];
    /// <summary>
    /// Kept newest first and capped at five entries by CheckForNotifications.
    /// </summary>
    private readonly List<TrayNotification> _recentBlocks = [];
    private readonly string _notificationPath;
    private readonly string _policyPath;
    /// <summary>
    /// Notifications created before this instant are skipped, so restarting the tray does not
    /// replay older lines.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// When this is null, every notification with a target SID fails the match and is skipped.
    /// </summary>
    private readonly string? _currentUserSid = WindowsIdentity.GetCurrent().User?.Value;
    /// <summary>
    /// MinValue lets the first tick run the reminder check immediately.
    /// </summary>
    private DateTimeOffset _nextReminderCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Keys combine the profile id with the start time in UTC ticks, so each upcoming focus start
    /// is announced once.
    /// </summary>
    private readonly HashSet<string> _focusReminders = [];

    public TrayApplicationContext()
    {
        // CommonApplicationData is shared by all users, so every user's tray reads the same
        // notification and policy files.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalneRex");
        _notificationPath = Path.Combine(directory, "notifications.jsonl");
        _policyPath = Path.Combine(directory, "appsettings.json");
        _notifyIcon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Shield,
            Text = "ZalneRex protection",
            Visible = true,
            ContextMenuStrip = _menu
        };
        // Rebuilding on Opening makes the status lines current each time the user opens the menu.
        _menu.Opening += (_, _) => RefreshMenu();
        RefreshMenu();

        // A Forms timer raises Tick on the UI thread, so the handlers can touch the icon, menu and
        // popups directly.
        _pollTimer = new Timer { Interval = 1000 };
        _pollTimer.Tick += (_, _) => CheckForNotifications();
        _pollTimer.Start();
    }

    protected override void ExitThreadCore()
    {
        _pollTimer.Stop();
        _pollTimer.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.ExitThreadCore();
    }

    private void CheckForNotifications()
    {
        // The file sits next to the executable and is not deleted here, so while it exists every
        // newly started tray exits on its first tick.
        string exitRequestPath = Path.Combine(AppContext.BaseDirectory, "tray-exit.request");
        if (File.Exists(exitRequestPath))
        {
            ExitThread();
            return;
        }

        CheckUpcomingFocus();

        if (!File.Exists(_notificationPath))
        {
            return;
        }

        try
        {
            foreach (string line in File.ReadLines(_notificationPath))
            {
                TrayNotification? notification;
                try
                {
                    notification = JsonSerializer.Deserialize<TrayNotification>(line);
                }
                catch (JsonException)
                {
                    // Ignore malformed input and continue watching for valid notifications.
                    continue;
                }

                // Null lines and lines older than _startedAt are skipped.
                if (notification is null || notification.CreatedAt < _startedAt)
                {
                    continue;
                }

                // A notification with no target goes to every user; a targeted one must match this
                // user's SID, ignoring case.
                if (notification.TargetUserSid is not null && !string.Equals(notification.TargetUserSid, _currentUserSid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Add returns false for an id already handled.
                if (!_seenIds.Add(notification.Id))
                {
                    continue;
                }

                // The new entry goes in first and the list is trimmed afterwards, so after this
                // step it can hold six entries for a moment.
                _recentBlocks.Insert(0, notification);
                if (notification.ClosingWarning)
                {
                    // Shown without a modal loop so polling continues; a 15-second timer closes it
                    // on its own.
                    var popup = new Form
                    {
                        Text = "ZalneRex — save your work",
                        MinimumSize = new Size(460, 180),
                        Icon = _notifyIcon.Icon,
                        ShowIcon = true,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        StartPosition = FormStartPosition.CenterScreen,
                        TopMost = true,
                        MaximizeBox = false,
                        MinimizeBox = false
                    };
                    // A height of 0 in MaximumSize leaves the height unbounded, so long messages
                    // wrap at 440 pixels and the label grows downward.
                    popup.Controls.Add(new Label
                    {
                        Text = notification.Message,
                        Dock = DockStyle.Top,
                        Padding = new Padding(20),
                        MaximumSize = new Size(440, 0),
                        Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 12f),
                        AutoSize = true
                    });
                    var closeTimer = new Timer { Interval = 15000 };
                    closeTimer.Tick += (_, _) => popup.Close();
                    // The close timer is disposed however the form closes, whether the user closes
                    // it or the timer fires.
                    popup.FormClosed += (_, _) => closeTimer.Dispose();
                    popup.Show();
                    closeTimer.Start();
                }
                // One entry arrives per pass, so removing one entry keeps the list at five or
                // fewer.
                if (_recentBlocks.Count > 5)
                {
                    _recentBlocks.RemoveAt(_recentBlocks.Count - 1);
                }

                _notifyIcon.BalloonTipTitle = "ZalneRex Focus";
                _notifyIcon.BalloonTipText = notification.Message;
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                _notifyIcon.ShowBalloonTip(5000);
                RefreshMenu();
            }
        }
        catch (IOException)
        {
            // The service writes one complete JSON line. Retry on the next poll if it is mid-write.
        }
    }

    /// <summary>
    /// Clears and rebuilds every menu item, so the items and their click handlers are created fresh
    /// on each call.
    /// </summary>
    private void RefreshMenu()
    {
        TrayStatus status = GetStatus();
        _menu.SuspendLayout();
        _menu.Items.Clear();

        AddStatusItem("ZalneRex protection");
        AddStatusItem($"Status: {status.Status}");
        if (!string.IsNullOrWhiteSpace(status.ProfileName))
        {
            AddStatusItem($"Child: {status.ProfileName}");
        }

        if (!string.IsNullOrWhiteSpace(status.Remaining))
        {
            AddStatusItem($"Time remaining: {status.Remaining}");
        }

        _menu.Items.Add(new ToolStripSeparator());

        var recentBlocks = new ToolStripMenuItem("Recent blocked apps")
        {
            Enabled = _recentBlocks.Count > 0
        };

        foreach (TrayNotification block in _recentBlocks)
        {
            // The message is used when the notification carries no executable name.
            string appName = string.IsNullOrWhiteSpace(block.ExecutableName)
                ? block.Message
                : Path.GetFileNameWithoutExtension(block.ExecutableName);
            // The entries are disabled because they only display the app name and its block time.
            recentBlocks.DropDownItems.Add($"{appName} — {block.CreatedAt.ToLocalTime():t}").Enabled = false;
        }

        _menu.Items.Add(recentBlocks);
        _menu.Items.Add("Open ZalneRex Administrator").Click += (_, _) => OpenAdministrator();
        _menu.Items.Add(new ToolStripSeparator());
        ToolStripItem exitItem = _menu.Items.Add("Exit tray icon");
        exitItem.ToolTipText = "Close the tray icon only. ZalneRex service and focus rules continue running.";
        exitItem.Click += (_, _) => ExitThread();
        _menu.ResumeLayout();
    }

    /// <summary>
    /// Throttled to one evaluation every 15 seconds, even though it is called once per second.
    /// </summary>
    private void CheckUpcomingFocus()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        if (now < _nextReminderCheck)
        {
            return;
        }

        // The next check time is set before the file is read, so a failed read or parse also waits
        // 15 seconds.
        _nextReminderCheck = now.AddSeconds(15);
        // Any failure is swallowed here, including a missing file or a missing ZalneRex property,
        // because GetProperty throws when the property is absent.
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_policyPath));
            ZalneRexPolicy? policy = JsonSerializer.Deserialize<ZalneRexPolicy>(
                document.RootElement.GetProperty("ZalneRex"));
            if (policy is null || !policy.Enabled || policy.PausedUntil > now)
            {
                return;
            }

            ChildProfile? profile = policy.ChildProfiles.FirstOrDefault(p => p.Enabled && p.UserSid == _currentUserSid);
            if (profile is null || profile.FocusOverride || profile.BreakUntil > now)
            {
                return;
            }

            DateTimeOffset? start = FocusReminder.UpcomingStart(profile.Schedule, now);
            // Nothing is shown when no start is upcoming or when this start has already been
            // announced.
            if (start is null || !_focusReminders.Add($"{profile.ProfileId}:{start.Value.UtcTicks}"))
            {
                return;
            }

            _notifyIcon.BalloonTipTitle = "Focus time starts soon";
            // The minute count rounds up with a floor of 1. A start 4 minutes 10 seconds away
            // shows 5 minutes, and one 20 seconds away shows 1.
            _notifyIcon.BalloonTipText = $"Focus starts in {Math.Max(1, (int)Math.Ceiling((start.Value - now).TotalMinutes))} minutes. Save your work; blocked apps may close.";
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(10000);
        }
        catch (Exception)
        {
            // Policy file may be mid-write; the next tick can evaluate it again.
        }
    }

    private void AddStatusItem(string text)
    {
        ToolStripItem item = _menu.Items.Add(text);
        item.Enabled = false;
    }

    private sealed record TrayStatus(string Status, string? ProfileName, string? Remaining);

    /// <summary>
    /// The checks run in priority order: disabled policy, no profile, disabled profile, pause,
    /// break, outside the schedule, then active. Any exception yields "Running".
    /// </summary>
    private TrayStatus GetStatus()
    {
        try
        {
            if (!File.Exists(_policyPath))
            {
                return new TrayStatus("Starting", null, null);
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_policyPath));
            if (!document.RootElement.TryGetProperty("ZalneRex", out JsonElement settings))
            {
                return new TrayStatus("Starting", null, null);
            }

            ZalneRexPolicy? policy = JsonSerializer.Deserialize<ZalneRexPolicy>(settings);
            if (policy is null || !policy.Enabled)
            {
                return new TrayStatus("Off", null, null);
            }

            // The first profile with this SID is taken whether it is enabled or not, so a disabled
            // profile reports "Off for this child" instead of "Not assigned".
            ChildProfile? profile = policy.ChildProfiles.FirstOrDefault(profile =>
                string.Equals(profile.UserSid, _currentUserSid, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
            {
                return new TrayStatus("Not assigned", null, null);
            }

            if (!profile.Enabled)
            {
                return new TrayStatus("Off for this child", profile.ProfileName, null);
            }

            DateTimeOffset now = DateTimeOffset.Now;
            if (policy.PausedUntil > now)
            {
                return new TrayStatus("Paused", profile.ProfileName, FormatDuration(policy.PausedUntil.Value - now));
            }

            if (profile.BreakUntil > now)
            {
                return new TrayStatus("Approved break", profile.ProfileName, FormatDuration(profile.BreakUntil.Value - now));
            }

            // With FocusOverride set, focus counts as active even outside the schedule; no window
            // may contain now, and then no remaining time is shown.
            if (!profile.FocusOverride && !new ScheduleEvaluator().IsActive(profile.Schedule, now))
            {
                return new TrayStatus("Outside focus time", profile.ProfileName, null);
            }

            DateTimeOffset? currentWindowEnd = FindCurrentWindowEnd(profile.Schedule, now);
            return new TrayStatus("Focus time active", profile.ProfileName, currentWindowEnd is null ? null : FormatDuration(currentWindowEnd.Value - now));
        }
        catch (Exception)
        {
            return new TrayStatus("Running", null, null);
        }
    }

    /// <summary>
    /// Uses the enabled DailyWindows when any window is defined, otherwise one window per day in
    /// Days with the shared Start and End. It returns the end of the first window that contains
    /// now.
    /// </summary>
    private static DateTimeOffset? FindCurrentWindowEnd(SchedulePolicy schedule, DateTimeOffset now)
    {
        foreach (DailyScheduleWindow window in schedule.DailyWindows.Count > 0
                                               ? schedule.DailyWindows.Where(window => window.Enabled)
                                               : schedule.Days.Select(day => new DailyScheduleWindow { Day = day, Enabled = true, Start = schedule.Start, End = schedule.End }))
        {
            // This counts the days since the window's weekday. If now is Monday (1) and the window
            // is Sunday (0), (1 - 0 + 7) % 7 = 1, so the window started yesterday.
            int daysBack = ((int)now.DayOfWeek - (int)window.Day + 7) % 7;
            DateTime start = now.Date.AddDays(-daysBack).Add(window.Start);
            DateTimeOffset startOffset = new(start, now.Offset);
            DateTimeOffset endOffset = new(now.Date.AddDays(-daysBack).Add(window.End), now.Offset);
            // A window whose start is not before its end crosses midnight. With a Sunday window
            // from 22:00 to 06:00, the end moves to Monday 06:00, so Monday at 02:00 falls inside
            // it. Equal start and end give a 24-hour window.
            if (window.Start >= window.End)
            {
                endOffset = endOffset.AddDays(1);
            }

            if (now >= startOffset && now < endOffset)
            {
                return endOffset;
            }
        }

        return null;
    }

    /// <summary>
    /// 90 minutes gives "1h 30m", and 30 seconds gives "1m" because of the Max. Zero or negative
    /// gives "less than a minute".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return "less than a minute";
        }

        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
            : $"{Math.Max(1, duration.Minutes)}m";
    }

    /// <summary>
    /// The runas verb with shell execute asks for elevation. A missing executable is ignored, and
    /// any start failure is swallowed.
    /// </summary>
    private static void OpenAdministrator()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ZalneRex.Parent.exe");
        if (!File.Exists(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" }); }
        catch { /* User dismissed UAC. */ }
    }

    /// <summary>
    /// The trailing parameters have defaults, so a line without those fields gets null or false.
    /// </summary>
    private sealed record TrayNotification(Guid Id, DateTimeOffset CreatedAt, string Message, string? TargetUserSid, string? ExecutableName = null, string? ProfileName = null, bool ClosingWarning = false);
}
