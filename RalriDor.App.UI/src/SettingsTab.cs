/*
 * Shows the sync schedule and push options from the shared AppConfig in form controls. Save writes
 * them back into that same object and persists it through ConfigStore. Sync now and Stop pass
 * their requests to SyncCommands, which reports progress through a callback that sets the status
 * label. A one-second timer polls SyncCommands.IsRunning to switch the two buttons and the status
 * text, so they follow the pipeline state rather than the last click.
 */
using System.Reflection;
using RalriDor.Core.Configuration;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.App.UI;

public sealed class SettingsTab : UserControl
{
    private readonly ConfigStore _store;
    private readonly SyncCommands _syncCommands;
    /// <summary>
    /// Save edits this instance in place and BindFromConfig reads it once, so the panel never
    /// reloads values from the store.
    /// </summary>
    private readonly AppConfig _config;
    private readonly System.Windows.Forms.Timer _runStateTimer;

    private readonly ComboBox _frequency = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    /// <summary>
    /// The format shows only hours and minutes, but Value keeps any seconds loaded from config, and
    /// Save writes them back.
    /// </summary>
    private readonly DateTimePicker _startTime = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 120 };
    private readonly CheckBox _enabled = new() { Text = "Scheduled sync enabled", AutoSize = true };
    private readonly CheckBox _syncConfig = new() { Text = "Push config.json to target (writes the redacted config to a __config table)", AutoSize = true };
    private readonly CheckBox _syncLogs = new() { Text = "Push logs to target (writes per-run log lines to a __logs table)", AutoSize = true };
    private readonly Button _syncNow = new() { Text = "Sync now", Width = 120 };
    private readonly Button _stop = new() { Text = "Stop", Width = 100, Enabled = false };
    private readonly Button _save = new() { Text = "Save", Width = 100 };
    private readonly Label _status = new() { AutoSize = true };
    private readonly Label _runState = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };

    public SettingsTab(ConfigStore store, SyncCommands syncCommands, AppConfig config)
    {
        _store = store;
        _syncCommands = syncCommands;
        _config = config;

        // "daily" is the only choice. If the config holds another value, BindFromConfig leaves the
        // box with no selection, and Save then falls back to "daily".
        _frequency.Items.AddRange(new object[] { "daily" });

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            Padding = new Padding(12),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        // The labels take a fixed 200-pixel column. Controls are added in pairs and fill the cells
        // left to right, so each pair forms one row.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        AddRow("Status", _runState);
        AddRow("Sync frequency", _frequency);
        AddRow("Sync start time (UTC)", _startTime);
        AddRow(" ", _enabled);
        AddRow(" ", _syncConfig);
        AddRow(" ", _syncLogs);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.Add(_save);
        buttons.Controls.Add(_syncNow);
        buttons.Controls.Add(_stop);

        // Empty labels fill the left cells so that the buttons, status and version line up in the
        // control column.
        layout.Controls.Add(new Label());
        layout.Controls.Add(buttons);
        layout.Controls.Add(new Label());
        layout.Controls.Add(_status);

        layout.Controls.Add(new Label());
        layout.Controls.Add(new Label
        {
            Text = $"Version {GetAppVersion()}",
            AutoSize = true,
            ForeColor = Color.Gray,
            Padding = new Padding(0, 12, 0, 0)
        });

        // The auto-sized layout sits inside a scrolling panel, so it can still be reached when the
        // tab is smaller than its content.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(layout);
        Controls.Add(scroll);

        BindFromConfig();

        _save.Click += (_, _) =>
        {
            _config.Settings.SyncFrequency = _frequency.SelectedItem as string ?? "daily";
            _config.Settings.SyncStartTimeUtc = _startTime.Value.ToString("HH:mm:ss");
            _config.Settings.ScheduledSyncEnabled = _enabled.Checked;
            _config.Settings.SyncConfig = _syncConfig.Checked;
            _config.Settings.SyncLogs = _syncLogs.Checked;
            _store.Save(_config);
            _status.Text = "Saved.";
        };

        _syncNow.Click += async (_, _) =>
        {
            // The button is disabled during the await to block a second trigger. The finally block
            // re-enables it even if TriggerAsync throws, and the next timer tick then resets it
            // from IsRunning.
            _syncNow.Enabled = false;
            try
            {
                await _syncCommands.TriggerAsync(msg => _status.Text = msg);
            }
            finally
            {
                _syncNow.Enabled = true;
            }
        };

        // Stop has no guard of its own. It stays enabled until the timer sees that IsRunning is
        // false.
        _stop.Click += async (_, _) => await _syncCommands.StopAsync(msg => _status.Text = msg);

        _runStateTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _runStateTimer.Tick += (_, _) => RefreshRunState();
        _runStateTimer.Start();
        // Called once right away so the buttons and the label are correct before the first tick,
        // one second later.
        RefreshRunState();

        void AddRow(string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            layout.Controls.Add(control);
        }
    }

    private void RefreshRunState()
    {
        var running = _syncCommands.IsRunning;
        _syncNow.Enabled = !running;
        _stop.Enabled = running;
        _runState.Text = running ? "Pipeline running…" : "Idle";
        _runState.ForeColor = running ? Color.SeaGreen : Color.Gray;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer with the control stops its ticks from updating controls that are
            // already disposed.
            _runStateTimer?.Dispose();
        }
        base.Dispose(disposing);
    }

    private static string GetAppVersion()
    {
        // GetEntryAssembly can return null, so this falls back to the assembly that contains this
        // class.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(SettingsTab).Assembly;
        var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var file = assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version;
        // The version is taken from the informational version first, then the file version, then
        // the assembly version, and otherwise shows "unknown".
        var raw = info ?? file ?? assembly.GetName().Version?.ToString() ?? "unknown";

        // Build metadata after '+' is dropped, so "1.4.0+abc123" is shown as "1.4.0".
        var plus = raw.IndexOf('+');
        return plus < 0 ? raw : raw[..plus];
    }

    private void BindFromConfig()
    {
        _frequency.SelectedItem = _config.Settings.SyncFrequency;
        // "06:30:00" parses to 6 hours 30 minutes, which is added to today's date. Text that
        // cannot be parsed leaves the picker at its default value.
        if (TimeSpan.TryParse(_config.Settings.SyncStartTimeUtc, out var ts))
        {
            _startTime.Value = DateTime.Today.Add(ts);
        }
        _enabled.Checked = _config.Settings.ScheduledSyncEnabled;
        _syncConfig.Checked = _config.Settings.SyncConfig;
        _syncLogs.Checked = _config.Settings.SyncLogs;
    }
}
