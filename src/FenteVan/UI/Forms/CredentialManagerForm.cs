/*
 * Lists stored credentials from the Repository and lets the user add, edit or delete them through
 * CredentialEditForm. Every successful change is written to the repository first, and then the
 * whole list is reloaded. Each entry is wrapped in a CredItem so the ListBox shows readable text
 * while keeping the Credential object.
 */
using FenteVan.Core.Data;
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using FenteVan.UI.Helpers;

namespace FenteVan.UI.Forms;

public class CredentialManagerForm : Form
{
    private readonly Repository _repo;
    private ListBox  _lstCredentials = null!;
    private Button   _btnAdd         = null!;
    private Button   _btnEdit        = null!;
    private Button   _btnDelete      = null!;

    public CredentialManagerForm(Repository repo)
    {
        _repo = repo;
        InitializeComponent();
        Icon = AppIcon.Get();
        LoadCredentials();
    }

    private void InitializeComponent()
    {
        Text            = "Manage Credentials";
        Size            = new Size(460, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        StartPosition   = FormStartPosition.CenterParent;
        Font            = new Font("Segoe UI", 9f);

        var lblInfo = new Label
        {
            Text     = "Stored credentials are encrypted using Windows DPAPI (machine scope).\n" +
                       "They can be used by the service without a user being logged in.",
            Left     = 12, Top = 10, Width = 420, Height = 40,
            ForeColor = Color.DarkGray,
        };
        Controls.Add(lblInfo);

        _lstCredentials = new ListBox
        {
            Left = 12, Top = 58, Width = 300, Height = 290,
        };
        _lstCredentials.DoubleClick += (_, _) => EditCredential();
        Controls.Add(_lstCredentials);

        // Buttons
        _btnAdd = new Button { Text = "Add...", Left = 326, Top = 58, Width = 100 };
        _btnAdd.Click += (_, _) => AddCredential();
        Controls.Add(_btnAdd);

        _btnEdit = new Button { Text = "Edit...", Left = 326, Top = 90, Width = 100 };
        _btnEdit.Click += (_, _) => EditCredential();
        Controls.Add(_btnEdit);

        _btnDelete = new Button { Text = "Delete", Left = 326, Top = 122, Width = 100, ForeColor = Color.DarkRed };
        _btnDelete.Click += (_, _) => DeleteCredential();
        Controls.Add(_btnDelete);

        var btnClose = new Button
        {
            Text = "Close", Left = 326, Top = 326, Width = 100,
            DialogResult = DialogResult.Cancel,
        };
        Controls.Add(btnClose);
        CancelButton = btnClose;
    }

    private void LoadCredentials()
    {
        var creds = _repo.GetAllCredentials();
        _lstCredentials.Items.Clear();
        foreach (var c in creds)
            _lstCredentials.Items.Add(new CredItem(c));
    }

    private void AddCredential()
    {
        using var form = new CredentialEditForm(null);
        // If the dialog is cancelled, nothing is written to the repository.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var cred = form.Result!;
        _repo.InsertCredential(cred);
        LoadCredentials();
    }

    private void EditCredential()
    {
        // Returns when nothing is selected, for example after a double-click on empty list space.
        if (_lstCredentials.SelectedItem is not CredItem item) return;
        using var form = new CredentialEditForm(item.Credential);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // Result is the same object as item.Credential, which the edit dialog changed in place.
        _repo.UpdateCredential(form.Result!);
        LoadCredentials();
    }

    private void DeleteCredential()
    {
        if (_lstCredentials.SelectedItem is not CredItem item) return;
        if (MessageBox.Show(
                $"Delete credential '{item.Credential.Name}'?\n\nAny tasks using this credential will fall back to the service account.",
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Deletion is by Id and happens only after the user answers Yes.
        _repo.DeleteCredential(item.Credential.Id);
        LoadCredentials();
    }

    private record CredItem(Credential Credential)
    {
        public override string ToString() => $"{Credential.Name}  ({Credential.FullUsername})";
    }
}
