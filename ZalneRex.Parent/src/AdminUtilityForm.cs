/*
 * Builds the parent's editing window: child profiles listed on the left and, on the right, editors
 * for the selected one. The editors' values are copied into that ChildProfile object whenever the
 * selection changes, the name box is left or Save is pressed. The form loads the policy once at
 * construction; profiles are edited in place in the list and reach the file only when Save
 * replaces the policy's profile list with the list box's items and writes it. _shown names the
 * profile the editors belong to and is cleared while they are refilled, so no handler copies
 * half-loaded values back.
 */
using System.ComponentModel;
using ZalneRex.Core.Models;
using ZalneRex.Setup;

namespace ZalneRex.Parent;

/// <summary>
/// The parent's main window: the child profiles, each with its Windows account, protection
/// switch, weekly focus schedule and blocked apps, saved to the policy file. It opens only when
/// the licence check passes.
/// </summary>
internal sealed class AdminUtilityForm : Form
{
    /// <summary>
    /// Loaded once when the form is built; a missing file gives an empty policy, while a file that
    /// cannot be parsed throws out of the constructor.
    /// </summary>
    private readonly ZalneRexPolicy _policy = PolicyFile.Load();
    private readonly LocalAccountService _accountService = new();
    private readonly InstalledAppDiscovery _appDiscovery = new();
    private readonly ListBox _profiles = new() { DisplayMember = nameof(ChildProfile.ProfileName), Width = 200, Height = 400 };
    private readonly FlowLayoutPanel _details = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
    private readonly TextBox _name = new() { Width = 260, MaxLength = 60 };
    private readonly ComboBox _account = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(LocalAccount.UserName), Width = 260 };
    private readonly CheckBox _enabled = new() { Text = "Protection on", AutoSize = true };
    private readonly WeeklyScheduleEditor _schedule = new();
    private readonly CheckedListBox _apps = new() { Width = 460, Height = 150, CheckOnClick = true };
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
    /// <summary>
    /// Null while no profile is selected and while ShowSelected refills the editors; StoreShown and
    /// the account handler do nothing then.
    /// </summary>
    private ChildProfile? _shown;

    public AdminUtilityForm()
    {
        Text = "ZalneRex Administrator";
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(960, 700);

        var list = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 230, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        list.Controls.Add(ZalneRexBrand.CreateLogo(34));
        list.Controls.Add(new Label { Text = "Children", AutoSize = true });
        list.Controls.Add(_profiles);
        list.Controls.Add(CreateButton("Add", AddProfile));
        list.Controls.Add(CreateButton("Remove", RemoveProfile));

        var accountRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        accountRow.Controls.Add(_account);
        accountRow.Controls.Add(CreateButton("Create account...", CreateAccount));
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, WrapContents = false, Padding = new Padding(8, 4, 8, 4) };
        actions.Controls.Add(CreateButton("Save", Save));
        actions.Controls.Add(CreateButton("Connect this PC again...", Pair));
        actions.Controls.Add(_status);
        _details.Controls.Add(new Label { Text = "Name", AutoSize = true });
        _details.Controls.Add(_name);
        _details.Controls.Add(new Label { Text = "Windows account", AutoSize = true });
        _details.Controls.Add(accountRow);
        _details.Controls.Add(_enabled);
        _details.Controls.Add(new Label { Text = "Focus time", AutoSize = true });
        _details.Controls.Add(_schedule);
        _details.Controls.Add(new Label { Text = "Blocked apps", AutoSize = true });
        _details.Controls.Add(_apps);
        Controls.Add(_details);
        Controls.Add(actions);
        Controls.Add(list);

        // Only non-administrator accounts are offered, so a profile tied to any other SID shows no
        // account selected, and StoreShown then keeps its old SID.
        _account.Items.AddRange(_accountService.GetAccounts().Where(account => !account.IsAdmin).ToArray());
        _profiles.Items.AddRange(_policy.ChildProfiles.ToArray());
        _profiles.SelectedIndexChanged += (_, _) => ShowSelected();
        // Another account has other apps; the checked ones stay checked where they are installed.
        _account.SelectedIndexChanged += (_, _) =>
        {
            if (_shown is not null)
                ShowApps(CheckedApps());
        };
        // The list shows a new name once the name box is left.
        _name.Leave += (_, _) =>
        {
            if (_shown is not null && _profiles.SelectedItem == _shown)
            {
                StoreShown();
                // Writing the same object back into its slot makes the list box redraw its text,
                // which it does not do when only ProfileName changes; the SelectedItem check
                // ensures the slot replaced is the one being edited.
                _profiles.Items[_profiles.SelectedIndex] = _shown;
            }
        };
        // With profiles, this raises SelectedIndexChanged and ShowSelected runs, so the call below
        // returns at once; with none, the index stays -1, no event fires, and the call below is
        // what disables the editors.
        _profiles.SelectedIndex = _profiles.Items.Count > 0 ? 0 : -1;
        ShowSelected();

        // The licence is checked before the window first shows; without one the program ends.
        Load += (_, _) =>
        {
            using var dialog = new LicenseActivationDialog();
            dialog.ShowDialog();
            if (!dialog.IsActivated)
                Close();
        };
    }

    private static Button CreateButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    private List<string> CheckedApps() => _apps.CheckedItems.Cast<InstalledApp>().Select(app => app.ExecutableName).ToList();

    /// <summary>
    /// Only apps found for the selected account are listed, checked when their executable name is
    /// in blocked, ignoring case; with no account the list stays empty, and a blocked name with no
    /// installed match is not shown, so CheckedApps will not return it.
    /// </summary>
    private void ShowApps(IReadOnlyCollection<string> blocked)
    {
        _apps.Items.Clear();
        if (_account.SelectedItem is LocalAccount account)
        {
            foreach (var app in _appDiscovery.FindInstalledApps(account.Sid))
                _apps.Items.Add(app, blocked.Contains(app.ExecutableName, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Keeps the edits of the profile on show in it, so switching between children loses nothing.
    /// </summary>
    private void StoreShown()
    {
        if (_shown is null)
            return;
        _shown.ProfileName = _name.Text.Trim();
        _shown.UserSid = (_account.SelectedItem as LocalAccount)?.Sid ?? _shown.UserSid;
        _shown.Enabled = _enabled.Checked;
        _shown.Schedule = _schedule.BuildSchedule();
        _shown.BlockedApps = CheckedApps();
    }

    private void ShowSelected()
    {
        var profile = _profiles.SelectedItem as ChildProfile;
        // Reselecting the shown profile must not reload it, or the unsaved edits in the editors
        // would be overwritten by its stored values.
        if (_shown is not null && profile == _shown)
            return;
        StoreShown();
        // Cleared before the editors change, because setting _account below raises its handler,
        // which would otherwise rebuild the app list from the previous profile's checks.
        _shown = null;
        _name.Text = profile?.ProfileName ?? "";
        _account.SelectedItem = _account.Items.Cast<LocalAccount>().FirstOrDefault(account => string.Equals(account.Sid, profile?.UserSid, StringComparison.OrdinalIgnoreCase));
        _enabled.Checked = profile?.Enabled ?? false;
        _schedule.LoadSchedule(profile?.Schedule ?? new SchedulePolicy());
        _details.Enabled = profile is not null;
        _shown = profile;
        ShowApps(profile?.BlockedApps ?? []);
    }

    private void AddProfile()
    {
        var profile = new ChildProfile { ProfileName = "New child" };
        _profiles.Items.Add(profile);
        // Selecting it runs ShowSelected, which first stores the edits of the previous profile;
        // the new profile reaches the policy only on Save.
        _profiles.SelectedItem = profile;
    }

    private void RemoveProfile()
    {
        if (_profiles.SelectedItem is not ChildProfile profile)
            return;
        // Cleared first so the selection changes raised by removing the item do not store the
        // editors into the removed profile. Example: with three profiles, removing any one selects
        // index 1, the new last item; with only one, the index becomes -1 and the explicit call
        // empties and disables the editors.
        _shown = null;
        _profiles.Items.Remove(profile);
        _profiles.SelectedIndex = _profiles.Items.Count - 1;
        ShowSelected();
    }

    private void CreateAccount()
    {
        using var prompt = new Form { Text = "Create account", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(300, 190), Font = Font };
        var userName = new TextBox { Width = 260, MaxLength = 20 };
        var password = new TextBox { Width = 260, UseSystemPasswordChar = true };
        var create = new Button { Text = "Create", DialogResult = DialogResult.OK, AutoSize = true };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16) };
        panel.Controls.AddRange([new Label { Text = "User name", AutoSize = true }, userName, new Label { Text = "Password", AutoSize = true }, password, create]);
        prompt.Controls.Add(panel);
        prompt.AcceptButton = create;
        // Only the Create button, or Enter through AcceptButton, returns OK; closing the dialog
        // creates nothing.
        if (prompt.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            var account = _accountService.CreateStandardAccount(userName.Text.Trim(), password.Text);
            _account.Items.Add(account);
            // Selecting the new account raises the account handler, which rebuilds the app list
            // for it, keeping checked the names it also has installed.
            _account.SelectedItem = account;
        }
        catch (Exception ex) when (ex is ArgumentException or Win32Exception)
        {
            MessageBox.Show(this, ex.Message, "Create account", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Save()
    {
        // The editors' pending changes go into the shown profile first; otherwise the last edits
        // made before Save would be lost.
        StoreShown();
        // The list box order becomes the saved order, and removed profiles leave the file here;
        // Enabled and PausedUntil are written back as they were loaded.
        _policy.ChildProfiles = _profiles.Items.Cast<ChildProfile>().ToList();
        PolicyFile.Save(_policy);
        _status.Text = "Saved.";
    }

    private void Pair()
    {
        using var dialog = new LicenseActivationDialog(forcePair: true);
        dialog.ShowDialog(this);
    }
}
