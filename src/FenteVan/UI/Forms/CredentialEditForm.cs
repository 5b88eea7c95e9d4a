/*
 * Dialog for creating a new Credential or editing an existing one. _existing is stored before
 * InitializeComponent because the title and the "keep password" hint depend on it; Populate then
 * fills the fields. OnSave validates the input and writes it into the existing object in place, or
 * into a new one. It sets the password through CredentialService only when one was typed, then
 * exposes the object via Result and closes with OK. If the dialog is cancelled, Result stays null.
 */
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using FenteVan.UI.Helpers;

namespace FenteVan.UI.Forms;

public class CredentialEditForm : Form
{
    private readonly Credential? _existing;
    public  Credential?          Result { get; private set; }

    private TextBox _txtName     = null!;
    private TextBox _txtUsername = null!;
    private TextBox _txtDomain   = null!;
    private TextBox _txtPassword = null!;
    private TextBox _txtConfirm  = null!;

    public CredentialEditForm(Credential? existing)
    {
        _existing = existing;
        InitializeComponent();
        Icon = AppIcon.Get();
        if (_existing is not null)
            Populate();
    }

    private void InitializeComponent()
    {
        Text            = _existing is null ? "Add Credential" : "Edit Credential";
        Size            = new Size(420, 340);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        StartPosition   = FormStartPosition.CenterParent;
        Font            = new Font("Segoe UI", 9f);

        int y = 16;
        AddRow("Display name:", ref _txtName,     ref y);
        AddRow("Username:",     ref _txtUsername, ref y);
        AddRow("Domain (optional):", ref _txtDomain, ref y);

        var lblDomainHint = new Label
        {
            Text     = "Leave domain blank for local accounts or UPN-style usernames.",
            Left     = 14, Top = y, Width = 380, Height = 20,
            ForeColor = Color.Gray,
        };
        Controls.Add(lblDomainHint);
        y += 28;

        AddRow("Password:",    ref _txtPassword, ref y, masked: true);
        AddRow("Confirm password:", ref _txtConfirm, ref y, masked: true);

        if (_existing is not null)
        {
            var lblHint = new Label
            {
                Text     = "Leave password blank to keep the existing password.",
                Left     = 14, Top = y, Width = 380, Height = 20,
                ForeColor = Color.Gray,
            };
            Controls.Add(lblHint);
            y += 24;
        }

        var btnSave = new Button { Text = "Save",   Width = 86, Height = 28 };
        btnSave.Click += OnSave;
        var btnCancel = new Button { Text = "Cancel", Width = 86, Height = 28, DialogResult = DialogResult.Cancel };
        AcceptButton = btnSave; CancelButton = btnCancel;

        var footer = new FlowLayoutPanel
        {
            Dock          = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height        = 44,
            Padding       = new Padding(6, 7, 6, 0),
            WrapContents  = false,
        };
        footer.Controls.AddRange(new Control[] { btnCancel, btnSave });
        Controls.Add(footer);

        ClientSize = new Size(404, y + 44); // 44 = footer height
    }

    /// <summary>
    /// The TextBox is created here and handed back through ref, which is how the fields declared
    /// with null! get assigned.
    /// </summary>
    private void AddRow(string label, ref TextBox box, ref int y, bool masked = false)
    {
        Controls.Add(new Label { Text = label, Left = 14, Top = y, AutoSize = true });
        y += 20;
        box = new TextBox { Left = 14, Top = y, Width = 370 };
        if (masked) box.UseSystemPasswordChar = true;
        Controls.Add(box);
        // Each row adds 50 pixels: 20 for the label and 30 for the box. The final y then sets the
        // client height.
        y += 30;
    }

    private void Populate()
    {
        _txtName.Text     = _existing!.Name;
        _txtUsername.Text = _existing.Username;
        _txtDomain.Text   = _existing.Domain ?? "";
        // Don't pre-fill password (unknown anyway) — leave blank to mean "keep existing"
    }

    private void OnSave(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_txtName.Text))
        {
            Warn("Display name is required."); return;
        }
        if (string.IsNullOrWhiteSpace(_txtUsername.Text))
        {
            Warn("Username is required."); return;
        }
        // A password is mandatory only for a new credential. When editing, a blank password keeps
        // the stored one.
        if (_existing is null && string.IsNullOrWhiteSpace(_txtPassword.Text))
        {
            Warn("Password is required."); return;
        }
        // The confirmation is checked only when a password was typed. Text left in the confirm box
        // with a blank password is ignored.
        if (!string.IsNullOrEmpty(_txtPassword.Text) && _txtPassword.Text != _txtConfirm.Text)
        {
            Warn("Passwords do not match."); return;
        }

        // When editing, the caller's Credential object itself is modified, and CreatedAt is set
        // only for new ones.
        var cred = _existing ?? new Credential { CreatedAt = DateTime.UtcNow };
        cred.Name     = _txtName.Text.Trim();
        cred.Username = _txtUsername.Text.Trim();
        // A blank or whitespace-only domain is stored as null rather than as an empty string.
        cred.Domain   = string.IsNullOrWhiteSpace(_txtDomain.Text) ? null : _txtDomain.Text.Trim();
        cred.UpdatedAt = DateTime.UtcNow;

        // Encrypt password only if a new one was typed
        if (!string.IsNullOrEmpty(_txtPassword.Text))
            CredentialService.SetPassword(cred, _txtPassword.Text);

        Result = cred;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Warn(string msg) =>
        MessageBox.Show(msg, "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
