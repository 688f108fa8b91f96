/*
 * Exercises the tray's status menu, block notifications, start reminders and exit request by
 * writing the policy file and notification log it watches, then reading its private menu and
 * notify icon. Each test resets the data folder, builds the tray on a UI thread, and ends it with
 * ExitThread in a finally block so its timers and icon do not carry over into the next test.
 * StatusLines forces a menu refresh rather than waiting for the tray's own update.
 */
using ZalneRex.Core.Models;
using ZalneRex.Tray;

public class TrayTests
{
    /// <summary>
    /// Notifications are kept one JSON object per line and appended as they occur.
    /// </summary>
    private static readonly string NotificationPath = Path.Combine(TestEnvironment.DataFolder, "notifications.jsonl");

    public TrayTests() => TestEnvironment.Reset();

    private static ZalneRexPolicy PolicyFor(string? sid, params DailyScheduleWindow[] windows) => new()
    {
        ChildProfiles = [new ChildProfile { ProfileName = "Ana", UserSid = sid, Schedule = new SchedulePolicy { DailyWindows = windows } }]
    };

    private static string[] StatusLines(TrayApplicationContext tray)
    {
        TestEnvironment.Call(tray, "RefreshMenu");
        return TestEnvironment.Field<ContextMenuStrip>(tray, "_menu").Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
    }

    /// <summary>
    /// Writes one JSON line by hand: doubled braces give literal ones, a null sid becomes JSON
    /// null, and CreatedAt is one second past now in round-trip format.
    /// </summary>
    private static void AppendNotification(string? sid, string executable, bool closingWarning = false) =>
        File.AppendAllText(NotificationPath, $"{{\"Id\":\"{Guid.NewGuid()}\",\"CreatedAt\":\"{DateTimeOffset.UtcNow.AddSeconds(1):O}\",\"Message\":\"{executable} is blocked during focus time.\",\"TargetUserSid\":{(sid is null ? "null" : $"\"{sid}\"")},\"ExecutableName\":\"{executable}\",\"ClosingWarning\":{(closingWarning ? "true" : "false")}}}\n");

    [Fact]
    public void StatusMenuFollowsThePolicyFile() => TestEnvironment.OnUiThread(() =>
    {
            var tray = new TrayApplicationContext();
            try
            {
                // Before any policy is saved the status reads Starting.
                Assert.Contains("Status: Starting", StatusLines(tray));

                // Equal Start and End make a 24-hour window on every day.
                var allDay = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Select(day => new DailyScheduleWindow { Day = day, Enabled = true, Start = TimeSpan.Zero, End = TimeSpan.Zero }).ToArray();
                // The profile is tied to the SID of the account running the tests, so the tray
                // treats it as its own child.
                PolicyFile.Save(PolicyFor(TestEnvironment.CurrentUserSid, allDay));
                string[] lines = StatusLines(tray);
                // An active window yields four lines, the fourth giving the remaining time.
                Assert.Equal(["ZalneRex protection", "Status: Focus time active", "Child: Ana"], lines.Take(3));
                Assert.StartsWith("Time remaining: ", lines[3]);

                // A window with Enabled left unset does not count, so today is outside focus time
                // and the fourth line is empty.
                PolicyFile.Save(PolicyFor(TestEnvironment.CurrentUserSid, new DailyScheduleWindow { Day = DateTime.Now.DayOfWeek }));
                Assert.Equal(["ZalneRex protection", "Status: Outside focus time", "Child: Ana", ""], StatusLines(tray).Take(4));

                ZalneRexPolicy paused = PolicyFor(TestEnvironment.CurrentUserSid, allDay);
                // A pause outranks the all-day schedule; the extra 30 seconds keeps the remainder
                // above 90 minutes while the test runs, and seconds are not shown, giving '1h
                // 30m'.
                paused.PausedUntil = DateTimeOffset.Now.AddMinutes(90).AddSeconds(30);
                PolicyFile.Save(paused);
                Assert.Equal(["Status: Paused", "Child: Ana", "Time remaining: 1h 30m"], StatusLines(tray).Skip(1).Take(3));

                paused.ChildProfiles[0].Enabled = false;
                PolicyFile.Save(paused);
                // A disabled profile reports Off even with a pause and an all-day schedule.
                Assert.Contains("Status: Off for this child", StatusLines(tray));

                // A profile for another SID leaves the current user Not assigned.
                PolicyFile.Save(PolicyFor("S-1-5-21-100-200-300-1002", allDay));
                Assert.Contains("Status: Not assigned", StatusLines(tray));
            }
            finally
            {
                tray.ExitThread();
            }
    });

    [Fact]
    public void BlockNotificationsForThisUserAppearUnderRecentBlockedApps() => TestEnvironment.OnUiThread(() =>
    {
            // A malformed line already in the log must not stop the tray from reading later
            // entries.
            File.WriteAllText(NotificationPath, "{malformed\n");
            var tray = new TrayApplicationContext();
            try
            {
                // The other user's entry is ignored and the one with no target user applies here,
                // so two items appear, newest first.
                AppendNotification("S-1-5-21-100-200-300-1002", "other.exe");
                AppendNotification(TestEnvironment.CurrentUserSid, "game.exe");
                AppendNotification(null, "chat.exe", closingWarning: true);
                ToolStripMenuItem Recent() => TestEnvironment.Field<ContextMenuStrip>(tray, "_menu").Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Recent blocked apps");
                Assert.True(TestEnvironment.PumpUntil(() => Recent().DropDownItems.Count == 2));
                // Items show the name without .exe followed by a dash; only the first six
                // characters are compared.
                Assert.Equal(["chat —", "game —"], Recent().DropDownItems.Cast<ToolStripItem>().Select(item => item.Text.Substring(0, 6)));
                // The balloon carries the most recent message.
                Assert.Equal("chat.exe is blocked during focus time.", TestEnvironment.Field<NotifyIcon>(tray, "_notifyIcon").BalloonTipText);
                // A closing warning also opens a 'save your work' window, which the test closes
                // itself.
                Form popup = Application.OpenForms.Cast<Form>().Single(form => form.Text == "ZalneRex — save your work");
                popup.Close();
            }
            finally
            {
                tray.ExitThread();
            }
    });

    [Fact]
    public void WindowStartingWithinFiveMinutesGivesAReminder() => TestEnvironment.OnUiThread(() =>
    {
            // The window opens three minutes from now; day and time are both taken from that
            // moment, so a start just past midnight lands on the next day.
            DateTime start = DateTime.Now.AddMinutes(3);
            PolicyFile.Save(PolicyFor(TestEnvironment.CurrentUserSid, new DailyScheduleWindow { Day = start.DayOfWeek, Enabled = true, Start = start.TimeOfDay, End = start.AddHours(1).TimeOfDay }));
            var tray = new TrayApplicationContext();
            try
            {
                NotifyIcon icon = TestEnvironment.Field<NotifyIcon>(tray, "_notifyIcon");
                // The reminder arrives on the tray's own timing, so the test pumps until the
                // balloon title changes.
                Assert.True(TestEnvironment.PumpUntil(() => icon.BalloonTipTitle == "Focus time starts soon"));
                Assert.StartsWith("Focus starts in 3 minutes.", icon.BalloonTipText);
            }
            finally
            {
                tray.ExitThread();
            }
    });

    [Fact]
    public void ExitRequestFileEndsTheTray() => TestEnvironment.OnUiThread(() =>
    {
            // The tray watches its own folder for this file.
            string request = Path.Combine(AppContext.BaseDirectory, "tray-exit.request");
            var tray = new TrayApplicationContext();
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // The timer writes the request once, 300 ms after Application.Run starts the message
            // loop, so the tray is already running when the file appears.
            timer.Tick += (_, _) => { timer.Stop(); File.WriteAllText(request, ""); };
            timer.Start();
            try
            {
                // Run returns only after the tray ends itself on seeing the request, and by then
                // its icon is hidden.
                Application.Run(tray);
                Assert.False(TestEnvironment.Field<NotifyIcon>(tray, "_notifyIcon").Visible);
            }
            finally
            {
                // Deleting the request keeps it from ending a later tray straight away.
                File.Delete(request);
            }
    });
}
