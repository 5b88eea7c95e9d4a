/*
 * Shows a fixed-size About dialog that is fully built in the constructor. It reads the entry
 * assembly's version and file timestamp, then lays out a coloured header, four label/value rows
 * and a footer holding an OK button. AddRow stacks the rows by advancing a y offset passed by ref,
 * so rows appear in the order they are added.
 */
using FenteVan.UI.Helpers;
using System.Reflection;

namespace FenteVan.UI.Forms;

public sealed class AboutForm : Form
{
    public AboutForm()
    {
        var asm = Assembly.GetEntryAssembly();
        string version = asm?.GetName().Version?.ToString(3) ?? "1.0.0";
        // The build date shown is the assembly file's last write time on disk, not a stamp
        // embedded in the assembly.
        var buildDate = File.GetLastWriteTime(asm!.Location);

        Text            = "About FenteVan";
        // The rows are placed in client coordinates, so the client area is what is sized.
        ClientSize      = new Size(344, 220);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = MinimizeBox = false;
        StartPosition   = FormStartPosition.CenterParent;
        Font            = new Font("Segoe UI", 9f);
        Icon            = AppIcon.Get();

        var header = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 64,
            BackColor = Color.FromArgb(30, 90, 160),
        };
        header.Controls.Add(new Label
        {
            Text      = "FenteVan File Copy",
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 14f, FontStyle.Bold),
            AutoSize  = true,
            Location  = new Point(16, 18),
        });

        // Rows start at 80, just below the 64-pixel header panel.
        int y = 80;
        AddRow("Version:",   version,                                        ref y);
        AddRow("Built:",     buildDate.ToString("dd MMMM yyyy, HH:mm"),      ref y);
        AddRow("Platform:",  ".NET 8 / Windows",                             ref y);
        AddRow("Company:",   "Prirobex",                                     ref y);

        var ok = new Button
        {
            Text         = "OK",
            DialogResult = DialogResult.OK,
            Size         = new Size(80, 28),
        };

        var footer = new FlowLayoutPanel
        {
            Dock          = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height        = 44,
            Padding       = new Padding(6, 7, 6, 0),
            WrapContents  = false,
        };
        footer.Controls.Add(ok);
        // With AcceptButton set, Enter triggers OK. Because the button's DialogResult is OK,
        // clicking it closes the modal dialog.
        AcceptButton = ok;

        Controls.Add(header);
        Controls.Add(footer);
    }

    private void AddRow(string label, string value, ref int y)
    {
        Controls.Add(new Label
        {
            Text      = label,
            Location  = new Point(20, y),
            Size      = new Size(80, 20),
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleRight,
        });
        Controls.Add(new Label
        {
            Text     = value,
            Location = new Point(108, y),
            AutoSize = true,
            Font     = new Font("Segoe UI", 9f, FontStyle.Bold),
        });
        // Each row takes 22 pixels: a 20-pixel label plus a 2-pixel gap. The four rows therefore
        // span 80 to 168, above the 44-pixel footer.
        y += 22;
    }
}
