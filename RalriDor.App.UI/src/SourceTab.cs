/*
 * Edits the source-connection part of a shared AppConfig and writes it back through ConfigStore.
 * The constructor builds a fixed two-column form and two alternative field panels, one for
 * single-database scope and one for multi-database scope. It then loads the current values into
 * the controls and only after that wires the event handlers. Save copies every control back into
 * the config and writes it. Test saves first, then opens a source with PipelineRunner from a
 * freshly loaded copy and reports the outcome in the status label.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalriDor.Core.Configuration;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.App.UI;

public sealed class SourceTab : UserControl
{
    /// <summary>
    /// Used by SaveAsync to write the config and by TestAsync to reload it.
    /// </summary>
    private readonly RalriDor.Core.Configuration.ConfigStore _store;
    /// <summary>
    /// SaveAsync writes into this passed-in object itself, not into a copy.
    /// </summary>
    private readonly AppConfig _config;

    // Inputs
    private readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly ComboBox _dbType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _host = new() { Width = 300 };
    private readonly Label _hostHint = NewHint("Examples: localhost  •  localhost\\SQLEXPRESS  •  10.0.0.5,1433");
    /// <summary>
    /// BindFromConfig shows a stored port of 0 as 1433. A stored value outside 0–65535 makes the
    /// Value setter throw.
    /// </summary>
    private readonly NumericUpDown _port = new() { Minimum = 0, Maximum = 65535, Value = 1433, Width = 100 };
    private readonly Label _portHint = NewHint("Ignored for host\\instance");
    private readonly ComboBox _authMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly Label _lblUser = new() { Text = "Username", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _user = new() { Width = 300 };
    private readonly Label _lblPassword = new() { Text = "Password", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _password = new() { Width = 300, UseSystemPasswordChar = true };
    /// <summary>
    /// The two scope buttons share scopeCell and the two multi-DB buttons share multiCell. Windows
    /// Forms groups radio buttons by parent, so each pair is exclusive without affecting the other.
    /// </summary>
    private readonly RadioButton _scopeSingle = new() { Text = "Sync all tables of one schema in one database (default)", AutoSize = true, Checked = true };
    private readonly RadioButton _scopeAll = new() { Text = "Sync multiple databases, schemas and tables", AutoSize = true };
    private readonly RadioButton _mergeMode = new() { Text = "Merge all source tables based on name", AutoSize = true, Checked = true };
    private readonly Label _mergeHint = NewHint("Tables with the same name are merged into one target table. Source DB and schema are added as columns.");
    private readonly RadioButton _separateMode = new() { Text = "Create separate tables for each source DB", AutoSize = true };
    private readonly Label _separateHint = NewHint("Source DB and schema are prepended to the table name.");
    private readonly Label _lblDbName = new() { Text = "Database name", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _dbName = new() { Width = 300 };
    private readonly Label _lblSchema = new() { Text = "Schema name", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _schema = new() { Width = 300 };
    private readonly Label _lblDbKeywords = new() { Text = "DB include keywords", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _dbKeywords = new() { Width = 300 };
    private readonly Label _lblSchemaKeywords = new() { Text = "Schema include keywords", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _schemaKeywords = new() { Width = 300 };
    private readonly Label _lblTableKeywords = new() { Text = "Table include keywords", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _tableKeywords = new() { Width = 300 };
    private readonly Label _keywordsHint = NewHint("Optional: leave blank to sync all databases, schemas and tables. Add a comma separated list of keywords to sync only databases, schemas or tables with these keywords in their name (case insensitive).");
    private readonly Button _test = new() { Text = "Test connection", Width = 160 };
    private readonly Button _save = new() { Text = "Save", Width = 100 };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(700, 0) };
    /// <summary>
    /// Shown only while Windows authentication is selected; ApplyAuthVisibility toggles it.
    /// </summary>
    private readonly Label _winAuthHint = new()
    {
        AutoSize = true,
        MaximumSize = new Size(640, 0),
        ForeColor = Color.DarkOrange,
        Padding = new Padding(12, 4, 12, 12),
        Text = "Windows Authentication notes:\r\n" +
               "  • Test connection and Sync now (from this window) run as YOUR Windows user — they work as long as you can connect via SSMS.\r\n" +
               "  • Scheduled syncs run as the RalriDor Windows Service account (LocalSystem by default), which usually has no SQL access. To make scheduled syncs work with Windows Auth, change the service log-on account via services.msc → RalriDor → Properties → Log On → 'This account' → your Windows user → Restart. Alternatively, switch to SQL Server Authentication above for production scheduled syncs.",
    };

    /// <summary>
    /// These texts are the combo items themselves, and IsWindowsAuthSelected compares the selection
    /// against WindowsAuthLabel, so the item and the check stay in step.
    /// </summary>
    private const string SqlAuthLabel = "SQL Server Authentication (username + password)";
    private const string WindowsAuthLabel = "Windows Authentication (integrated)";

    /// <summary>
    /// The scrolling container; SaveAsync and TestAsync call ScrollControlIntoView on it so the
    /// status line is visible.
    /// </summary>
    private readonly FlowLayoutPanel _root;
    private readonly TableLayoutPanel _form;
    private readonly TableLayoutPanel _singleScopePanel;
    private readonly TableLayoutPanel _allScopePanel;

    /// <summary>
    /// Height 0 in MaximumSize leaves height free, so the text wraps at 500 px and grows downward.
    /// </summary>
    private static Label NewHint(string text) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(500, 0),
        ForeColor = Color.Gray,
        Text = text,
    };

    public SourceTab(RalriDor.Core.Configuration.ConfigStore store, AppConfig config)
    {
        _store = store;
        _config = config;

        // These item strings are also the values stored in the config. BindFromConfig and
        // SaveAsync match them by exact text, so renaming an item changes what is saved and
        // matched.
        _type.Items.AddRange(new object[] { "Adsolut", "Expert/M", "Other" });
        _dbType.Items.AddRange(new object[] { "SQL Server", "ODBC" });
        _authMode.Items.AddRange(new object[] { SqlAuthLabel, WindowsAuthLabel });

        // The label column is fixed at 160 px, the same as in NewFieldPanel, so labels in the form
        // and both scope panels line up.
        _form = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0),
        };
        _form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        _form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Top-down flow places each hint directly beneath its input inside a single table cell.
        var serverCell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        serverCell.Controls.Add(_host);
        serverCell.Controls.Add(_hostHint);
        var portCell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        portCell.Controls.Add(_port);
        portCell.Controls.Add(_portHint);
        var scopeCell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        scopeCell.Controls.Add(_scopeSingle);
        scopeCell.Controls.Add(_scopeAll);

        // With two columns the table fills cells left to right, so each AddRow call must add
        // exactly one label and one control to keep the pairs aligned.
        AddRow("Database type", _dbType);
        AddRow("Server", serverCell);
        AddRow("Port", portCell);
        AddRow("Authentication", _authMode);
        // These rows use label fields rather than text so ApplyAuthVisibility can hide each label
        // together with its box.
        AddRow(_lblUser, _user);
        AddRow(_lblPassword, _password);
        AddRow("Sync scope", scopeCell);

        // ----- Single-DB scope panel -----
        _singleScopePanel = NewFieldPanel();
        AddRowTo(_singleScopePanel, _lblDbName, _dbName);
        AddRowTo(_singleScopePanel, _lblSchema, _schema);

        // ----- All-DBs scope panel -----
        _allScopePanel = NewFieldPanel();
        var multiCell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        multiCell.Controls.Add(_mergeMode);
        multiCell.Controls.Add(_mergeHint);
        multiCell.Controls.Add(_separateMode);
        multiCell.Controls.Add(_separateHint);
        AddRowTo(_allScopePanel, new Label { Text = "Multi-DB mode", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, multiCell);
        AddRowTo(_allScopePanel, _lblDbKeywords, _dbKeywords);
        AddRowTo(_allScopePanel, _lblSchemaKeywords, _schemaKeywords);
        AddRowTo(_allScopePanel, _lblTableKeywords, _tableKeywords);
        // The empty label fills the label column so the hint lands in the value column under the
        // keyword boxes.
        AddRowTo(_allScopePanel, new Label(), _keywordsHint);

        var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 6, 0, 0) };
        btns.Controls.Add(_test);
        btns.Controls.Add(_save);

        // Top-down flow without wrapping keeps one column, and AutoScroll adds a scrollbar when
        // the tab is shorter than its content.
        _root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        _root.Controls.Add(_form);
        _root.Controls.Add(_singleScopePanel);
        _root.Controls.Add(_allScopePanel);
        _root.Controls.Add(btns);
        _root.Controls.Add(_status);
        _root.Controls.Add(_winAuthHint);
        Controls.Add(_root);

        // Binding comes first so both visibility methods read the loaded auth and scope
        // selections.
        BindFromConfig();
        ApplyAuthVisibility();
        ApplyScopeVisibility();

        // Handlers are attached after binding, so setting the selections during load does not run
        // OnTypeChanged or overwrite the saved database type and name.
        _type.SelectedIndexChanged += (_, _) => OnTypeChanged();
        _authMode.SelectedIndexChanged += (_, _) => ApplyAuthVisibility();
        _scopeSingle.CheckedChanged += (_, _) => ApplyScopeVisibility();
        _scopeAll.CheckedChanged += (_, _) => ApplyScopeVisibility();
        _save.Click += async (_, _) => await SaveAsync();
        _test.Click += async (_, _) => await TestAsync();
    }

    /// <summary>
    /// The 6 px top padding moves the label text down toward the middle of the taller input beside
    /// it.
    /// </summary>
    private void AddRow(string label, Control control)
    {
        _form.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        _form.Controls.Add(control);
    }

    /// <summary>
    /// Mirrors the column layout of _form so rows in the scope panels align with the main form.
    /// </summary>
    private static TableLayoutPanel NewFieldPanel()
    {
        var panel = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        return panel;
    }

    private static void AddRowTo(TableLayoutPanel panel, Control label, Control control)
    {
        panel.Controls.Add(label);
        panel.Controls.Add(control);
    }

    /// <summary>
    /// The overload for label controls kept in fields so they can be hidden later.
    /// </summary>
    private void AddRow(Control label, Control control)
    {
        _form.Controls.Add(label);
        _form.Controls.Add(control);
    }

    private void BindFromConfig()
    {
        // The match is case-sensitive, and an unknown or null stored type selects "Other". For
        // example, a stored "Custom" shows as "Other".
        _type.SelectedItem = _type.Items.Cast<string>().FirstOrDefault(t => t == _config.Source.Type) ?? "Other";
        _dbType.SelectedItem = _config.Source.DbType;
        _host.Text = _config.Source.Hostname;
        // A stored 0 is treated as unset and shown as 1433, while any other value, such as 5432,
        // is shown as is.
        _port.Value = _config.Source.Port == 0 ? 1433 : _config.Source.Port;
        // Any mode other than the three spellings IsWindowsAuth accepts, including null, shows SQL
        // authentication.
        _authMode.SelectedItem = IsWindowsAuth(_config.Source.AuthMode) ? WindowsAuthLabel : SqlAuthLabel;
        _user.Text = _config.Source.Username;
        _password.Text = _config.Source.Password;
        _dbName.Text = _config.Source.DbName;
        // An empty or null schema is shown as "dbo", so saving without edits stores "dbo".
        _schema.Text = string.IsNullOrEmpty(_config.Source.SchemaName) ? "dbo" : _config.Source.SchemaName;

        bool all = SyncModes.IsAll(_config.Source.SyncMode);
        // Both buttons are set explicitly so exactly one in each pair ends up checked whatever was
        // selected before.
        _scopeAll.Checked = all;
        _scopeSingle.Checked = !all;

        bool merge = MultiDbStrategies.IsMerge(_config.Source.MultiDbStrategy);
        _mergeMode.Checked = merge;
        _separateMode.Checked = !merge;

        _dbKeywords.Text = _config.Source.DbIncludeKeywords;
        _schemaKeywords.Text = _config.Source.SchemaIncludeKeywords;
        _tableKeywords.Text = _config.Source.TableIncludeKeywords;
    }

    /// <summary>
    /// A null selection gives false, so no selection counts as SQL authentication.
    /// </summary>
    private bool IsWindowsAuthSelected => string.Equals(_authMode.SelectedItem as string, WindowsAuthLabel);

    /// <summary>
    /// Exactly one scope panel is visible at a time, and the flow panel skips hidden controls, so
    /// the hidden panel takes no space.
    /// </summary>
    private void ApplyScopeVisibility()
    {
        bool allScope = _scopeAll.Checked;
        _singleScopePanel.Visible = !allScope;
        _allScopePanel.Visible = allScope;
    }

    private void ApplyAuthVisibility()
    {
        bool winAuth = IsWindowsAuthSelected;
        // The chained assignment hides or shows each label together with its input.
        _lblUser.Visible = _user.Visible = !winAuth;
        _lblPassword.Visible = _password.Visible = !winAuth;
        _winAuthHint.Visible = winAuth;
    }

    /// <summary>
    /// Only the two named types apply presets. Each preset forces SQL Server and fills only fields
    /// that are blank, so typed values survive. For example, a database name "X" stays "X". "Other"
    /// changes nothing.
    /// </summary>
    private void OnTypeChanged()
    {
        var selected = _type.SelectedItem as string;
        if (selected == "Adsolut")
        {
            _dbType.SelectedItem = "SQL Server";
            if (string.IsNullOrWhiteSpace(_dbName.Text)) _dbName.Text = "ADSOLUT_DB";
            if (string.IsNullOrWhiteSpace(_schema.Text)) _schema.Text = "dbo";
        }
        else if (selected == "Expert/M")
        {
            _dbType.SelectedItem = "SQL Server";
            if (string.IsNullOrWhiteSpace(_schema.Text)) _schema.Text = "dbo";
        }
    }

    /// <summary>
    /// Runs synchronously on the UI thread, because the only await is on an already completed task.
    /// </summary>
    private async Task SaveAsync()
    {
        // A null selection falls back to the same defaults BindFromConfig uses.
        _config.Source.Type = _type.SelectedItem as string ?? "Other";
        _config.Source.DbType = _dbType.SelectedItem as string ?? "SQL Server";
        _config.Source.Hostname = _host.Text.Trim();
        _config.Source.Port = (int)_port.Value;
        // Always writes the canonical "WindowsAuth" or "SqlAuth", so the other spellings accepted
        // on load are normalised on the first save.
        _config.Source.AuthMode = IsWindowsAuthSelected ? "WindowsAuth" : "SqlAuth";
        // Under Windows authentication the stored username and password are blanked, so no SQL
        // credentials remain in the config.
        if (IsWindowsAuthSelected)
        {
            _config.Source.Username = "";
            _config.Source.Password = "";
        }
        else
        {
            _config.Source.Username = _user.Text.Trim();
            // The username is trimmed but the password is not, so leading or trailing spaces in a
            // password are kept.
            _config.Source.Password = _password.Text;
        }
        // The database name and schema are saved even in "all" scope; values in the hidden panel
        // are kept rather than cleared.
        _config.Source.DbName = _dbName.Text.Trim();
        _config.Source.SchemaName = _schema.Text.Trim();
        _config.Source.SyncMode = _scopeAll.Checked ? "all" : "single";
        _config.Source.MultiDbStrategy = _mergeMode.Checked ? "merge" : "separate";
        _config.Source.DbIncludeKeywords = _dbKeywords.Text.Trim();
        _config.Source.SchemaIncludeKeywords = _schemaKeywords.Text.Trim();
        _config.Source.TableIncludeKeywords = _tableKeywords.Text.Trim();
        _store.Save(_config);
        _status.Text = "Saved.";
        _root.ScrollControlIntoView(_status);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Testing always saves first, so whatever is in the form is written even if Save was never
    /// clicked.
    /// </summary>
    private async Task TestAsync()
    {
        await SaveAsync();
        // Uses the values SaveAsync just wrote; for SQL auth that is the trimmed username.
        var authDesc = IsWindowsAuthSelected ? "Windows Auth" : $"SQL Auth as {_config.Source.Username}";
        _status.Text = $"Testing {_config.Source.Hostname} / {_config.Source.DbName} ({authDesc}) ...";
        // The test connects with the copy returned by LoadDecrypted, not with the in-memory
        // _config.
        var cfg = _store.LoadDecrypted();
        try
        {
            // BuildSource is inside the try, so failures while constructing the source are
            // reported the same way as connection failures.
            var source = PipelineRunner.BuildSource(cfg.Source);
            // CancellationToken.None means the test cannot be cancelled from this tab.
            await source.TestConnectionAsync(CancellationToken.None);
            _status.Text = "Connection OK";
        }
        catch (Exception ex)
        {
            // Shows the exception type name before the message, for example "Connection FAILED:
            // TimeoutException: …".
            _status.Text = $"Connection FAILED: {ex.GetType().Name}: {ex.Message}";
        }
        // Outside the try, so the status is scrolled into view on both success and failure.
        _root.ScrollControlIntoView(_status);
    }

    /// <summary>
    /// Null or any other text gives false; the comparison ignores case, so "windows" also counts.
    /// </summary>
    private static bool IsWindowsAuth(string? mode) =>
        string.Equals(mode, "WindowsAuth", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mode, "Windows", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mode, "Integrated", StringComparison.OrdinalIgnoreCase);
}
