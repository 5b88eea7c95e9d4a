/*
 * Builds a tabbed modal dialog that edits one copy-or-move task: its name and operation, source
 * and destination paths with optional stored credentials, a conflict rule, a schedule, file
 * filters and retry and alert settings. The constructor builds every control, fills both
 * credential lists from the repository, then either loads an existing task into the controls or
 * applies defaults, and finally syncs the schedule controls and the next-run preview. Schedule,
 * conflict and credential choices are held as combo box indices, so index positions are the shared
 * contract between loading, saving and the schedule helpers. Saving validates the required fields,
 * writes the control values into a new or the existing task and inserts or updates it through the
 * repository. The Test Connection buttons check a path on a background thread with a 15-second
 * limit, and offer a cleanup-and-retry when the error text mentions 1219.
 */
using FenteVan.Core.Data;
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using FenteVan.UI.Helpers;

namespace FenteVan.UI.Forms;

/// <summary>Modal dialog for creating or editing a copy task.</summary>
public class TaskEditForm : Form
{
    private readonly Repository  _repo;
    /// <summary>
    /// Null means add mode. When set, OnSave writes the edits into this same object and calls
    /// UpdateTask instead of InsertTask.
    /// </summary>
    private readonly CopyTask?   _existing;

    /// <summary>
    /// Each control is created by a tab builder during InitializeComponent and is null until then,
    /// so any code that reads these fields must run after that call.
    /// </summary>
    private TextBox        _txtName         = null!;
    private RadioButton    _radCopy         = null!;
    private RadioButton    _radMove         = null!;
    private CheckBox       _chkEnabled      = null!;
    private TextBox        _txtSource       = null!;
    private ComboBox       _cmbSourceCred   = null!;
    private TextBox        _txtDest         = null!;
    private ComboBox       _cmbDestCred     = null!;
    private ComboBox       _cmbConflict     = null!;
    private ComboBox       _cmbScheduleType = null!;
    private NumericUpDown  _numInterval     = null!;
    private Label          _lblInterval     = null!;
    private DateTimePicker _dtpTime         = null!;
    private CheckedListBox _clbDays         = null!;
    private Label          _lblNextRun      = null!;
    private TextBox        _txtFilter       = null!;
    private CheckBox       _chkOnlyNew      = null!;
    private CheckBox       _chkEnableRetry  = null!;
    private NumericUpDown  _numRetryDelay   = null!;
    private NumericUpDown  _numMaxRetries   = null!;
    private CheckBox       _chkSendAlert    = null!;
    private RadioButton    _radFailAll      = null!;
    private RadioButton    _radFailAny      = null!;

    private bool IsEdit => _existing is not null;
    /// <summary>
    /// Snapshot of the repository's credentials taken once by LoadCredentials. Both combos list
    /// these names after a "(none)" entry, and selections are mapped back to ids through this list.
    /// </summary>
    private List<Credential>     _credentials = new();

    public TaskEditForm(Repository repo, CopyTask? existing)
    {
        // _existing must be assigned before InitializeComponent, because the window title reads
        // IsEdit.
        _repo     = repo;
        _existing = existing;

        InitializeComponent();
        Icon = AppIcon.Get();
        // Runs after the controls exist and before PopulateFromTask, since SetCredCombo needs both
        // the combo items and _credentials to select a stored credential.
        LoadCredentials();

        if (IsEdit)
            PopulateFromTask(_existing!);
        else
            SetDefaults();

        // SelectedIndexChanged fires only when the index actually changes. A new task, or a loaded
        // daily task, keeps index 3, so this call is what sets the interval visibility, label and
        // range in those cases.
        UpdateScheduleControls();
        UpdateNextRunLabel();
    }

    // ── Build ─────────────────────────────────────────────────────────────────

    private void InitializeComponent()
    {
        Text          = IsEdit ? "Edit Task" : "Add Task";
        Size          = new Size(640, 680);
        MinimumSize   = new Size(600, 640);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox   = false;
        StartPosition = FormStartPosition.CenterParent;
        Font          = new Font("Segoe UI", 9f);

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(10, 4) };
        tabs.TabPages.Add(BuildGeneralTab());
        tabs.TabPages.Add(BuildSourceTab());
        tabs.TabPages.Add(BuildDestinationTab());
        tabs.TabPages.Add(BuildScheduleTab());
        tabs.TabPages.Add(BuildFiltersTab());
        tabs.TabPages.Add(BuildErrorsTab());

        var btnSave   = new Button { Text = "Save",   Width = 86, Height = 28 }; // OnSave sets OK once valid
        var btnCancel = new Button { Text = "Cancel", Width = 86, Height = 28, DialogResult = DialogResult.Cancel };
        btnSave.Click += OnSave;
        AcceptButton  = btnSave;
        CancelButton  = btnCancel;

        // Button bar
        var bar = new FlowLayoutPanel
        {
            Dock          = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height        = 44,
            Padding       = new Padding(6, 7, 6, 0),
            WrapContents  = false
        };
        bar.Controls.AddRange(new Control[] { btnCancel, btnSave });

        Controls.Add(tabs);
        Controls.Add(bar);
    }

    // ── General tab ───────────────────────────────────────────────────────────

    private TabPage BuildGeneralTab()
    {
        var tp = new TabPage("General") { Padding = new Padding(12) };

        // Use a FlowLayoutPanel so controls and multiline helper text stack naturally
        // without fixed-pixel overlaps.
        var page = new FlowLayoutPanel
        {
            Dock           = DockStyle.Fill,
            FlowDirection  = FlowDirection.TopDown,
            WrapContents   = false,
            AutoScroll     = true,
            Padding        = new Padding(4),
        };

        page.Controls.Add(MakeLabel("Task Name:"));
        // MaxLength caps typed input at 100 characters; ValidateFields only checks that the name
        // is not blank.
        _txtName = new TextBox { Width = 500, MaxLength = 100 };
        page.Controls.Add(_txtName);

        page.Controls.Add(new Label { Height = 8 }); // spacer

        page.Controls.Add(MakeLabel("Operation:"));
        var opPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        // Both radio buttons sit in opPanel, so checking one unchecks the other. OnSave reads only
        // _radMove, and anything not Move is saved as Copy.
        _radCopy = new RadioButton { Text = "Copy (keep source files)", AutoSize = true, Checked = true };
        _radMove = new RadioButton { Text = "Move (delete source after transfer)", AutoSize = true };
        opPanel.Controls.AddRange(new Control[] { _radCopy, _radMove });
        page.Controls.Add(opPanel);

        page.Controls.Add(new Label { Height = 8 }); // spacer

        _chkEnabled = new CheckBox { Text = "Task is enabled", Checked = true, AutoSize = true };
        page.Controls.Add(_chkEnabled);

        tp.Controls.Add(page);
        return tp;
    }

    // ── Source tab ────────────────────────────────────────────────────────────

    private TabPage BuildSourceTab()
    {
        var tp = new TabPage("Source") { Padding = new Padding(12) };
        var page = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = true,
            Padding       = new Padding(4),
        };

        page.Controls.Add(MakeLabel(@"Source Path (local or UNC e.g. \\server\share\folder):"));
        var pathRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        _txtSource = new TextBox { Width = 440 };
        var browse = new Button { Text = "Browse...", Width = 80 };
        // The lambda captures the text box itself, so BrowseFolder starts from whatever path is
        // typed at click time.
        browse.Click += (_, _) => BrowseFolder(_txtSource);
        pathRow.Controls.AddRange(new Control[] { _txtSource, browse });
        page.Controls.Add(pathRow);

        page.Controls.Add(new Label { Height = 12 }); // spacer

        page.Controls.Add(MakeLabel("Credentials (if required for this path):"));
        // DropDownList allows only listed entries. The list is empty here and is filled afterwards
        // by LoadCredentials.
        _cmbSourceCred = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        page.Controls.Add(_cmbSourceCred);
        page.Controls.Add(MakeNote("Leave blank to use the service account identity."));

        var testBtn = new Button { Text = "Test Connection", Width = 140, Height = 26, FlatStyle = FlatStyle.System };
        // The path is read from the text box when the button is clicked, not when the tab is
        // built.
        testBtn.Click += (_, _) => TestConnectionAsync(_txtSource.Text, _cmbSourceCred);
        page.Controls.Add(testBtn);

        tp.Controls.Add(page);
        return tp;
    }

    // ── Destination tab ───────────────────────────────────────────────────────

    private TabPage BuildDestinationTab()
    {
        var tp = new TabPage("Destination") { Padding = new Padding(12) };
        var page = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = true,
            Padding       = new Padding(4),
        };

        page.Controls.Add(MakeLabel(@"Destination Path (local or UNC):"));
        var pathRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        _txtDest = new TextBox { Width = 440 };
        var browse = new Button { Text = "Browse...", Width = 80 };
        browse.Click += (_, _) => BrowseFolder(_txtDest);
        pathRow.Controls.AddRange(new Control[] { _txtDest, browse });
        page.Controls.Add(pathRow);

        page.Controls.Add(new Label { Height = 12 }); // spacer

        page.Controls.Add(MakeLabel("Credentials (if required for this path):"));
        _cmbDestCred = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        page.Controls.Add(_cmbDestCred);

        var testBtn = new Button { Text = "Test Connection", Width = 140, Height = 26, FlatStyle = FlatStyle.System };
        testBtn.Click += (_, _) => TestConnectionAsync(_txtDest.Text, _cmbDestCred);
        page.Controls.Add(testBtn);

        page.Controls.Add(new Label { Height = 12 }); // spacer

        page.Controls.Add(MakeLabel("If file already exists at destination:"));
        _cmbConflict = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        // The order Skip, Overwrite, Rename is mirrored by the index switches in PopulateFromTask
        // and OnSave, so all three must change together.
        _cmbConflict.Items.AddRange(new object[] { "Skip (default)", "Overwrite", "Rename with timestamp" });
        _cmbConflict.SelectedIndex = 0;
        page.Controls.Add(_cmbConflict);

        tp.Controls.Add(page);
        return tp;
    }

    // ── Schedule tab ──────────────────────────────────────────────────────────

    private TabPage BuildScheduleTab()
    {
        var tp   = new TabPage("Schedule") { Padding = new Padding(12) };
        var page = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = true,
            Padding       = new Padding(4),
        };

        page.Controls.Add(MakeLabel("Schedule type:"));
        _cmbScheduleType = new ComboBox { Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
        // Indices 0 to 4 in this order are relied on by UpdateScheduleControls,
        // BuildScheduleConfig, ValidateFields, PopulateFromTask and the handler below.
        _cmbScheduleType.Items.AddRange(new object[]
        {
            "Every N seconds", "Every N minutes", "Every N hours",
            "Daily at a specific time", "Weekly on specific days"
        });
        // Set before the handler is attached. The handler calls UpdateScheduleControls, which
        // touches _lblInterval and _numInterval, and those are not created until further down.
        _cmbScheduleType.SelectedIndex = 3;
        // Switching to seconds here also lifts the value to at least 30, so 5 minutes becomes 30
        // seconds. The constructor's own refresh leaves a loaded task's seconds as stored.
        _cmbScheduleType.SelectedIndexChanged += (_, _) =>
        {
            UpdateScheduleControls();
            if (_cmbScheduleType.SelectedIndex == 0) _numInterval.Value = Math.Max(30, _numInterval.Value);
            UpdateNextRunLabel();
        };
        page.Controls.Add(_cmbScheduleType);

        page.Controls.Add(new Label { Height = 8 }); // spacer

        var intervalRow = new FlowLayoutPanel { AutoSize = true };
        _lblInterval = new Label { Text = "Interval (minutes):", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        // Value is given in the initializer before ValueChanged is wired, so no next-run update
        // runs while _dtpTime is still null.
        _numInterval = new NumericUpDown { Width = 80, Minimum = 1, Maximum = 9999, Value = 30 };
        _numInterval.ValueChanged += (_, _) => UpdateNextRunLabel();
        intervalRow.Controls.AddRange(new Control[] { _lblInterval, _numInterval });
        page.Controls.Add(intervalRow);

        page.Controls.Add(MakeLabel("Time of day:"));
        // The date part is ignored; only Hour and Minute are read by BuildScheduleConfig. The
        // ValueChanged handler is attached after the initial value for the same reason as the
        // interval box.
        _dtpTime = new DateTimePicker
        {
            Format       = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown   = true,
            Width        = 100,
            Value        = DateTime.Today.AddHours(6), // default 06:00
        };
        _dtpTime.ValueChanged += (_, _) => UpdateNextRunLabel();
        page.Controls.Add(_dtpTime);

        page.Controls.Add(new Label { Height = 8 }); // spacer

        page.Controls.Add(MakeLabel("Run on days:"));
        _clbDays = new CheckedListBox { Width = 180, Height = 140, CheckOnClick = true };
        // Enum.GetValues yields Sunday through Saturday as 0 to 6, so a list index equals the
        // day's numeric value. For example, the item at index 1 is Monday, and the casts in
        // PopulateFromTask and BuildScheduleConfig rely on this.
        foreach (DayOfWeek d in Enum.GetValues<DayOfWeek>())
            _clbDays.Items.Add(d.ToString(), false);
        // ItemCheck fires before the checked state changes. BeginInvoke defers the label update
        // until after the change, so CheckedIndices already includes the toggled day. While
        // PopulateFromTask checks days there is no handle yet; the constructor updates the label.
        _clbDays.ItemCheck += (_, _) => { if (IsHandleCreated) BeginInvoke(UpdateNextRunLabel); };
        page.Controls.Add(_clbDays);

        page.Controls.Add(new Label { Height = 8 }); // spacer

        // Text is filled only by UpdateNextRunLabel, which leaves it empty when building or
        // computing the schedule throws.
        _lblNextRun = new Label
        {
            AutoSize  = true,
            ForeColor = Color.DarkBlue,
            Font      = new Font("Segoe UI", 9f, FontStyle.Italic),
        };
        page.Controls.Add(_lblNextRun);

        tp.Controls.Add(page);
        return tp;
    }

    // ── Filters tab ───────────────────────────────────────────────────────────

    private TabPage BuildFiltersTab()
    {
        var tp   = new TabPage("Filters") { Padding = new Padding(12) };
        var page = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = true,
            Padding       = new Padding(4),
        };

        page.Controls.Add(MakeLabel("File type filter (comma-separated patterns):"));
        _txtFilter = new TextBox { Width = 400 };
        page.Controls.Add(_txtFilter);
        page.Controls.Add(MakeNote("Examples: *.csv   or   *.csv, *.txt   or   Report_*.xlsx"));

        page.Controls.Add(new Label { Height = 12 }); // spacer

        // Starts checked, and SetDefaults checks it again for new tasks; a loaded task takes
        // OnlyNewFiles instead.
        _chkOnlyNew = new CheckBox { Text = "Only copy files modified since this task last ran successfully", AutoSize = true, Checked = true };
        page.Controls.Add(_chkOnlyNew);
        page.Controls.Add(MakeNote("When checked, files that already existed at the destination on the previous\nrun will not be re-copied unless they have been modified."));

        tp.Controls.Add(page);
        return tp;
    }

    // ── Errors tab ────────────────────────────────────────────────────────────

    private TabPage BuildErrorsTab()
    {
        var tp   = new TabPage("Errors") { Padding = new Padding(12) };
        var page = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = true,
            Padding       = new Padding(4),
        }; // FlowLayoutPanel provides natural vertical stacking

        // ── Retry on failure ─────────────────────────────────────────────────
        var retryRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        // Starts unchecked with the delay box disabled; the CheckedChanged handler wired at the
        // end of this method keeps the two in step.
        _chkEnableRetry   = new CheckBox { Text = "Retry task after", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        _numRetryDelay    = new NumericUpDown { Width = 60, Minimum = 1, Maximum = 1440, Value = 5, Enabled = false };
        var lblMinutes    = new Label { Text = "minutes if it fails", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        retryRow.Controls.AddRange(new Control[] { _chkEnableRetry, _numRetryDelay, lblMinutes });
        page.Controls.Add(retryRow);
        page.Controls.Add(MakeNote("The task will be re-run after the delay, in addition to its normal schedule."));

        page.Controls.Add(new Label { Height = 12 }); // spacer

        // ── Max retries ───────────────────────────────────────────────────────
        var maxRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var lblAfter = new Label { Text = "After", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        // The range is 1 to 100, and PopulateFromTask clamps stored values into it before
        // assigning.
        _numMaxRetries = new NumericUpDown { Width = 60, Minimum = 1, Maximum = 100, Value = 3 };
        var lblConsec = new Label { Text = "consecutive failures:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        maxRow.Controls.AddRange(new Control[] { lblAfter, _numMaxRetries, lblConsec });
        page.Controls.Add(maxRow);

        page.Controls.Add(new Label { Height = 4 }); // spacer

        // ── Email alert ───────────────────────────────────────────────────────
        _chkSendAlert = new CheckBox { Text = "Send email alert  (requires SMTP configured in Settings)", AutoSize = true, Margin = new Padding(16, 0, 0, 0) };
        page.Controls.Add(_chkSendAlert);

        page.Controls.Add(new Label { Height = 16 }); // spacer

        // ── Failure threshold ─────────────────────────────────────────────────
        page.Controls.Add(MakeLabel("Consider a run as \"failed\" if:"));
        // Both buttons are direct children of the same panel, so they are mutually exclusive.
        // BuildErrorConfig reads only _radFailAny, so "all failed" is the fallback.
        _radFailAll = new RadioButton { Text = "All files failed to copy/move  (default)",  AutoSize = true, Checked = true,  Margin = new Padding(12, 2, 0, 0) };
        _radFailAny = new RadioButton { Text = "Any file failed to copy/move",             AutoSize = true, Margin = new Padding(12, 2, 0, 0) };
        page.Controls.Add(_radFailAll);
        page.Controls.Add(_radFailAny);

        // Wired only after both controls exist. It only toggles Enabled: a disabled delay keeps
        // its value and is still saved by BuildErrorConfig.
        _chkEnableRetry.CheckedChanged += (_, _) => _numRetryDelay.Enabled = _chkEnableRetry.Checked;

        tp.Controls.Add(page);
        return tp;
    }

    // ── Data loading ──────────────────────────────────────────────────────────

    private void LoadCredentials()
    {
        // Both combos are rebuilt from this list with "(none)" at index 0, so the credential at
        // list position k sits at combo index k + 1.
        _credentials = _repo.GetAllCredentials();
        foreach (var cmb in new[] { _cmbSourceCred, _cmbDestCred })
        {
            cmb.Items.Clear();
            cmb.Items.Add("(none)");
            foreach (var c in _credentials)
                cmb.Items.Add(c.Name);
            // Every combo starts on "(none)", which SelectedCredId turns into a null credential
            // id.
            cmb.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Repeats the values the controls already get when built, so a new task starts as an enabled
    /// copy that skips conflicts and copies only new files.
    /// </summary>
    private void SetDefaults()
    {
        _cmbConflict.SelectedIndex = 0;
        _chkEnabled.Checked  = true;
        _chkOnlyNew.Checked  = true;
        _radCopy.Checked     = true;
    }

    /// <summary>
    /// The assignment order matters. The schedule type is set before the interval so the unit's
    /// range is in place first, and the error fields are clamped so out-of-range stored values
    /// cannot land in the boxes.
    /// </summary>
    private void PopulateFromTask(CopyTask t)
    {
        _txtName.Text    = t.Name;
        _radCopy.Checked = t.Operation == FileOperation.Copy;
        _radMove.Checked = t.Operation == FileOperation.Move;
        _chkEnabled.Checked = t.IsEnabled;
        _txtSource.Text  = t.SourcePath;
        _txtDest.Text    = t.DestinationPath;
        // A null filter shows as an empty box; OnSave turns an empty or blank box back into null.
        _txtFilter.Text  = t.FileFilter ?? "";
        _chkOnlyNew.Checked = t.OnlyNewFiles;

        SetCredCombo(_cmbSourceCred, t.SourceCredentialId);
        SetCredCombo(_cmbDestCred,   t.DestinationCredentialId);

        // Any rule other than Overwrite or RenameWithSuffix shows as Skip.
        _cmbConflict.SelectedIndex = t.ConflictRule switch
        {
            ConflictRule.Overwrite        => 1,
            ConflictRule.RenameWithSuffix => 2,
            _                             => 0,
        };

        var s = t.Schedule;
        // When the index changes, this fires SelectedIndexChanged, which sets the interval label,
        // visibility and range for the new unit before the stored interval is written below. An
        // unknown type falls back to the daily entry.
        _cmbScheduleType.SelectedIndex = s.Type switch
        {
            ScheduleType.EverySeconds => 0,
            ScheduleType.EveryMinutes => 1,
            ScheduleType.EveryHours   => 2,
            ScheduleType.DailyAt      => 3,
            ScheduleType.Weekly       => 4,
            _                        => 3,
        };
        // These run in order, so if several intervals are stored the last non-null one wins: hours
        // over minutes over seconds.
        if (s.IntervalSeconds  is { } sec) _numInterval.Value = sec;
        if (s.IntervalMinutes  is { } min) _numInterval.Value = min;
        if (s.IntervalHours    is { } hrs) _numInterval.Value = hrs;
        // For example, Hour 14 and Minute 30 give today at 14:30. A missing hour gives 6 and a
        // missing minute gives 0, so the default is 06:00.
        _dtpTime.Value = DateTime.Today.AddHours(s.Hour ?? 6).AddMinutes(s.Minute ?? 0);

        // A null day list leaves every day unchecked. ItemCheck does nothing here because the form
        // has no handle yet.
        if (s.Days is not null)
            for (int i = 0; i < _clbDays.Items.Count; i++)
                _clbDays.SetItemChecked(i, s.Days.Contains((DayOfWeek)i));

        // Error config
        var ec = t.ErrorConfig;
        _chkEnableRetry.Checked = ec.EnableRetry;
        // For example, a stored 0 becomes 1 and 2000 becomes 1440, matching the box's range.
        _numRetryDelay.Value    = Math.Max(1, Math.Min(1440, ec.RetryDelayMinutes));
        // Set directly because CheckedChanged fires only on a change; when EnableRetry is false
        // the checkbox stays unchecked and the handler never runs.
        _numRetryDelay.Enabled  = ec.EnableRetry;
        _numMaxRetries.Value    = Math.Max(1, Math.Min(100,  ec.MaxRetries));
        _chkSendAlert.Checked   = ec.SendAlertEmail;
        // A threshold matching neither value leaves both radio buttons unchecked, and
        // BuildErrorConfig then saves AllFilesFailed.
        _radFailAll.Checked     = ec.FailureThreshold == FailureThreshold.AllFilesFailed;
        _radFailAny.Checked     = ec.FailureThreshold == FailureThreshold.AnyFailed;
    }

    /// <summary>
    /// Maps a stored id to a combo index via the credential's name. For example, with credentials A
    /// (id 7) and B (id 9), the items are "(none)", "A" and "B", and id 9 selects index 2. A null
    /// id or an id no longer in the list selects "(none)".
    /// </summary>
    private void SetCredCombo(ComboBox cmb, int? credId)
    {
        if (credId is null) { cmb.SelectedIndex = 0; return; }
        var cred = _credentials.FirstOrDefault(c => c.Id == credId);
        if (cred is null) { cmb.SelectedIndex = 0; return; }
        var pos = cmb.Items.IndexOf(cred.Name);
        cmb.SelectedIndex = pos >= 0 ? pos : 0;
    }

    // ── Schedule helpers ──────────────────────────────────────────────────────

    private void UpdateScheduleControls()
    {
        // Also called from the constructor and from the schedule-type handler. An index of -1
        // falls to the hours label with every schedule control hidden.
        int type = _cmbScheduleType.SelectedIndex;
        _lblInterval.Visible = type is 0 or 1 or 2;
        _numInterval.Visible = type is 0 or 1 or 2;
        _lblInterval.Text    = type switch { 0 => "Interval (seconds):", 1 => "Interval (minutes):", _ => "Interval (hours):" };
        _dtpTime.Visible     = type is 3 or 4;
        _clbDays.Visible     = type == 4;

        // Raising Minimum or lowering Maximum past the current Value clamps Value automatically.
        if (type == 0) { _numInterval.Minimum = 10;  _numInterval.Maximum = 3600; }
        // Types 3 and 4 leave the previous range in place; the interval is hidden and not read for
        // them.
        if (type == 1) { _numInterval.Minimum = 1;   _numInterval.Maximum = 1440; }
        if (type == 2) { _numInterval.Minimum = 1;   _numInterval.Maximum = 168;  }
    }

    /// <summary>
    /// Called on every schedule-related change and once from the constructor. It builds a config
    /// from the current controls and asks it for the next run time.
    /// </summary>
    private void UpdateNextRunLabel()
    {
        try
        {
            var schedule = BuildScheduleConfig();
            var next     = schedule.ComputeNextRun();
            // For example, a next run of 5 March at 06:00 shows as "Next run: 05/03/yyyy 06:00",
            // with the year filled in. A null result shows the "unable to calculate" text.
            _lblNextRun.Text = next.HasValue
                ? $"Next run: {next.Value:dd/MM/yyyy HH:mm}"
                : "Next run: unable to calculate";
        }
        catch { _lblNextRun.Text = ""; }
    }

    /// <summary>
    /// Only the fields that matter for the chosen type are set. For example, index 1 with the box
    /// at 15 gives EveryMinutes with IntervalMinutes 15, and the other intervals stay null. Index
    /// -1 falls back to ScheduleConfig.Default().
    /// </summary>
    private ScheduleConfig BuildScheduleConfig()
    {
        int type = _cmbScheduleType.SelectedIndex;
        return type switch
        {
            0 => new ScheduleConfig { Type = ScheduleType.EverySeconds, IntervalSeconds = (int)_numInterval.Value },
            1 => new ScheduleConfig { Type = ScheduleType.EveryMinutes, IntervalMinutes = (int)_numInterval.Value },
            2 => new ScheduleConfig { Type = ScheduleType.EveryHours,   IntervalHours   = (int)_numInterval.Value },
            3 => new ScheduleConfig { Type = ScheduleType.DailyAt,      Hour = _dtpTime.Value.Hour, Minute = _dtpTime.Value.Minute },
            4 => new ScheduleConfig
            {
                Type   = ScheduleType.Weekly,
                Hour   = _dtpTime.Value.Hour,
                Minute = _dtpTime.Value.Minute,
                Days   = _clbDays.CheckedIndices.Cast<int>().Select(i => (DayOfWeek)i).ToList()
            },
            _ => ScheduleConfig.Default()
        };
    }

    /// <summary>
    /// Creates a fresh config from the Errors tab on each save. The delay is copied even when retry
    /// is off.
    /// </summary>
    private ErrorConfig BuildErrorConfig() => new()
    {
        EnableRetry          = _chkEnableRetry.Checked,
        RetryDelayMinutes    = (int)_numRetryDelay.Value,
        MaxRetries           = (int)_numMaxRetries.Value,
        SendAlertEmail       = _chkSendAlert.Checked,
        FailureThreshold     = _radFailAny.Checked ? FailureThreshold.AnyFailed : FailureThreshold.AllFilesFailed,
    };

    // ── Save ──────────────────────────────────────────────────────────────────

    private void OnSave(object? sender, EventArgs e)
    {
        // On a validation failure the dialog stays open, because the Save button has no
        // DialogResult of its own.
        if (!ValidateFields()) return;

        // An edit mutates the caller's existing object in place; CreatedAt is set only for a new
        // task, in UTC like UpdatedAt.
        var task = _existing ?? new CopyTask { CreatedAt = DateTime.UtcNow };
        task.Name                  = _txtName.Text.Trim();
        task.Operation             = _radMove.Checked ? FileOperation.Move : FileOperation.Copy;
        task.IsEnabled             = _chkEnabled.Checked;
        // Trailing backslashes are removed, so "\\server\share\" is saved as "\\server\share".
        task.SourcePath            = _txtSource.Text.Trim().TrimEnd('\\');
        task.DestinationPath       = _txtDest.Text.Trim().TrimEnd('\\');
        // Index 0 ("(none)") is saved as a null id.
        task.SourceCredentialId    = SelectedCredId(_cmbSourceCred);
        task.DestinationCredentialId = SelectedCredId(_cmbDestCred);
        task.ConflictRule          = _cmbConflict.SelectedIndex switch
        {
            1 => ConflictRule.Overwrite,
            2 => ConflictRule.RenameWithSuffix,
            _ => ConflictRule.Skip,
        };
        // Blank filter text is stored as null; otherwise the text is saved trimmed, exactly as
        // typed.
        task.FileFilter     = string.IsNullOrWhiteSpace(_txtFilter.Text) ? null : _txtFilter.Text.Trim();
        task.OnlyNewFiles   = _chkOnlyNew.Checked;
        // A fresh schedule is built from the controls, so fields from a previous schedule type are
        // not carried over.
        task.Schedule       = BuildScheduleConfig();
        task.ErrorConfig    = BuildErrorConfig();
        task.UpdatedAt      = DateTime.UtcNow;

        // The repository call comes before DialogResult is set. If it throws, the dialog stays
        // open.
        if (IsEdit)
            _repo.UpdateTask(task);
        else
            _repo.InsertTask(task);

        // Setting OK lets the opener tell a save apart from a cancel.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, so the user sees one warning at a
    /// time.
    /// </summary>
    private bool ValidateFields()
    {
        if (string.IsNullOrWhiteSpace(_txtName.Text))
        { Warn("Task name is required."); return false; }
        if (string.IsNullOrWhiteSpace(_txtSource.Text))
        { Warn("Source path is required."); return false; }
        if (string.IsNullOrWhiteSpace(_txtDest.Text))
        { Warn("Destination path is required."); return false; }
        // Only the weekly type needs days; daily and interval types ignore the list.
        if (_cmbScheduleType.SelectedIndex == 4 && _clbDays.CheckedItems.Count == 0)
        { Warn("Please select at least one day for the weekly schedule."); return false; }
        return true;
    }

    /// <summary>
    /// Shows a modal warning box; callers return false right after.
    /// </summary>
    private void Warn(string msg) =>
        MessageBox.Show(msg, "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// The reverse of SetCredCombo. The selected name is looked up in _credentials and its id is
    /// returned, while index 0 or no selection gives null.
    /// </summary>
    private int? SelectedCredId(ComboBox cmb)
    {
        if (cmb.SelectedIndex <= 0) return null;
        var name = cmb.SelectedItem?.ToString();
        return _credentials.FirstOrDefault(c => c.Name == name)?.Id;
    }

    // ── Test connection ───────────────────────────────────────────────────────

    private async void TestConnectionAsync(string path, ComboBox credCombo)
    {
        // A blank path gets a prompt and no test.
        if (string.IsNullOrWhiteSpace(path))
        {
            MessageBox.Show("Enter a path first.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The credential is resolved from the combo's current selection, and "(none)" passes a
        // null credential to the test.
        var credId = SelectedCredId(credCombo);
        var cred   = credId.HasValue ? _credentials.FirstOrDefault(c => c.Id == credId.Value) : null;

        // Trim trailing backslash: \\server\share\ → \\server\share
        var trimmedPath = path.Trim().TrimEnd('\\');

        // The wait cursor is restored in finally, so it resets on success, on timeout and on any
        // other exception.
        Cursor = Cursors.WaitCursor;
        string? error;
        try
        {
            // The test runs on a pool thread so the dialog stays responsive. WaitAsync only stops
            // waiting after 15 seconds; it does not stop the background test, which keeps running.
            // A null result is treated as success.
            var task = Task.Run(() => UncConnectionManager.TestConnection(trimmedPath, cred));
            error = await task.WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch (TimeoutException)
        {
            Cursor = Cursors.Default;
            MessageBox.Show(
                "Connection test timed out after 15 seconds.\n" +
                "The server may be unreachable or the path may be incorrect.",
                "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            MessageBox.Show($"Unexpected error during test:\n{ex.Message}",
                "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { Cursor = Cursors.Default; }

        // Reached only when the test finished within the time limit.
        if (error is null)
        {
            MessageBox.Show($"Successfully connected to:\n{trimmedPath}",
                "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Error 1219: Windows has a conflicting session to the same server.
        // Offer to try removing the conflicting session and reconnecting.
        if (error.Contains("1219"))
        {
            // The 1219 case is detected by a substring match on the returned error text, and all
            // further messages for it come from Handle1219Async.
            await Handle1219Async(trimmedPath, cred);
            return;
        }

        // Any other error text is shown exactly as returned by the test.
        MessageBox.Show($"Connection failed:\n\n{error}",
            "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Asks before acting. On Yes, it clears the session on a pool thread, waits 1.5 seconds, then
    /// retests with the same 15-second limit and shows either success or the cleanup log with
    /// manual steps.
    /// </summary>
    private async Task Handle1219Async(string path, Credential? cred)
    {
        // Work out the server portion for the message
        var unc = UncConnectionManager.ExtractServerShare(path);
        // Used only for the message. If ExtractServerShare returned "\\srv\share", trimming and
        // splitting gives "srv", shown as "\\srv"; a null result shows the whole path.
        var server = unc != null ? @"\\" + unc.TrimStart('\\').Split('\\')[0] : path;

        var answer = MessageBox.Show(
            $"Windows has a conflicting SMB session to '{server}' that is blocking " +
            $"authentication as a different user (Win32 error 1219).\n\n" +
            $"This usually happens when Windows has auto-connected to the server, or a " +
            $"previous session was not properly closed.\n\n" +
            $"Would you like FenteVan to attempt to remove the conflicting connection?",
            "Conflicting Connection — Try to Fix?",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

        // Any answer other than Yes leaves the session untouched.
        if (answer != DialogResult.Yes) return;

        Cursor = Cursors.WaitCursor;
        List<string> log;
        try
        {
            // The cleanup's log lines are kept and shown only if the retry still fails.
            log = await Task.Run(() => UncConnectionManager.TryClearConflictingSession(path));

            // Give Windows a moment to settle after disconnection
            await Task.Delay(1500);

            // Retry the connection
            var retryTask = Task.Run(() => UncConnectionManager.TestConnection(path, cred));
            // The same time limit as the first test; a timeout here lands in the TimeoutException
            // handler below.
            var retryError = await retryTask.WaitAsync(TimeSpan.FromSeconds(15));

            // A null result again means the connection succeeded.
            if (retryError is null)
            {
                MessageBox.Show(
                    $"Conflicting connection removed successfully.\n\nConnected to:\n{path}",
                    "Fixed — Test Connection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Still failing — show the full log and helpful advice
            var logText = string.Join("\n", log);
            // The log lines are joined one per line ahead of the manual instructions.
            MessageBox.Show(
                $"Could not automatically resolve the conflicting connection.\n\n" +
                $"Steps attempted:\n{logText}\n\n" +
                $"To resolve manually, open an elevated Command Prompt and run:\n\n" +
                $"    net use * /delete\n\n" +
                $"If that does not help, restart the Workstation service:\n\n" +
                $"    net stop workstation /y\n" +
                $"    net start workstation\n\n" +
                $"Note: this will briefly disconnect all network shares on this machine.",
                "Could Not Resolve (Error 1219)",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (TimeoutException)
        {
            // Reached when the retry does not finish within 15 seconds. The cursor is reset by the
            // finally block.
            MessageBox.Show(
                "Connection timed out during retry after cleanup.",
                "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    // ── Misc helpers ──────────────────────────────────────────────────────────

    private static void BrowseFolder(TextBox target)
    {
        // The dialog is disposed when the method exits. A non-blank box pre-selects that folder as
        // the starting point.
        using var dlg = new FolderBrowserDialog { Description = "Select folder" };
        if (!string.IsNullOrWhiteSpace(target.Text))
            dlg.SelectedPath = target.Text;
        if (dlg.ShowDialog() == DialogResult.OK)
            target.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Top margin of 6 and bottom of 2 keep each caption close to the control below it in the
    /// top-down panels.
    /// </summary>
    private static Label MakeLabel(string text) => new()
    {
        Text    = text,
        AutoSize= true,
        Margin  = new Padding(0, 6, 0, 2)
    };

    /// <summary>
    /// Gray 8-point helper text; AutoSize lets multi-line notes grow without overlapping the next
    /// control.
    /// </summary>
    private static Label MakeNote(string text) => new()
    {
        Text      = text,
        AutoSize  = true,
        ForeColor = Color.Gray,
        Font      = new Font("Segoe UI", 8f)
    };
}
