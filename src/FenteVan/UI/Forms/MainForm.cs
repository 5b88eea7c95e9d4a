/*
 * Main window for managing file copy tasks: it lists the repository's tasks in a grid, edits,
 * deletes and enables them, runs one now or as a catch-up over recent days, and starts or stops a
 * Windows service whose state it polls. The menu bar, toolbar and grid context menu all call the
 * same handler methods. Runs execute on the thread pool with their own Repository, report progress
 * through Progress<string> and finish on the UI thread through Invoke. While a run is going on,
 * _btnRunNow.Enabled is false, and that value is the one-run-at-a-time guard. Two timers reload
 * the grid every 15 seconds and the service state every 5 seconds.
 */
using FenteVan.Core.Data;
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using FenteVan.UI.Helpers;

namespace FenteVan.UI.Forms;

public class MainForm : Form
{
    /// <summary>
    /// Used for all reads and writes made on the UI thread; background runs build their own
    /// Repository instead.
    /// </summary>
    private readonly Repository _repo = new();

    // Controls will be initialised in InitializeComponent
    private Panel _servicePanel = null!;
    /// <summary>
    /// The label, dot and two buttons are rewritten together by UpdateServiceStatus on each poll.
    /// </summary>
    private Label _lblServiceStatus = null!;
    private Panel _statusDot = null!;
    private Button _btnStartService = null!;
    private Button _btnStopService = null!;

    private ToolStrip _toolbar = null!;
    private ToolStripButton _btnAdd = null!;
    private ToolStripButton _btnEdit = null!;
    private ToolStripButton _btnDelete = null!;
    /// <summary>
    /// Besides being a button, its Enabled value is read by RunTaskNow and CatchupRunTask to refuse
    /// a second concurrent run.
    /// </summary>
    private ToolStripButton _btnRunNow = null!;
    private ToolStripButton _btnCatchup = null!;
    private ToolStripButton _btnViewLogs = null!;
    private ToolStripButton _btnRefresh = null!;

    private DataGridView _grid = null!;
    private StatusStrip _statusStrip = null!;
    private ToolStripStatusLabel _lblStatus = null!;
    /// <summary>
    /// Reloads the task list every 15 seconds so status, last run and next run columns follow runs
    /// made elsewhere.
    /// </summary>
    private System.Windows.Forms.Timer _refreshTimer = null!;
    /// <summary>
    /// Polls the service every 5 seconds.
    /// </summary>
    private System.Windows.Forms.Timer _serviceTimer = null!;

    /// <summary>
    /// True while LoadTasks fills the grid; OnEnabledToggled checks it so the value writes
    /// LoadTasks makes do not write back to the repository.
    /// </summary>
    private bool _loadingTasks;

    public MainForm()
    {
        // Must run before LoadTasks and UpdateServiceStatus, which both write to controls created
        // here.
        InitializeComponent();
        Icon = AppIcon.Get();
        LoadTasks();
        UpdateServiceStatus();
    }

    /// <summary>
    /// Docked controls are laid out in reverse order of adding, so adding the Fill grid first and
    /// the menu last stacks menu, service panel and toolbar from the top down, puts the status
    /// strip at the bottom and gives the grid the remaining space. Reordering the Build calls
    /// changes that stacking. The two timers start here and are stopped in OnFormClosed.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "FenteVan — Prirobex File Copy";
        Size = new Size(1280, 720);
        MinimumSize = new Size(900, 500);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        BuildGrid();
        BuildStatusStrip();
        BuildToolbar();
        BuildServicePanel();
        BuildMenu();

        _refreshTimer = new System.Windows.Forms.Timer { Interval = 15_000 };
        _refreshTimer.Tick += (_, _) => LoadTasks();
        _refreshTimer.Start();

        _serviceTimer = new System.Windows.Forms.Timer { Interval = 5_000 };
        _serviceTimer.Tick += (_, _) => UpdateServiceStatus();
        _serviceTimer.Start();
    }

    private void BuildMenu()
    {
        var menu = new MenuStrip();

        var mFile = new ToolStripMenuItem("File");
        // Settings reloads the task list after the dialog closes, since settings may affect how
        // tasks are shown.
        mFile.DropDownItems.Add("Settings", null, (_, _) => OpenSettings());
        mFile.DropDownItems.Add(new ToolStripSeparator());
        mFile.DropDownItems.Add("Exit", null, (_, _) => Close());
        menu.Items.Add(mFile);

        var mTasks = new ToolStripMenuItem("Tasks");
        mTasks.DropDownItems.Add("Add Task", null, (_, _) => AddTask());
        mTasks.DropDownItems.Add("Edit Task", null, (_, _) => EditTask());
        mTasks.DropDownItems.Add("Delete Task", null, (_, _) => DeleteTask());
        mTasks.DropDownItems.Add(new ToolStripSeparator());
        mTasks.DropDownItems.Add("Run Selected Now", null, (_, _) => RunTaskNow());
        mTasks.DropDownItems.Add("Catch-up Run...", null, (_, _) => CatchupRunTask());
        menu.Items.Add(mTasks);

        var mCreds = new ToolStripMenuItem("Credentials");
        mCreds.DropDownItems.Add("Manage Credentials", null, (_, _) => OpenCredentials());
        menu.Items.Add(mCreds);

        var mLogs = new ToolStripMenuItem("Logs");
        mLogs.DropDownItems.Add("View Logs", null, (_, _) => ViewLogs());
        mLogs.DropDownItems.Add("Clear All Logs", null, (_, _) => ClearAllLogs());
        menu.Items.Add(mLogs);

        var mHelp = new ToolStripMenuItem("Help");
        mHelp.DropDownItems.Add("About FenteVan", null, (_, _) => ShowAbout());
        menu.Items.Add(mHelp);

        Controls.Add(menu);
        // Registers the strip as the form's main menu so keyboard menu access goes to it.
        MainMenuStrip = menu;
    }

    private void BuildServicePanel()
    {
        _servicePanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = Color.FromArgb(240, 240, 240),
            Padding = new Padding(8, 0, 8, 0),
        };

        // Its colour is set by UpdateServiceStatus: gray, green, orange-red or orange.
        _statusDot = new Panel
        {
            Size = new Size(14, 14),
            Location = new Point(12, 15),
            BackColor = Color.Gray,
        };
        // Drawn anti-aliased in the panel's current BackColor, so changing BackColor and calling
        // Invalidate is enough to recolour it.
        _statusDot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_statusDot.BackColor);
            // A 13 by 13 ellipse stays inside the 14 by 14 panel without being clipped at the
            // right or bottom edge.
            e.Graphics.FillEllipse(brush, 0, 0, 13, 13);
        };

        _lblServiceStatus = new Label
        {
            AutoSize = true,
            Location = new Point(32, 13),
            Font = new Font("Segoe UI", 9F),
            Text = "Checking service...",
        };

        _btnStartService = new Button
        {
            Text = "Start Service",
            Size = new Size(100, 26),
            Location = new Point(220, 9),
            FlatStyle = FlatStyle.System,
        };
        // Both service buttons go through ControlService, which reads the state again afterwards.
        _btnStartService.Click += (_, _) => ControlService(true);

        _btnStopService = new Button
        {
            Text = "Stop Service",
            Size = new Size(100, 26),
            Location = new Point(328, 9),
            FlatStyle = FlatStyle.System,
        };
        _btnStopService.Click += (_, _) => ControlService(false);

        _servicePanel.Controls.AddRange(new Control[]
        {
            _statusDot, _lblServiceStatus, _btnStartService, _btnStopService
        });

        Controls.Add(_servicePanel);
    }

    private void BuildToolbar()
    {
        _toolbar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(4, 0, 0, 0),
        };

        _btnAdd = new ToolStripButton("Add Task") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        _btnAdd.Click += (_, _) => AddTask();

        _btnEdit = new ToolStripButton("Edit Task") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        _btnEdit.Click += (_, _) => EditTask();

        _btnDelete = new ToolStripButton("Delete Task") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        _btnDelete.Click += (_, _) => DeleteTask();

        _btnRunNow = new ToolStripButton("Run Now") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        _btnRunNow.Click += (_, _) => RunTaskNow();

        _btnCatchup = new ToolStripButton("Catch Up...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        _btnCatchup.Click += (_, _) => CatchupRunTask();

        _btnViewLogs = new ToolStripButton("View Logs") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        _btnViewLogs.Click += (_, _) => ViewLogs();

        // Right alignment places Refresh and About at the far end of the toolbar, apart from the
        // task actions.
        _btnRefresh = new ToolStripButton("Refresh") { DisplayStyle = ToolStripItemDisplayStyle.Text, Alignment = ToolStripItemAlignment.Right };
        _btnRefresh.Click += (_, _) => LoadTasks();

        var btnAbout = new ToolStripButton("About") { DisplayStyle = ToolStripItemDisplayStyle.Text, Alignment = ToolStripItemAlignment.Right };
        btnAbout.Click += (_, _) => ShowAbout();

        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            _btnAdd, new ToolStripSeparator(),
            _btnEdit, _btnDelete, new ToolStripSeparator(),
            _btnRunNow, _btnCatchup, new ToolStripSeparator(),
            _btnViewLogs, _btnRefresh, btnAbout,
        });

        Controls.Add(_toolbar);
    }

    private void BuildGrid()
    {
        // Single full-row selection means SelectedTaskId only ever has to look at SelectedRows[0].
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9F),
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(230, 230, 230),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            },
        };

        // The hidden ID column is the only link from a row back to its task; SelectedTaskId and
        // OnEnabledToggled read it and cast it to int.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colId", HeaderText = "ID", FillWeight = 30, Visible = false });
        // Fill weights are relative: Source and Destination at 180 each get six times the width of
        // Op at 40.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "Name", FillWeight = 120 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colOperation", HeaderText = "Op", FillWeight = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSource", HeaderText = "Source", FillWeight = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDest", HeaderText = "Destination", FillWeight = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSchedule", HeaderText = "Schedule", FillWeight = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLastRun", HeaderText = "Last Run", FillWeight = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNextRun", HeaderText = "Next Run", FillWeight = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colStatus", HeaderText = "Status", FillWeight = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colFiles", HeaderText = "Files", FillWeight = 50 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colEnabled", HeaderText = "Enabled", FillWeight = 55, ReadOnly = false });
        // Only Enabled is edited in the grid. A read-only grid would lock its checkboxes too, so the
        // other columns are made read-only one by one.
        foreach (DataGridViewColumn column in _grid.Columns) column.ReadOnly = column.Name != "colEnabled";

        // Setting a cell value in code also raises this event, which is why LoadTasks sets
        // _loadingTasks first.
        _grid.CellValueChanged += OnEnabledToggled;
        // A checkbox cell does not raise CellValueChanged until its edit is committed; committing
        // as soon as the cell turns dirty makes a single click save the Enabled change at once.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // EditTask works on the selected row rather than the clicked cell, so a header
        // double-click opens the selected task too.
        _grid.CellDoubleClick += (_, _) => EditTask();
        _grid.RowPrePaint += OnRowPrePaint;

        var ctx = new ContextMenuStrip();
        ctx.Items.Add("Add Task", null, (_, _) => AddTask());
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Edit Task", null, (_, _) => EditTask());
        ctx.Items.Add("Delete Task", null, (_, _) => DeleteTask());
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Run Now", null, (_, _) => RunTaskNow());
        ctx.Items.Add("Catch-up Run...", null, (_, _) => CatchupRunTask());
        ctx.Items.Add("View Logs", null, (_, _) => ViewLogs());
        // The indexes count separators as items: 0 Add, 1 separator, 2 Edit, 3 Delete, 4
        // separator, 5 Run Now, 6 Catch-up, 7 View Logs. Inserting or moving an item means
        // updating them. Add Task stays enabled with no selection.
        ctx.Opening += (_, _) =>
        {
            bool hasRow = _grid.SelectedRows.Count > 0;
            ctx.Items[2].Enabled = hasRow; // Edit Task
            ctx.Items[3].Enabled = hasRow; // Delete Task
            ctx.Items[5].Enabled = hasRow; // Run Now
            ctx.Items[6].Enabled = hasRow; // Catch-up Run
            ctx.Items[7].Enabled = hasRow; // View Logs
        };
        _grid.ContextMenuStrip = ctx;

        Controls.Add(_grid);
    }

    /// <summary>
    /// Runs before each row is painted, so the colour follows whatever status text the row holds
    /// after the latest reload.
    /// </summary>
    private void OnRowPrePaint(object? sender, DataGridViewRowPrePaintEventArgs e)
    {
        var row = _grid.Rows[e.RowIndex];
        // Compares against the text LoadTasks writes with LastRunStatus.ToString(); for example
        // "Failed" gives a light red row, and any value not listed, including an empty cell, gives
        // white.
        var status = row.Cells["colStatus"].Value?.ToString();
        row.DefaultCellStyle.BackColor = status switch
        {
            "Failed"         => Color.FromArgb(255, 220, 220),
            "PartialSuccess" => Color.FromArgb(255, 245, 200),
            "Running"        => Color.FromArgb(210, 235, 255),
            _                => Color.White,
        };
    }

    private void BuildStatusStrip()
    {
        _statusStrip = new StatusStrip();
        // Spring makes the label take the strip's full width, so long messages from runs are not
        // cut short early.
        _lblStatus = new ToolStripStatusLabel("Ready") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _statusStrip.Items.Add(_lblStatus);
        Controls.Add(_statusStrip);
    }

    // ── Task list ─────────────────────────────────────────────────────────────

    private void LoadTasks()
    {
        // Set before anything touches the grid, so the Enabled writes below do not trigger
        // repository updates.
        _loadingTasks = true;
        // Read before Rows.Clear removes the selection, so the same task can be selected again
        // after the rebuild.
        var selectedId = SelectedTaskId();
        try
        {
            var tasks = _repo.GetAllTasks();
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (var t in tasks)
            {
                var schedule = t.Schedule;
                // Next run is computed from the last run in local time, or from null when the task
                // has never run.
                var nextRun = schedule.ComputeNextRun(t.LastRun != null ? t.LastRun.Value.ToLocalTime() : null);
                // Rows.Add() returns the index of the new empty row, which is then filled cell by
                // cell by column name.
                var row = _grid.Rows[_grid.Rows.Add()];
                row.Cells["colId"].Value = t.Id;
                row.Cells["colName"].Value = t.Name;
                row.Cells["colOperation"].Value = t.Operation.ToString();
                row.Cells["colSource"].Value = t.SourcePath;
                row.Cells["colDest"].Value = t.DestinationPath;
                row.Cells["colSchedule"].Value = schedule.ToHumanString();
                // Times are shown day first with a 24-hour clock; a task that never ran shows "-".
                row.Cells["colLastRun"].Value = t.LastRun != null ? t.LastRun.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "-";
                // A disabled task, or one whose schedule yields no next time, shows "-" instead of
                // a time.
                row.Cells["colNextRun"].Value = t.IsEnabled && nextRun != null ? nextRun.Value.ToString("dd/MM/yyyy HH:mm") : "-";
                row.Cells["colStatus"].Value = t.LastRunStatus.ToString();
                // The file count is only meaningful after a run, so RunStatus.Never shows "-"
                // rather than a count.
                row.Cells["colFiles"].Value = t.LastRunStatus == RunStatus.Never ? "-" : t.LastRunFilesCopied.ToString();
                row.Cells["colEnabled"].Value = t.IsEnabled;
            }
            _grid.ResumeLayout();

            // Matches rows by ID; if the previously selected task is gone, no row is selected by
            // this loop.
            if (selectedId != null)
                foreach (DataGridViewRow r in _grid.Rows)
                    if ((int)r.Cells["colId"].Value == selectedId.Value)
                    { r.Selected = true; break; }

            // Every reload overwrites the status bar, which is why callers set their own messages
            // after calling LoadTasks.
            SetStatus($"Loaded {tasks.Count} task(s).");
        }
        catch (Exception ex)
        {
            // Errors go to the status bar rather than a dialog, so a failing 15-second timer tick
            // does not keep opening message boxes.
            SetStatus("Error loading tasks: " + ex.Message);
        }
        finally
        {
            // Reset in finally so a failed reload cannot leave Enabled toggles ignored for good.
            _loadingTasks = false;
        }
    }

    private void OnEnabledToggled(object? sender, DataGridViewCellEventArgs e)
    {
        // Skips the events raised by LoadTasks writing cell values.
        if (_loadingTasks) return;
        // Only Enabled checkbox changes in data rows are saved; RowIndex is -1 for the header.
        if (e.ColumnIndex != _grid.Columns["colEnabled"].Index || e.RowIndex < 0) return;
        int taskId = (int)_grid.Rows[e.RowIndex].Cells["colId"].Value;
        // Reloads the task from the repository so only IsEnabled changes and the other stored
        // fields are written back as they are.
        var task = _repo.GetTask(taskId);
        if (task == null) return;
        // An empty cell value counts as unchecked.
        task.IsEnabled = (bool)(_grid.Rows[e.RowIndex].Cells["colEnabled"].Value ?? false);
        _repo.UpdateTask(task);
        // Reloading refreshes Next Run, which depends on IsEnabled.
        LoadTasks();
    }

    private void UpdateServiceStatus()
    {
        // A null status means no such service was found, and it is shown as not installed.
        var status = ServiceHelper.GetStatus();
        if (status == null)
        {
            _statusDot.BackColor = Color.Gray;
            _lblServiceStatus.Text = "Service: Not Installed";
            _btnStartService.Enabled = false;
            _btnStopService.Enabled = false;
        }
        else if (status == System.ServiceProcess.ServiceControllerStatus.Running)
        {
            _statusDot.BackColor = Color.LimeGreen;
            _lblServiceStatus.Text = "Service: Running";
            _btnStartService.Enabled = false;
            _btnStopService.Enabled = true;
        }
        else if (status == System.ServiceProcess.ServiceControllerStatus.Stopped)
        {
            _statusDot.BackColor = Color.OrangeRed;
            _lblServiceStatus.Text = "Service: Stopped";
            _btnStartService.Enabled = true;
            _btnStopService.Enabled = false;
        }
        else
        {
            _statusDot.BackColor = Color.Orange;
            // Covers the in-between states, shown by their enum name, for example "Service:
            // StartPending"; both buttons stay off until a later poll sees Running or Stopped.
            _lblServiceStatus.Text = $"Service: {status}";
            _btnStartService.Enabled = false;
            _btnStopService.Enabled = false;
        }
        // Forces the dot's Paint handler to run again with the new colour.
        _statusDot.Invalidate();
    }

    /// <summary>
    /// The start or stop call runs on the UI thread, so the window does not respond until it
    /// returns; the wait cursor shows that.
    /// </summary>
    private void ControlService(bool start)
    {
        Cursor = Cursors.WaitCursor;
        var (ok, err) = start ? ServiceHelper.Start() : ServiceHelper.Stop();
        Cursor = Cursors.Default;
        if (!ok)
            MessageBox.Show(err, "Service Control Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The state is read again whether the call succeeded or failed, so buttons match the
        // service's actual state.
        UpdateServiceStatus();
    }

    private void AddTask()
    {
        // A null task opens the editor for a new task; the grid only reloads when the dialog
        // returns OK.
        using var form = new TaskEditForm(_repo, null);
        if (form.ShowDialog(this) == DialogResult.OK) LoadTasks();
    }

    private void EditTask()
    {
        var id = SelectedTaskId();
        if (id == null) { SetStatus("Select a task to edit."); return; }
        var task = _repo.GetTask(id.Value);
        // The task may have been deleted since the last reload; then nothing happens.
        if (task == null) return;
        using var form = new TaskEditForm(_repo, task);
        if (form.ShowDialog(this) == DialogResult.OK) LoadTasks();
    }

    private void DeleteTask()
    {
        var id = SelectedTaskId();
        if (id == null) { SetStatus("Select a task to delete."); return; }
        var task = _repo.GetTask(id.Value);
        if (task == null) return;
        // The prompt states that the task's logs are deleted with it.
        if (MessageBox.Show($"Delete task '{task.Name}'?\n\nThis will also delete all logs for this task.",
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _repo.DeleteTask(task.Id);
        LoadTasks();
        // Set after LoadTasks, which would otherwise replace it with its own "Loaded" message.
        SetStatus($"Task '{task.Name}' deleted.");
    }

    private void RunTaskNow()
    {
        var id = SelectedTaskId();
        if (id == null) { SetStatus("Select a task to run."); return; }
        var task = _repo.GetTask(id.Value);
        if (task == null) return;
        // The menus reach here while a run still goes on; a second run would race the first.
        if (!_btnRunNow.Enabled) { SetStatus("A run is already in progress."); return; }

        // Disabling the button marks the run as in progress for both run paths until the
        // completion or error callback enables it again.
        _btnRunNow.Enabled = false;
        SetStatus($"Running '{task.Name}'...");

        // Created on the UI thread, so each progress message is posted back to that thread and
        // SetStatus can touch the label safely.
        var progress = new Progress<string>(msg => SetStatus(msg));

        // Started and not awaited: the handler returns at once and the window stays responsive
        // while files are copied.
        Task.Run(async () =>
        {
            try
            {
                // The worker uses its own Repository and connection manager; the manager is
                // disposed when the lambda ends.
                var repo = new Repository();
                using var uncManager = new UncConnectionManager();
                // default is passed for the second argument, so nothing in this form can stop the
                // run once it has started.
                var result = await new FileOperationService(repo, uncManager).ExecuteAsync(task, default, progress);
                // Control updates must happen on the UI thread, so completion work is sent back
                // through Invoke.
                Invoke(() =>
                {
                    _btnRunNow.Enabled = true;
                    LoadTasks();
                    SetStatus($"'{task.Name}': {result.Summary}");
                    // Only a Failed result gets the warning icon; every other status, partial
                    // success included, shows the information icon.
                    MessageBox.Show(result.Summary, $"Task '{task.Name}' Complete",
                        MessageBoxButtons.OK, result.Status == RunStatus.Failed ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                });
            }
            catch (Exception ex)
            {
                // The window was closed during the run: there is nothing left to report to.
                if (IsDisposed) return;
                Invoke(() =>
                {
                    _btnRunNow.Enabled = true;
                    SetStatus($"Error running '{task.Name}': {ex.Message}");
                    MessageBox.Show(ex.Message, "Task Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        });
    }

    private void CatchupRunTask()
    {
        var id = SelectedTaskId();
        if (id == null) { SetStatus("Select a task to run."); return; }
        var task = _repo.GetTask(id.Value);
        if (task == null) return;
        // Shares the Run Now guard, so a catch-up cannot start while either kind of run is going
        // on.
        if (!_btnRunNow.Enabled) { SetStatus("A run is already in progress."); return; }

        var days = AskCatchupDays(task.Name);
        if (days == null) return; // cancelled

        // Counts back from the current time: 7 days chosen at 14:00 gives files since 14:00 seven
        // days ago.
        var since = DateTime.Now.AddDays(-days.Value);
        _btnRunNow.Enabled = false;
        // The catch-up button is disabled as well, and both are enabled again on completion or
        // error.
        _btnCatchup.Enabled = false;
        SetStatus($"Catch-up running '{task.Name}' (files since {since:dd/MM/yyyy})...");

        var progress = new Progress<string>(msg => SetStatus(msg));
        Task.Run(async () =>
        {
            try
            {
                var repo = new Repository();
                using var uncManager = new UncConnectionManager();
                // sinceOverride makes the service copy files by this cutoff instead of by the
                // task's usual rule.
                var result = await new FileOperationService(repo, uncManager)
                    .ExecuteAsync(task, default, progress, sinceOverride: since);
                Invoke(() =>
                {
                    _btnRunNow.Enabled = true;
                    _btnCatchup.Enabled = true;
                    LoadTasks();
                    SetStatus($"'{task.Name}' catch-up: {result.Summary}");
                    MessageBox.Show(result.Summary, $"Catch-up Complete — '{task.Name}'",
                        MessageBoxButtons.OK, result.Status == RunStatus.Failed ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                });
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                Invoke(() =>
                {
                    _btnRunNow.Enabled = true;
                    _btnCatchup.Enabled = true;
                    SetStatus($"Error: {ex.Message}");
                    MessageBox.Show(ex.Message, "Catch-up Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        });
    }

    /// <summary>
    /// Builds a small modal dialog in code and returns the chosen number of days, or null when it
    /// is cancelled or closed.
    /// </summary>
    private int? AskCatchupDays(string taskName)
    {
        using var form = new Form
        {
            Text = "Catch-up Run",
            Size = new Size(380, 196),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Segoe UI", 9F),
            Icon = AppIcon.Get(),
        };
        var lblTask = new Label { Text = $"Task: {taskName}", Left = 16, Top = 16, Width = 340, ForeColor = Color.Gray, AutoSize = false };
        var lblDays = new Label { Text = "Copy files modified in the last:", Left = 16, Top = 42, AutoSize = true };
        // Days range from 1 to 3650 and start at 7, so a confirmed dialog always yields at least
        // one day.
        var num = new NumericUpDown { Left = 16, Top = 64, Width = 72, Minimum = 1, Maximum = 3650, Value = 7 };
        var lblUnit = new Label { Text = "days", Left = 96, Top = 67, AutoSize = true };
        var lblSince = new Label { Left = 16, Top = 92, Width = 340, AutoSize = false, ForeColor = Color.DimGray };
        // Shows the cutoff date for the current value so the user sees which files would be
        // included.
        var refreshSince = () =>
        {
            var since = DateTime.Now.AddDays(-(int)num.Value);
            lblSince.Text = $"Files modified on or after: {since:dd MMMM yyyy}";
        };
        num.ValueChanged += (_, _) => refreshSince();
        // Called once directly so the label has text before the value first changes.
        refreshSince();
        var btnOk = new Button { Text = "Run", DialogResult = DialogResult.OK, Width = 80 };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        // With right-to-left flow the first control added sits at the right edge, so Cancel ends
        // up rightmost with Run to its left.
        var pnl = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(6, 7, 6, 0), WrapContents = false };
        pnl.Controls.AddRange(new Control[] { btnCancel, btnOk });
        // Enter confirms and Escape cancels; both buttons close the dialog through their
        // DialogResult.
        form.AcceptButton = btnOk;
        form.CancelButton = btnCancel;
        form.Controls.AddRange(new Control[] { lblTask, lblDays, num, lblUnit, lblSince, pnl });
        // NumericUpDown.Value is decimal, so it is cast to int for the caller.
        return form.ShowDialog(this) == DialogResult.OK ? (int)num.Value : null;
    }

    private void ViewLogs()
    {
        var id = SelectedTaskId();
        // Passes the selected task ID, or null when no row is selected.
        using var form = new LogViewerForm(_repo, id);
        form.ShowDialog(this);
    }

    private void ClearAllLogs()
    {
        if (MessageBox.Show("Clear ALL log entries from the database?",
            "Confirm Clear Logs", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Asks for confirmation first, because this clears the logs of every task and not only the
        // selected one.
        _repo.ClearLogs();
        SetStatus("All logs cleared.");
    }

    private void OpenCredentials()
    {
        using var form = new CredentialManagerForm(_repo);
        form.ShowDialog(this);
    }

    private void OpenSettings()
    {
        using var form = new SettingsForm(_repo);
        form.ShowDialog(this);
        // Reloads whatever the dialog returned, since no OK check is made here.
        LoadTasks();
    }

    private void ShowAbout()
    {
        using var form = new AboutForm();
        form.ShowDialog(this);
    }

    private int? SelectedTaskId()
    {
        // With MultiSelect off, at most one row is selected, so the first selected row is the only
        // one.
        if (_grid.SelectedRows.Count == 0) return null;
        var val = _grid.SelectedRows[0].Cells["colId"].Value;
        // The ID cell holds the int written by LoadTasks; an empty cell gives null.
        return val == null ? null : (int)val;
    }

    private void SetStatus(string message)
    {
        // Called both directly and from Progress callbacks, which arrive on the UI thread, so the
        // label is only set there.
        _lblStatus.Text = message;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops both timers so no tick reloads tasks or polls the service after the form has
        // closed.
        _refreshTimer.Stop();
        _serviceTimer.Stop();
        base.OnFormClosed(e);
    }
}
