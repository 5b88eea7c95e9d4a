/*
 * Shows stored log entries in a grid, filtered by task, date range and level, and lets the user
 * export the visible rows to CSV or delete logs. The constructor builds the controls, fills the
 * task list, then loads the grid. Changing the task selection or pressing Search calls LoadLogs,
 * which queries the repository and rebuilds every row; other filter changes wait for Search.
 * LoadLogs and ClearLogs both use _tasks, filled by LoadTasks, to turn the selected task name back
 * into an id. Export reads the grid cells, not the repository.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FenteVan.Core.Data;
using FenteVan.Core.Models;
using FenteVan.UI.Helpers;

namespace FenteVan.UI.Forms
{
    public class LogViewerForm : Form
    {
        private readonly Repository _repo;
        private List<CopyTask>     _tasks = new();
        /// <summary>
        /// Task to preselect; when it is null or matches no loaded task, "(All Tasks)" is selected.
        /// </summary>
        private readonly int?      _initialTaskId;

        private ComboBox   _cmbTask;
        private DateTimePicker _dtpFrom;
        private DateTimePicker _dtpTo;
        private ComboBox   _cmbLevel;
        private DataGridView _grid;
        private Label      _lblCount;
        private Button     _btnRefresh;
        private Button     _btnExport;
        private Button     _btnClear;

        public LogViewerForm(Repository repo, int? taskId = null)
        {
            _repo          = repo;
            _initialTaskId = taskId;
            InitializeComponent();
            Icon = AppIcon.Get();
            // LoadTasks must run first, because LoadLogs reads _tasks and the task combo's
            // selection.
            LoadTasks();
            LoadLogs();
        }

        /// <summary>
        /// The grid is added before the two docked panels so that, under WinForms dock ordering,
        /// its Fill takes only the space left between the top filter bar and the bottom status bar.
        /// Filter controls are placed left to right by a running x offset.
        /// </summary>
        private void InitializeComponent()
        {
            Text            = "FenteVan — Log Viewer";
            Size            = new Size(1100, 650);
            MinimumSize     = new Size(800, 400);
            StartPosition   = FormStartPosition.CenterParent;
            Font            = new Font("Segoe UI", 9f);

            // ── Filter bar ───────────────────────────────────────────────────
            var pnlFilter = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6, 0, 6, 0) };

            int x = 6;
            pnlFilter.Controls.Add(MakeLabel("Task:", x, 14));
            x += 38;
            _cmbTask = new ComboBox { Left = x, Top = 10, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbTask.SelectedIndexChanged += (_, _) => LoadLogs();
            pnlFilter.Controls.Add(_cmbTask);

            x += 210;
            pnlFilter.Controls.Add(MakeLabel("From:", x, 14));
            x += 42;
            _dtpFrom = new DateTimePicker { Left = x, Top = 9, Width = 115, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7) };
            pnlFilter.Controls.Add(_dtpFrom);

            x += 125;
            pnlFilter.Controls.Add(MakeLabel("To:", x, 14));
            x += 28;
            _dtpTo = new DateTimePicker { Left = x, Top = 9, Width = 115, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(1) };
            pnlFilter.Controls.Add(_dtpTo);

            x += 125;
            pnlFilter.Controls.Add(MakeLabel("Level:", x, 14));
            x += 46;
            _cmbLevel = new ComboBox { Left = x, Top = 10, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbLevel.Items.AddRange(new object[] { "All", "Info", "Warning", "Error" });
            _cmbLevel.SelectedIndex = 0;
            pnlFilter.Controls.Add(_cmbLevel);

            x += 110;
            _btnRefresh = new Button { Text = "Search", Left = x, Top = 9, Width = 70 };
            _btnRefresh.Click += (_, _) => LoadLogs();
            pnlFilter.Controls.Add(_btnRefresh);

            x += 80;
            _btnExport = new Button { Text = "Export CSV", Left = x, Top = 9, Width = 90 };
            _btnExport.Click += (_, _) => ExportCsv();
            pnlFilter.Controls.Add(_btnExport);

            x += 100;
            _btnClear = new Button { Text = "Clear Logs", Left = x, Top = 9, Width = 90, ForeColor = Color.DarkRed };
            _btnClear.Click += (_, _) => ClearLogs();
            pnlFilter.Controls.Add(_btnClear);

            // ── Grid ─────────────────────────────────────────────────────────
            _grid = new DataGridView
            {
                Dock                  = DockStyle.Fill,
                ReadOnly              = true,
                AllowUserToAddRows    = false,
                AllowUserToResizeRows = false,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible     = false,
                BackgroundColor       = Color.White,
                BorderStyle           = BorderStyle.None,
                Font                  = new Font("Consolas", 8.5f),
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                { BackColor = Color.FromArgb(230, 230, 230), Font = new Font("Segoe UI", 9f, FontStyle.Bold) },
            };

            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colTimestamp", HeaderText = "Timestamp", FillWeight = 100 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colTask",      HeaderText = "Task",      FillWeight = 100 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colRunId",     HeaderText = "Run ID",    FillWeight = 60 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLevel",     HeaderText = "Level",     FillWeight = 55 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colMessage",   HeaderText = "Message",   FillWeight = 400 });

            _grid.RowPrePaint += OnRowPrePaint;

            // ── Status bar ───────────────────────────────────────────────────
            var pnlStatus = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            _lblCount = new Label { Dock = DockStyle.Left, AutoSize = false, Width = 400,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
            pnlStatus.Controls.Add(_lblCount);

            Controls.Add(_grid);
            Controls.Add(pnlFilter);
            Controls.Add(pnlStatus);
        }

        private void LoadTasks()
        {
            _tasks = _repo.GetAllTasks();
            _cmbTask.Items.Clear();
            // Index 0 is the no-filter entry, so the task at _tasks[i] sits at combo index i + 1,
            // and LoadLogs and ClearLogs treat any index above 0 as a task filter.
            _cmbTask.Items.Add("(All Tasks)");
            foreach (var t in _tasks) _cmbTask.Items.Add(t.Name);

            if (_initialTaskId.HasValue)
            {
                var task = _tasks.FirstOrDefault(t => t.Id == _initialTaskId.Value);
                if (task != null)
                {
                    // IndexOf returns the first item with that text, so a task sharing its name
                    // with an earlier one selects the earlier entry.
                    int idx = _cmbTask.Items.IndexOf(task.Name);
                    _cmbTask.SelectedIndex = idx >= 0 ? idx : 0;
                    return;
                }
            }
            // Setting SelectedIndex raises SelectedIndexChanged, which already runs LoadLogs once
            // before the constructor's own call.
            _cmbTask.SelectedIndex = 0;
        }

        private void LoadLogs()
        {
            int? filterTaskId = null;
            if (_cmbTask.SelectedIndex > 0)
            {
                string? name = _cmbTask.SelectedItem?.ToString();
                // Tasks are matched by name, so duplicate names resolve to the first task. An
                // unmatched name leaves the filter null, the same as "(All Tasks)".
                filterTaskId = _tasks.FirstOrDefault(t => t.Name == name)?.Id;
            }

            string? levelFilter = _cmbLevel.SelectedItem?.ToString();
            // From starts at midnight of the chosen day, and To is moved to the following midnight
            // so the whole To day is covered; for example, To = 10 June gives 11 June 00:00.
            var logs = _repo.GetLogs(
                taskId:   filterTaskId,
                from:     _dtpFrom.Value.Date,
                to:       _dtpTo.Value.Date.AddDays(1),
                level:    levelFilter,
                maxRows:  2000);

            // Suspends layout while rows are cleared and re-added one by one.
            _grid.SuspendLayout();
            _grid.Rows.Clear();

            foreach (var e in logs)
            {
                var row = _grid.Rows[_grid.Rows.Add()];
                row.Cells["colTimestamp"].Value = e.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                // Entries without a task name fall back to their numeric id, for example "Task
                // #5".
                row.Cells["colTask"].Value      = e.TaskName ?? $"Task #{e.TaskId}";
                // Assumes RunId has at least 8 characters; only the first 8 are shown.
                row.Cells["colRunId"].Value     = e.RunId.Substring(0, 8);
                row.Cells["colLevel"].Value     = e.Level;
                row.Cells["colMessage"].Value   = e.Message;
                // Keeps the full entry, since the visible cells hold shortened or formatted
                // values.
                row.Tag = e;
            }

            _grid.ResumeLayout();
            // Reports rows loaded, which is capped at 2000, not the total stored.
            _lblCount.Text = $"  {logs.Count} log entries";
        }

        /// <summary>
        /// Runs before each row is drawn and sets its background from the Level cell.
        /// </summary>
        private void OnRowPrePaint(object? sender, DataGridViewRowPrePaintEventArgs e)
        {
            string level = _grid.Rows[e.RowIndex].Cells["colLevel"].Value?.ToString() ?? "";
            // Colours come from the displayed Level text, so only the exact strings "Error" and
            // "Warning" are highlighted.
            _grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = level switch
            {
                "Error"   => Color.FromArgb(255, 220, 220),
                "Warning" => Color.FromArgb(255, 245, 200),
                _         => Color.White
            };
        }

        private void ExportCsv()
        {
            using var dlg = new SaveFileDialog
            {
                Title      = "Export Logs",
                Filter     = "CSV Files|*.csv",
                FileName   = $"FenteVan_Logs_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            };
            // Cancelling the dialog writes nothing.
            if (dlg.ShowDialog() != DialogResult.OK) return;

            var sb = new StringBuilder();
            sb.AppendLine("Timestamp,Task,RunId,Level,Message");
            // Exports only the rows currently shown, after filtering and the 2000-row cap.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                string msg = row.Cells["colMessage"].Value?.ToString() ?? "";
                // Every field is quoted; only Task and Message have embedded quotes doubled, so
                // say "hi" becomes "say ""hi""".
                sb.AppendLine(string.Join(",",
                    $"\"{row.Cells["colTimestamp"].Value}\"",
                    $"\"{row.Cells["colTask"].Value?.ToString().Replace("\"", "\"\"")}\"",
                    $"\"{row.Cells["colRunId"].Value}\"",
                    $"\"{row.Cells["colLevel"].Value}\"",
                    $"\"{msg.Replace("\"", "\"\"")}\""));
            }
            // Encoding.UTF8 writes a byte order mark, which lets spreadsheet apps detect UTF-8.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            // The count matches the rows written, because AllowUserToAddRows is false and the grid
            // has no blank new-row line.
            MessageBox.Show($"Exported {_grid.Rows.Count} rows to:\n{dlg.FileName}", "Export Complete",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ClearLogs()
        {
            int? filterTaskId = null;
            string scope = "ALL";
            // The task is found by name, as in LoadLogs. Only the task selection limits the
            // deletion; the date and level filters are not passed.
            if (_cmbTask.SelectedIndex > 0)
            {
                string? name = _cmbTask.SelectedItem?.ToString();
                filterTaskId = _tasks.FirstOrDefault(t => t.Name == name)?.Id;
                scope = $"'{name}'";
            }

            if (MessageBox.Show($"Clear all logs for {scope}?", "Confirm Clear",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Reload so the grid no longer shows the deleted entries.
            _repo.ClearLogs(filterTaskId);
            LoadLogs();
        }

        /// <summary>
        /// Builds an auto-sized label for the filter bar at the given position.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y) =>
            new Label { Text = text, Left = x, Top = y, AutoSize = true };
    }
}
