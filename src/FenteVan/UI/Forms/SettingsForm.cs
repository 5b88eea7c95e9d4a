/*
 * A settings dialog that builds its controls by hand, fills them from the repository, and writes
 * them back when Save is clicked. It also installs or uninstalls the Windows service through
 * ServiceHelper and Registration. Each of these steps adds lines to a shared log, and every line
 * not starting with "[OK]" is shown to the user. The SMTP password is never loaded into its box,
 * so a flag records whether the user typed one. Only then is the typed text passed to the
 * repository.
 */
using FenteVan.Core;
using FenteVan.Core.Data;
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using FenteVan.UI.Helpers;

namespace FenteVan.UI.Forms;

public class SettingsForm : Form
{
    private readonly Repository _repo;
    private TextBox _txtServicePath = null!;
    private NumericUpDown _numRetentionDays = null!;
    private Label _lblInstallStatus = null!;
    private Button _btnInstall = null!;
    private Button _btnUninstall = null!;

    // SMTP controls
    private TextBox _txtSmtpHost = null!;
    private NumericUpDown _numSmtpPort = null!;
    private CheckBox _chkSmtpSsl = null!;
    private TextBox _txtSmtpUser = null!;
    private TextBox _txtSmtpPass = null!;
    private TextBox _txtSmtpFrom = null!;
    private TextBox _txtAlertTo = null!;
    /// <summary>
    /// Set by the password box's TextChanged handler and cleared after a test email stores the
    /// password. While false, null is passed for the password, so an empty box is not sent as a
    /// blank password.
    /// </summary>
    private bool _smtpPasswordChanged;

    /// <summary>
    /// InitializeComponent must run before LoadSettings and UpdateInstallStatus, because the
    /// control fields stay null until it creates them.
    /// </summary>
    public SettingsForm(Repository repo)
    {
        _repo = repo;
        InitializeComponent();
        Icon = AppIcon.Get();
        LoadSettings();
        UpdateInstallStatus();
    }

    /// <summary>
    /// Lays controls top to bottom with a running y that the helper methods advance by reference.
    /// The final y plus 44 for the docked button panel sets ClientSize, so the dialog fits whatever
    /// was added.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Settings";
        Size = new Size(600, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);

        int y = 16;

        // === Service Section ===
        AddSectionHeader("Windows Service", ref y);

        AddLabel("Service name: FenteVan File Copy", ref y);

        _lblInstallStatus = new Label
        {
            Left = 14,
            Top = y,
            Width = 540,
            AutoSize = true,
            ForeColor = Color.DarkGray
        };
        Controls.Add(_lblInstallStatus);
        y += 22;

        AddLabel("Service binary (FenteVan.Service.exe):", ref y);

        var browsePanel = new Panel { Left = 14, Top = y, Width = 560, Height = 28 };
        _txtServicePath = new TextBox { Left = 0, Top = 2, Width = 460 };
        var btnBrowse = new Button { Text = "Browse...", Left = 468, Top = 0, Width = 80 };
        btnBrowse.Click += BrowseServiceBinary;
        browsePanel.Controls.AddRange(new Control[] { _txtServicePath, btnBrowse });
        Controls.Add(browsePanel);
        y += 36;

        _btnInstall = new Button
        {
            Text = "Install Service",
            Left = 14,
            Top = y,
            Width = 130
        };
        _btnInstall.Click += InstallService;
        Controls.Add(_btnInstall);

        _btnUninstall = new Button
        {
            Text = "Uninstall Service",
            Left = 154,
            Top = y,
            Width = 130,
            ForeColor = Color.DarkRed
        };
        _btnUninstall.Click += UninstallService;
        Controls.Add(_btnUninstall);
        y += 46;

        // === Retention Section ===
        AddSectionHeader("Log Retention", ref y);

        AddLabel("Delete logs older than (days):", ref y);
        _numRetentionDays = new NumericUpDown
        {
            Left = 14,
            Top = y,
            Width = 80,
            Minimum = 1,
            Maximum = 3650,
            Value = 90
        };
        Controls.Add(_numRetentionDays);
        y += 32;
        AddLabel("Data folder: " + Database.DataDirectory, ref y, gray: true);
        y += 8;

        // === Email Alerts Section ===
        AddSectionHeader("Email Alerts (SMTP)", ref y);

        AddLabel("SMTP host:", ref y);
        var smtpHostPanel = new FlowLayoutPanel { Left = 14, Top = y, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        _txtSmtpHost = new TextBox { Width = 260 };
        var lblPort = new Label { Text = "  Port:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        _numSmtpPort = new NumericUpDown { Width = 70, Minimum = 1, Maximum = 65535, Value = 587 };
        _chkSmtpSsl = new CheckBox { Text = "SSL/TLS", AutoSize = true, Checked = true, TextAlign = ContentAlignment.MiddleLeft };
        smtpHostPanel.Controls.AddRange(new Control[] { _txtSmtpHost, lblPort, _numSmtpPort, _chkSmtpSsl });
        Controls.Add(smtpHostPanel);
        y += 30;

        AddLabel("SMTP username (leave blank if no auth):", ref y);
        _txtSmtpUser = new TextBox { Left = 14, Top = y, Width = 300 };
        Controls.Add(_txtSmtpUser);
        y += 28;

        AddLabel("SMTP password:", ref y);
        _txtSmtpPass = new TextBox { Left = 14, Top = y, Width = 300, UseSystemPasswordChar = true };
        _txtSmtpPass.TextChanged += (_, _) => _smtpPasswordChanged = true;
        Controls.Add(_txtSmtpPass);
        y += 28;

        AddLabel("From email address:", ref y);
        _txtSmtpFrom = new TextBox { Left = 14, Top = y, Width = 300 };
        Controls.Add(_txtSmtpFrom);
        y += 28;

        AddLabel("Alert recipient email:", ref y);
        _txtAlertTo = new TextBox { Left = 14, Top = y, Width = 300 };
        Controls.Add(_txtAlertTo);
        y += 34;

        var btnTestEmail = new Button { Left = 14, Top = y, Text = "Send Test Email", Width = 140, Height = 26 };
        btnTestEmail.Click += SendTestEmailAsync;
        Controls.Add(btnTestEmail);
        y += 38;

        // Bottom buttons
        var btnSave = new Button { Text = "Save", Width = 86, Height = 28, DialogResult = DialogResult.OK };
        btnSave.Click += OnSave;
        var btnCancel = new Button { Text = "Cancel", Width = 86, Height = 28, DialogResult = DialogResult.Cancel };

        AcceptButton = btnSave;
        CancelButton = btnCancel;

        var btnPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(6, 7, 6, 0),
            WrapContents = false
        };
        btnPanel.Controls.AddRange(new Control[] { btnCancel, btnSave });
        Controls.Add(btnPanel);

        ClientSize = new Size(596, y + 44);
    }

    /// <summary>
    /// The password box is left empty on purpose, and _smtpPasswordChanged stays false after
    /// loading.
    /// </summary>
    private void LoadSettings()
    {
        _txtServicePath.Text = _repo.GetSetting("service_binary_path") ?? "";
        if (string.IsNullOrWhiteSpace(_txtServicePath.Text))
        {
            // With no stored path, this falls back to the service exe beside the running app, but
            // only if that file exists.
            var sameDir = Path.Combine(AppContext.BaseDirectory, ProductInfo.ServiceExeName);
            if (File.Exists(sameDir))
            {
                _txtServicePath.Text = sameDir;
            }
        }

        // TryParse fails on a missing setting, so the control keeps its default of 90.
        if (int.TryParse(_repo.GetSetting("log_retention_days"), out var days))
        {
            _numRetentionDays.Value = days;
        }

        var smtp = _repo.GetSmtpConfig();
        _txtSmtpHost.Text = smtp.Host;
        // The port is clamped because NumericUpDown rejects out-of-range values. For example, a
        // stored 0 becomes 1 and 70000 becomes 65535.
        _numSmtpPort.Value = Math.Max(1, Math.Min(65535, smtp.Port));
        _chkSmtpSsl.Checked = smtp.UseSsl;
        _txtSmtpUser.Text = smtp.Username;
        _txtSmtpFrom.Text = smtp.FromAddress;
        _txtAlertTo.Text = _repo.GetAlertEmail();
    }

    /// <summary>
    /// Only one of Install and Uninstall is enabled at a time, chosen by whether the service is
    /// installed.
    /// </summary>
    private void UpdateInstallStatus()
    {
        if (ServiceHelper.IsInstalled())
        {
            var status = ServiceHelper.GetStatus();
            _lblInstallStatus.Text = $"Status: Installed ({status})";
            _lblInstallStatus.ForeColor = Color.DarkGreen;
            _btnInstall.Enabled = false;
            _btnUninstall.Enabled = true;
        }
        else
        {
            _lblInstallStatus.Text = "Status: Not installed";
            _lblInstallStatus.ForeColor = Color.OrangeRed;
            _btnInstall.Enabled = true;
            _btnUninstall.Enabled = false;
        }
    }

    private void BrowseServiceBinary(object? sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Locate FenteVan.Service.exe",
            Filter = "Executable|FenteVan.Service.exe|All Executables|*.exe",
        };
        // The dialog opens in the folder of the current path when that folder exists.
        if (!string.IsNullOrWhiteSpace(_txtServicePath.Text))
        {
            var dir = Path.GetDirectoryName(_txtServicePath.Text);
            if (Directory.Exists(dir)) dlg.InitialDirectory = dir;
        }
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            _txtServicePath.Text = dlg.FileName;
        }
    }

    private void InstallService(object? sender, EventArgs e)
    {
        var path = _txtServicePath.Text.Trim();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            MessageBox.Show(
                "Please select the FenteVan.Service.exe binary first.",
                "Invalid Path",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The path is saved before installing, so it is kept even if the install fails.
        _repo.SetSetting("service_binary_path", path);
        var installLog = new List<string>();
        var (ok, msg) = ServiceHelper.Install(path, installLog);
        if (!ok)
        {
            MessageBox.Show(
                $"Failed to install service:\n\n{msg}",
                "Install Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        // Registration appends to the same log as Install, so the error filter below covers both.
        Registration.Register(path, installLog);

        // Show any per-task errors alongside the install result.
        var errors = installLog.Where(l => !l.StartsWith("[OK]")).ToList();

        var (started, startMsg) = ServiceHelper.Start(15);
        // Status is refreshed after the start attempt so the label shows the service's new state.
        UpdateInstallStatus();

        var installMsg = started
            ? "Service installed and started successfully."
            : "Service installed but failed to start:\n" + startMsg;

        // The success icon is used only when the service started and no log line was an error.
        if (errors.Count > 0)
        {
            installMsg += "\n\n" + string.Join("\n", errors);
        }

        MessageBox.Show(
            installMsg,
            "Service Installed",
            MessageBoxButtons.OK,
            started && errors.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void UninstallService(object? sender, EventArgs e)
    {
        var confirm = MessageBox.Show(
            "Stop and uninstall the FenteVan Windows Service?\n\n" +
            "Scheduled tasks will not run until the service is re-installed.",
            "Confirm Uninstall",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (confirm != DialogResult.Yes) return;

        // Unregister runs even when Uninstall reports failure, and its error lines are added to
        // the message.
        var (ok, msg) = ServiceHelper.Uninstall();
        UpdateInstallStatus();

        var unregisterLog = new List<string>();
        Registration.Unregister(unregisterLog);

        var errors = unregisterLog.Where(l => !l.StartsWith("[OK]")).ToList();
        if (errors.Count > 0)
        {
            msg += "\n\n" + string.Join("\n", errors);
        }

        // Either the service failure or any registration error turns the result into a warning.
        var failed = !ok || errors.Count > 0;
        MessageBox.Show(
            failed ? "Uninstall may have failed:\n\n" + msg : "Service uninstalled.",
            failed ? "Warning" : "Done",
            MessageBoxButtons.OK,
            failed ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private void OnSave(object? sender, EventArgs e)
    {
        _repo.SetSetting("service_binary_path", _txtServicePath.Text.Trim());
        // NumericUpDown.Value is a decimal, so it is cast to int before being stored as text.
        _repo.SetSetting("log_retention_days", ((int)_numRetentionDays.Value).ToString());

        var smtp = new SmtpConfig
        {
            Host = _txtSmtpHost.Text.Trim(),
            Port = (int)_numSmtpPort.Value,
            UseSsl = _chkSmtpSsl.Checked,
            Username = _txtSmtpUser.Text.Trim(),
            FromAddress = _txtSmtpFrom.Text.Trim()
        };

        _repo.SetSmtpConfig(smtp, _smtpPasswordChanged ? _txtSmtpPass.Text : null);
        _repo.SetAlertEmail(_txtAlertTo.Text.Trim());

        // The Save button already carries DialogResult.OK, and this sets it again before closing.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// This is an async void event handler. Everything after the await resumes on the UI thread, so
    /// the message boxes and button changes are safe there.
    /// </summary>
    private async void SendTestEmailAsync(object? sender, EventArgs e)
    {
        // Persist current field values so the test uses what's on screen
        var smtp = new SmtpConfig
        {
            Host = _txtSmtpHost.Text.Trim(),
            Port = (int)_numSmtpPort.Value,
            UseSsl = _chkSmtpSsl.Checked,
            Username = _txtSmtpUser.Text.Trim(),
            FromAddress = _txtSmtpFrom.Text.Trim()
        };
        _repo.SetSmtpConfig(smtp, _smtpPasswordChanged ? _txtSmtpPass.Text : null);
        _repo.SetAlertEmail(_txtAlertTo.Text.Trim());
        // The typed password is now stored, so a later Save will not send it again unless the box
        // is edited.
        _smtpPasswordChanged = false;

        // Disabling the button blocks repeat clicks while the send runs. The finally block
        // re-enables it even if sending throws.
        var btn = (Button)sender!;
        btn.Enabled = false;
        try
        {
            var svc = new EmailAlertService(_repo);
            // The send runs on a thread-pool thread. A null result means success, and any other
            // value is shown as the error text.
            var error = await Task.Run(() => svc.SendTestEmailAsync());
            if (error is null)
            {
                MessageBox.Show("Test email sent successfully.", "Email Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show($"Failed to send test email:\n\n{error}", "Email Test", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            btn.Enabled = true;
        }
    }

    /// <summary>
    /// Moves y down by 34 in total: 24 for the bold header and 10 after the one-pixel separator
    /// line.
    /// </summary>
    private void AddSectionHeader(string text, ref int y)
    {
        var lbl = new Label
        {
            Text = text,
            Left = 14,
            Top = y,
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        Controls.Add(lbl);
        y += 24;

        var sep = new Panel { Left = 14, Top = y, Width = 556, Height = 1, BackColor = Color.LightGray };
        Controls.Add(sep);
        y += 10;
    }

    /// <summary>
    /// Moves y down by 20, so the next control sits directly under this label.
    /// </summary>
    private void AddLabel(string text, ref int y, bool gray = false)
    {
        var lbl = new Label { Text = text, Left = 14, Top = y, AutoSize = true };
        if (gray) lbl.ForeColor = Color.Gray;
        Controls.Add(lbl);
        y += 20;
    }
}
