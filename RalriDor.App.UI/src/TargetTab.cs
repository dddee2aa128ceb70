/*
 * Edits the target connection settings held in a shared AppConfig and switches the visible fields
 * between a host-based Postgres form and a BigQuery form with region and key. The constructor lays
 * out label and control pairs in a two-column table, copies config values into the controls, then
 * wires the events. Save writes the controls back into that same config object and persists it
 * through ConfigStore. Test saves first, then reloads a decrypted copy from the store and builds a
 * pipeline target to try a connection, reporting each outcome in the status label.
 */
using RalriDor.Core.Configuration;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.App.UI;

public sealed class TargetTab : UserControl
{
    private readonly ConfigStore _store;
    private readonly AppConfig _config;

    private readonly Label _lblDbType = MakeLabel("Target type");
    private readonly ComboBox _dbType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly Label _lblHost = MakeLabel("Hostname");
    private readonly TextBox _host = new() { Width = 300 };
    private readonly Label _lblPort = MakeLabel("Port");
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Value = 5432, Width = 100 };
    private readonly Label _lblUser = MakeLabel("Username");
    private readonly TextBox _user = new() { Width = 300 };
    private readonly Label _lblPassword = MakeLabel("Password");
    private readonly TextBox _password = new() { Width = 300, UseSystemPasswordChar = true };
    private readonly Label _lblSslMode = MakeLabel("SSL mode");
    private readonly ComboBox _sslMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly Label _lblRegion = MakeLabel("Region");
    private readonly TextBox _region = new() { Width = 200 };
    private readonly Label _lblKey = MakeLabel("Service-account key (JSON)");
    private readonly TextBox _key = new()
    {
        Width = 480,
        Height = 140,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Font = new System.Drawing.Font("Consolas", 9f),
        WordWrap = false,
        Anchor = AnchorStyles.Left | AnchorStyles.Top
    };
    private readonly Label _lblDbName = MakeLabel("Database name");
    private readonly TextBox _dbName = new() { Width = 300 };
    private readonly Label _lblSchema = MakeLabel("Schema name");
    /// <summary>
    /// Caps the typed schema name at the identifier length limit NameSanitizer exposes.
    /// </summary>
    private readonly TextBox _schema = new() { Width = 300, MaxLength = NameSanitizer.MaxIdentifierLength };
    private readonly Label _lblTablePrefix = MakeLabel("Table name prefix");
    private readonly TextBox _tablePrefix = new() { Width = 300, MaxLength = 32 };
    private readonly Button _test = new() { Text = "Test connection", Width = 160 };
    private readonly Button _save = new() { Text = "Save", Width = 100 };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(700, 0) };
    private TableLayoutPanel _form;

    public TargetTab(ConfigStore store, AppConfig config)
    {
        _store = store;
        _config = config;

        // These exact strings are what IsBigQuery compares against and what SaveAsync stores as
        // DbType, so renaming an item changes the saved value.
        _dbType.Items.AddRange(new object[] { "Postgres", "Bigquery" });
        // If the stored SslMode matches none of these items, no item gets selected, and
        // BindFromConfig then falls back to "Prefer".
        _sslMode.Items.AddRange(new object[] { "Disable", "Allow", "Prefer", "Require", "VerifyCa", "VerifyFull" });

        _form = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12)
        };
        // The first column is fixed at 220 px for labels, and the second sizes to its widest
        // input.
        _form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        _form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Each Place call consumes one row, so the order of these calls is the order on screen,
        // and RowCount is set from the final counter.
        int row = 0;
        Place(_lblDbType, _dbType, row++);
        Place(_lblHost, _host, row++);
        Place(_lblPort, _port, row++);
        Place(_lblUser, _user, row++);
        Place(_lblPassword, _password, row++);
        Place(_lblSslMode, _sslMode, row++);
        Place(_lblRegion, _region, row++);
        Place(_lblKey, _key, row++);
        Place(_lblDbName, _dbName, row++);
        Place(_lblSchema, _schema, row++);
        Place(_lblTablePrefix, _tablePrefix, row++);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.Add(_test);
        buttons.Controls.Add(_save);
        // Empty labels fill column 0 so the buttons and the status text line up under the input
        // column.
        _form.Controls.Add(new Label(), 0, row);
        _form.Controls.Add(buttons, 1, row++);
        _form.Controls.Add(new Label(), 0, row);
        _form.Controls.Add(_status, 1, row++);
        _form.RowCount = row;

        // The form is docked to the top and grows with its content, so this auto-scrolling panel
        // provides scrolling when the tab is shorter than the form.
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroller.Controls.Add(_form);
        Controls.Add(scroller);

        // Binding happens before the SelectedIndexChanged handler is attached, so setting the type
        // here does not trigger ApplyVisibility, which is therefore called once explicitly.
        BindFromConfig();
        ApplyVisibility();

        _dbType.SelectedIndexChanged += (_, _) => ApplyVisibility();
        _save.Click += async (_, _) => await SaveAsync();
        _test.Click += async (_, _) => await TestAsync();
    }

    private static Label MakeLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Padding = new Padding(0, 6, 0, 0),
        Anchor = AnchorStyles.Left | AnchorStyles.Top
    };

    private void Place(Control label, Control control, int row)
    {
        _form.Controls.Add(label, 0, row);
        _form.Controls.Add(control, 1, row);
    }

    private void BindFromConfig()
    {
        // Any casing of "Bigquery" selects BigQuery. Every other value, including empty, selects
        // Postgres.
        _dbType.SelectedItem = IsBigQueryString(_config.Target.DbType) ? "Bigquery" : "Postgres";
        _host.Text = _config.Target.Hostname;
        // A stored port of 0 is treated as unset and becomes 5432. A stored value outside 1–65535
        // makes NumericUpDown throw here.
        _port.Value = _config.Target.Port == 0 ? 5432 : _config.Target.Port;
        _user.Text = _config.Target.Username;
        _password.Text = _config.Target.Password;
        _sslMode.SelectedItem = string.IsNullOrWhiteSpace(_config.Target.SslMode) ? "Prefer" : _config.Target.SslMode;
        if (_sslMode.SelectedItem == null) _sslMode.SelectedItem = "Prefer";
        _region.Text = _config.Target.Region;
        _key.Text = _config.Target.Key;
        _dbName.Text = _config.Target.DbName;
        _schema.Text = _config.Target.SchemaName;
        _tablePrefix.Text = _config.Target.TablePrefix;
    }

    private bool IsBigQuery => string.Equals(_dbType.SelectedItem as string, "Bigquery", StringComparison.OrdinalIgnoreCase);

    private static bool IsBigQueryString(string s) =>
        string.Equals(s, "Bigquery", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(s, "BigQuery", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Postgres-only rows are hidden for BigQuery and BigQuery-only rows are hidden for Postgres.
    /// The database and schema rows are kept but relabelled as project and dataset.
    /// </summary>
    private void ApplyVisibility()
    {
        bool bq = IsBigQuery;
        _lblHost.Visible = _host.Visible = !bq;
        _lblPort.Visible = _port.Visible = !bq;
        _lblUser.Visible = _user.Visible = !bq;
        _lblPassword.Visible = _password.Visible = !bq;
        _lblSslMode.Visible = _sslMode.Visible = !bq;
        _lblRegion.Visible = _region.Visible = bq;
        _lblKey.Visible = _key.Visible = bq;
        _lblDbName.Text = bq ? "Project" : "Database name";
        _lblSchema.Text = bq ? "Dataset ID" : "Schema name";
    }

    private async Task SaveAsync()
    {
        // Stores the display string, e.g. "Bigquery", which BindFromConfig later reads back
        // case-insensitively.
        _config.Target.DbType = _dbType.SelectedItem as string ?? "Postgres";
        // The fields of the type not chosen are blanked, so the saved target only carries settings
        // for the selected type. Port is left untouched for BigQuery.
        if (IsBigQuery)
        {
            _config.Target.Region = _region.Text.Trim();
            _config.Target.Key = _key.Text;
            _config.Target.Hostname = "";
            _config.Target.Username = "";
            _config.Target.Password = "";
            _config.Target.SslMode = "Prefer";
        }
        else
        {
            _config.Target.Hostname = _host.Text.Trim();
            _config.Target.Port = (int)_port.Value;
            _config.Target.Username = _user.Text.Trim();
            _config.Target.Password = _password.Text;
            _config.Target.SslMode = _sslMode.SelectedItem as string ?? "Prefer";
            _config.Target.Region = "";
            _config.Target.Key = "";
        }
        _config.Target.DbName = _dbName.Text.Trim();
        _config.Target.SchemaName = _schema.Text.Trim();
        _config.Target.TablePrefix = _tablePrefix.Text.Trim();
        // The shared AppConfig instance is changed in place before persisting, so anything else
        // holding it sees the new values even if Save throws.
        _store.Save(_config);
        _status.Text = "Saved.";
        // No asynchronous work is done. The method is a Task only so callers can await it.
        await Task.CompletedTask;
    }

    private async Task TestAsync()
    {
        // Saving first ensures the test runs against the values currently on screen, not against
        // the last saved ones.
        await SaveAsync();
        _status.Text = IsBigQuery
            ? $"Testing BigQuery project '{_config.Target.DbName}' (dataset '{_config.Target.SchemaName}', region '{_config.Target.Region}') ..."
            : $"Testing {_config.Target.Hostname}:{_config.Target.Port} / {_config.Target.DbName} as {_config.Target.Username} (SSL={_config.Target.SslMode}) ...";
        // The target is built from the copy returned by LoadDecrypted, not from _config.
        var cfg = _store.LoadDecrypted();
        try
        {
            // BuildTarget is inside the try, so errors raised while constructing the target are
            // also reported as a failed connection.
            var target = PipelineRunner.BuildTarget(cfg.Target);
            await target.TestConnectionAsync(CancellationToken.None);
            _status.Text = "Connection OK";
        }
        catch (Exception ex)
        {
            // The result reads, for example, "Connection FAILED: TimeoutException: <message>".
            _status.Text = "Connection FAILED: " + ex.GetType().Name + ": " + ex.Message;
        }
    }
}
