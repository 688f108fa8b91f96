/*
 * Shows a fixed-size modal form that pairs this PC by redeeming an eight-character pairing code
 * and a device name through DeviceLicenseStore. On success it sets IsActivated and closes with
 * DialogResult.OK. When first shown, unless built with forcePair, it checks any stored license. A
 * valid license, or a failed check while the offline lease is still current, closes the form as
 * activated without input. Both async paths use SetBusy to lock the inputs during the await and
 * ShowStatus to report progress in green or errors in red.
 */
using ZalneRex.Core.Licensing;

namespace ZalneRex.Parent;

internal sealed class LicenseActivationDialog : Form
{
    /// <summary>
    /// This base address is passed only to RedeemAsync; validating a stored license does not use
    /// it.
    /// </summary>
    private const string ServerUrl = "https://activation.example";

    private readonly TextBox _code;
    private readonly TextBox _device;
    private readonly Label _status;
    private readonly Button _activate;
    private readonly ProgressBar _working;
    /// <summary>
    /// When true, the stored-license check on Shown is skipped, so the user must enter a new
    /// pairing code.
    /// </summary>
    private readonly bool _forcePair;

    public bool IsActivated { get; private set; }

    public LicenseActivationDialog(bool forcePair = false)
    {
        // The box shows uppercase input, but ActivateAsync still filters and normalizes whatever
        // text it holds.
        _code = new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 8, Width = 180 };
        _device = new TextBox { Text = Environment.MachineName, Width = 300, MaxLength = 100 };
        _status = new Label { AutoSize = true, MaximumSize = new Size(430, 0), ForeColor = Color.FromArgb(150, 35, 35) };
        _activate = new Button { Text = "Connect this PC", AutoSize = true };
        _working = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Width = 180, Height = 8, Visible = false };
        _forcePair = forcePair;

        Text = "Connect to ZalneRex Home";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
        // Height is the working-area height minus 100, clamped to 300–450. For example, an area
        // 1040 high gives 450, and one 360 high gives 300.
        ClientSize = new Size(500, Math.Min(450, Math.Max(300, workingArea.Height - 100)));
        MinimumSize = new Size(520, 320);
        Font = new Font("Segoe UI", 10F);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(26)
        };

        var heading = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        heading.Controls.Add(ZalneRexBrand.CreateLogo(34));
        heading.Controls.Add(new Label
        {
            Text = "Connect this PC",
            Font = new Font("Segoe UI Semibold", 20F),
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 0)
        });
        panel.Controls.Add(heading);
        panel.Controls.Add(new Label
        {
            Text = "Create a Windows pairing code in the ZalneRex parent portal, then enter it below.",
            AutoSize = true,
            MaximumSize = new Size(430, 0),
            Margin = new Padding(3, 5, 3, 16)
        });
        panel.Controls.Add(new Label { Text = "Pairing code", AutoSize = true });
        panel.Controls.Add(_code);
        panel.Controls.Add(new Label { Text = "Device name", AutoSize = true, Margin = new Padding(3, 12, 3, 0) });
        panel.Controls.Add(new Label
        {
            Text = "Shown in the parent portal so you can recognize this PC.",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 0, 3, 3)
        });
        panel.Controls.Add(_device);
        _activate.Margin = new Padding(3, 18, 3, 8);
        panel.Controls.Add(_activate);
        panel.Controls.Add(_working);
        panel.Controls.Add(_status);
        Controls.Add(panel);

        AcceptButton = _activate;
        _activate.Click += async (_, _) => await ActivateAsync();
        // The check runs after the form is visible, so its busy state and status message can be
        // seen.
        Shown += async (_, _) =>
        {
            if (!_forcePair)
                await CheckExistingAsync();
        };
    }

    private async Task CheckExistingAsync()
    {
        var license = DeviceLicenseStore.Load();
        if (license is null) return;

        SetBusy(true);
        ShowStatus("Checking this device license…", false);
        try
        {
            var (valid, message, updated) = await DeviceLicenseStore.ValidateAsync(license);
            if (valid)
            {
                IsActivated = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // An invalid license leaves the form open with the server's message, so the user can
            // pair again.
            ShowStatus(message, true);
        }
        catch when (DeviceLicenseStore.HasOfflineLease(license, DateTimeOffset.UtcNow))
        {
            IsActivated = true;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        catch (Exception ex)
        {
            ShowStatus("Could not reach ZalneRex and the offline license has expired. " + ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ActivateAsync()
    {
        // Keeps only ASCII letters and digits, uppercased. For example, "ab-12 cd3" becomes
        // "AB12CD3", whose length of 7 triggers the error below.
        var code = new string(_code.Text.Where(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9').Select(char.ToUpperInvariant).ToArray());
        // The cleaned code is written back so the user sees exactly what will be sent.
        _code.Text = code;
        var device = _device.Text.Trim();
        if (code.Length != 8)
        {
            ShowStatus($"Pairing codes contain exactly 8 letters and numbers. This field currently contains {code.Length}.", true);
            _code.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(device))
        {
            ShowStatus("Enter a name for this device.", true);
            _device.Focus();
            return;
        }

        SetBusy(true);
        ShowStatus("Activating…", false);
        try
        {
            var (ok, message, license) = await DeviceLicenseStore.RedeemAsync(ServerUrl, code, device);
            ShowStatus(message, !ok);
            // When ok is false, the message is shown in red and the form stays open for another
            // attempt.
            if (ok)
            {
                IsActivated = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch (UnauthorizedAccessException)
        {
            ShowStatus("Activation reached ZalneRex, but Windows blocked saving the device license. Reinstall the latest ZalneRex test build and try a new pairing code.", true);
        }
        catch (Exception ex)
        {
            ShowStatus("Activation failed: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disabling the button also blocks the Enter key through AcceptButton, so a second redemption
    /// or check cannot start while one is awaited.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _working.Visible = busy;
        _activate.Enabled = !busy;
        _code.Enabled = !busy;
        _device.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void ShowStatus(string message, bool error)
    {
        // The error colour matches the label's initial colour set in the constructor.
        _status.ForeColor = error ? Color.FromArgb(150, 35, 35) : Color.FromArgb(20, 105, 70);
        _status.Text = message;
    }
}
