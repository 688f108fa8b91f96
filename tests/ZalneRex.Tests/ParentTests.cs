/*
 * Drives the administrator pieces through their private fields and methods: the licence activation
 * dialog, the tray menu entry that launches the administrator, the account and profile form, the
 * weekly schedule editor and installed-app discovery. The constructor resets shared state and
 * deletes both uninstall registry trees, so each test sees only the app entries it writes itself.
 * Forms run on a UI thread through TestEnvironment.OnUiThread, and asynchronous or modal steps are
 * waited out with PumpUntil or a polling Windows Forms timer.
 */
using System.Net;
using Microsoft.Win32;
using ZalneRex.Core.Models;
using ZalneRex.Parent;
using ZalneRex.Setup;
using ZalneRex.Stubs;
using ZalneRex.Tray;

public class ParentTests
{
    /// <summary>
    /// The 64-bit and 32-bit (WOW6432Node) uninstall roots; the trailing backslash lets subkey
    /// names be appended directly, and it is trimmed off before a tree is deleted.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
    private static TimeSpan Hours(int hours) => TimeSpan.FromHours(hours);

    public ParentTests()
    {
        TestEnvironment.Reset();
        TestEnvironment.ResetAccounts();
        // Passing false makes DeleteSubKeyTree skip a tree that does not exist instead of
        // throwing.
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall.TrimEnd('\\'), false);
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall32.TrimEnd('\\'), false);
    }

    /// <summary>
    /// CreateSubKey opens the key if present or creates it with any missing parents, so nested
    /// paths need no setup.
    /// </summary>
    private static void Set(RegistryKey root, string path, string name, object value)
    {
        using RegistryKey key = root.CreateSubKey(path);
        key.SetValue(name, value);
    }

    [Fact]
    public void ActivationDialogChecksItsInputThenShowsTheServersRefusal() => TestEnvironment.OnUiThread(() =>
    {
            using var dialog = new LicenseActivationDialog(forcePair: true);
            dialog.Show();
            Label status = TestEnvironment.Field<Label>(dialog, "_status");
            Button activate = TestEnvironment.Field<Button>(dialog, "_activate");
            // No server listens yet: these checks answer before any call.
            TestEnvironment.Field<TextBox>(dialog, "_code").Text = "abc-123 4";
            activate.PerformClick();
            Assert.Equal("Pairing codes contain exactly 8 letters and numbers. This field currently contains 7.", status.Text);
            TestEnvironment.Field<TextBox>(dialog, "_code").Text = "ABCD1234";
            // A device name made of a single space is rejected before any server call.
            TestEnvironment.Field<TextBox>(dialog, "_device").Text = " ";
            activate.PerformClick();
            Assert.Equal("Enter a name for this device.", status.Text);

            int port = TestEnvironment.FreePort();
            using HttpListener server = LicenseServer.Start(port);
            // The dialog takes its server address from ZALNEREX_SERVER_URL; the finally block
            // clears it so later tests do not reach this listener.
            Environment.SetEnvironmentVariable("ZALNEREX_SERVER_URL", $"http://127.0.0.1:{port}");
            try
            {
                TestEnvironment.Field<TextBox>(dialog, "_device").Text = "Kids PC";
                activate.PerformClick();
                // Activation finishes asynchronously, so the test pumps messages until the refusal
                // reaches the status label, and the dialog stays unactivated.
                Assert.True(TestEnvironment.PumpUntil(() => status.Text == LicenseServer.Refusal));
                Assert.False(dialog.IsActivated);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZALNEREX_SERVER_URL", null);
            }
    });

    [Fact]
    public void TrayOpensTheAdministratorFromItsOwnFolder() => TestEnvironment.OnUiThread(() =>
    {
            string parent = Path.Combine(AppContext.BaseDirectory, "ZalneRex.Parent.exe");
            // Finds launched administrators by scanning each /proc entry's cmdline for the full
            // executable path, so only a copy started from the test's own folder matches.
            string[] Started() => Directory.GetDirectories("/proc").Where(process => File.Exists(process + "/cmdline") && File.ReadAllText(process + "/cmdline").Contains(parent)).ToArray();
            var tray = new TrayApplicationContext();
            try
            {
                TestEnvironment.Field<ContextMenuStrip>(tray, "_menu").Items.Cast<ToolStripItem>().Single(item => item.Text == "Open ZalneRex Administrator").PerformClick();
                Assert.True(TestEnvironment.PumpUntil(() => Started().Length > 0));
            }
            finally
            {
                // Ending the tray and killing every matching process keeps the launched
                // administrator from outliving the test.
                tray.ExitThread();
                foreach (string process in Started())
                    System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
            }
    });

    [Fact]
    public void AdminWindowCreatesAnAccountAndSavesAProfileTheTrayReads() => TestEnvironment.OnUiThread(() =>
    {
            Set(Registry.LocalMachine, Uninstall + "Game", "DisplayName", "Game");
            // The ',0' icon-index suffix is not part of the executable name; the saved profile
            // blocks plain game.exe.
            Set(Registry.LocalMachine, Uninstall + "Game", "DisplayIcon", @"C:\Games\game.exe,0");
            using var form = new AdminUtilityForm();
            TestEnvironment.Call(form, "AddProfile");
            TestEnvironment.Field<TextBox>(form, "_name").Text = "Ana";
            // CreateAccount shows a modal 'Create account' prompt and does not return until it
            // closes, so this timer, started beforehand, polls every 100 ms, fills user name and
            // password into the prompt's first container and clicks its single button.
            var fill = new System.Windows.Forms.Timer { Interval = 100 };
            fill.Tick += (_, _) =>
            {
                Form? prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Create account");
                if (prompt is null)
                    return;
                // Stopping first keeps a later tick from filling the prompt a second time.
                fill.Stop();
                TextBox[] boxes = prompt.Controls[0].Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = "ana";
                boxes[1].Text = "password1";
                prompt.Controls[0].Controls.OfType<Button>().Single().PerformClick();
            };
            fill.Start();
            TestEnvironment.Call(form, "CreateAccount");
            // The new account becomes the selected item of the account list.
            var account = (LocalAccount)TestEnvironment.Field<ComboBox>(form, "_account").SelectedItem;
            Assert.Equal("ana", account.UserName);
            TestEnvironment.Field<WeeklyScheduleEditor>(form, "_schedule").LoadSchedule(new SchedulePolicy
            {
                DailyWindows = [new DailyScheduleWindow { Day = DayOfWeek.Monday, Enabled = true, Start = Hours(8), End = Hours(10) }, new DailyScheduleWindow { Day = DayOfWeek.Monday, Enabled = true, Start = Hours(14), End = Hours(16) }]
            });
            CheckedListBox apps = TestEnvironment.Field<CheckedListBox>(form, "_apps");
            apps.SetItemChecked(apps.Items.Cast<InstalledApp>().ToList().FindIndex(app => app.DisplayName == "Game"), true);
            TestEnvironment.Call(form, "Save");

            // The policy file read back holds exactly one profile, linked to the new account's
            // SID, enabled, with the checked app's executable as its only blocked app.
            ChildProfile saved = PolicyFile.Load().ChildProfiles.Single();
            Assert.Equal(("Ana", account.Sid, true, "game.exe"), (saved.ProfileName, saved.UserSid, saved.Enabled, saved.BlockedApps.Single()));
            // Both Monday windows are saved in order, so one day can hold more than one window.
            Assert.Equal([(Hours(8), Hours(10)), (Hours(14), Hours(16))], saved.Schedule.DailyWindows.Where(window => window.Enabled).Select(window => (window.Start, window.End)));
            // The account is registered with the Users group alone.
            Assert.Equal(["Users"], (string[])Registry.LocalMachine.OpenSubKey(@"SAM\Accounts\ana")!.GetValue("Groups"));
    });

    [Fact]
    public void ScheduleEditorKeepsARowForEveryDayAndLoadsFlatSchedules() => TestEnvironment.OnUiThread(() =>
    {
            var editor = new WeeklyScheduleEditor();
            // A flat schedule is spread over the editor's seven rows: Monday and Wednesday are
            // enabled, and every row, enabled or not, takes the 08:00–12:00 times.
            editor.LoadSchedule(new SchedulePolicy { Days = [DayOfWeek.Monday, DayOfWeek.Wednesday], Start = Hours(8), End = Hours(12) });
            IReadOnlyList<DailyScheduleWindow> built = editor.BuildSchedule().DailyWindows;
            Assert.Equal(7, built.Count);
            Assert.Equal([DayOfWeek.Monday, DayOfWeek.Wednesday], built.Where(window => window.Enabled).Select(window => window.Day));
            Assert.All(built, window => Assert.Equal((Hours(8), Hours(12)), (window.Start, window.End)));

            // Loading again replaces the earlier rows: only Tuesday is enabled, its past-midnight
            // 22:00–06:00 window is kept as given, and a row the policy does not mention gets
            // 09:00–17:00.
            editor.LoadSchedule(new SchedulePolicy { DailyWindows = [new DailyScheduleWindow { Day = DayOfWeek.Tuesday, Enabled = true, Start = Hours(22), End = Hours(6) }] });
            built = editor.BuildSchedule().DailyWindows;
            Assert.Equal(7, built.Count);
            Assert.Equal((DayOfWeek.Tuesday, Hours(22), Hours(6)), built.Where(window => window.Enabled).Select(window => (window.Day, window.Start, window.End)).Single());
            Assert.Equal((Hours(9), Hours(17)), (built[0].Start, built[0].End));
    });

    [Fact]
    public void AppDiscoveryReadsMachineAndChildAppsAndDropsHiddenInstallersAndDuplicates()
    {
        const string sid = "S-1-5-21-7-7-7-1201";
        // Clears the child's hive so only the entries written here are found there.
        Registry.Users.DeleteSubKeyTree(sid, false);
        Set(Registry.LocalMachine, Uninstall + "Game", "DisplayName", "Game Deluxe Edition");
        Set(Registry.LocalMachine, Uninstall + "Game", "DisplayIcon", @"C:\Games\game.exe,0");
        Set(Registry.LocalMachine, Uninstall32 + "Game", "DisplayName", "Game");
        // The same app sits in both views with different names and a quoted path; discovery
        // reports it once, as 'Game' with GAME.exe.
        Set(Registry.LocalMachine, Uninstall32 + "Game", "DisplayIcon", @"""C:\Games (x86)\GAME.exe""");
        Set(Registry.LocalMachine, Uninstall + "Driver", "DisplayName", "Driver");
        Set(Registry.LocalMachine, Uninstall + "Driver", "DisplayIcon", @"C:\Driver\driver.exe");
        // An entry with SystemComponent set to 1 is left out.
        Set(Registry.LocalMachine, Uninstall + "Driver", "SystemComponent", 1);
        Set(Registry.LocalMachine, Uninstall + "Old", "DisplayName", "Old");
        // Entries whose icon points at unins000.exe or updater.exe are left out, so Old and Helper
        // never appear.
        Set(Registry.LocalMachine, Uninstall + "Old", "DisplayIcon", @"C:\Old\unins000.exe");
        Set(Registry.LocalMachine, Uninstall + "Helper", "DisplayName", "Helper");
        Set(Registry.LocalMachine, Uninstall + "Helper", "DisplayIcon", @"C:\Helper\updater.exe");
        // Per-user entries under the child's hive are read as well, and the padded name is trimmed
        // to 'Chat'.
        Set(Registry.Users, sid + @"\" + Uninstall + "Chat", "DisplayName", " Chat ");
        Set(Registry.Users, sid + @"\" + Uninstall + "Chat", "DisplayIcon", @"C:\Users\kid\AppData\Local\Chat\chat.exe");
        const string package = @"\Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\Music_1.0";
        // A packaged app whose name is an ms-resource reference still appears, as 'Music', with
        // its executable taken from the Applications subkey.
        Set(Registry.Users, sid + package, "DisplayName", "ms-resource:AppName");
        Set(Registry.Users, sid + package + @"\Applications\App", "Executable", @"Music\Music.exe");

        IReadOnlyList<InstalledApp> apps = new InstalledAppDiscovery().FindInstalledApps(sid);

        // Calculator, Notepad and the other built-in apps appear without any uninstall entry, and
        // the whole list is sorted by name.
        Assert.Equal(
            ["Calculator", "Chat", "Game", "Music", "Notepad", "Paint", "Photos", "Snipping Tool", "Windows Media Player", "Windows Media Player (classic)"],
            apps.Select(app => app.DisplayName));
        // Executable names keep the case found on disk, as in GAME.exe.
        Assert.Equal(["chat.exe", "GAME.exe", "Music.exe"], apps.Where(app => app.DisplayName is "Chat" or "Game" or "Music").Select(app => app.ExecutableName));
    }
}
