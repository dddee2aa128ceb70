/*
 * Runs the app from a notification-area icon. The constructor resolves ConfigStore and an optional
 * SyncScheduler from the service provider and wraps them in one SyncCommands instance shared by
 * the tray menu and the main window. The main window is created on demand, rebuilt after it has
 * been disposed, and shown on double-click, from the menu, or once at the first idle when
 * requested at start. Sync messages from the menu appear as balloon tips, and disposal removes the
 * icon and any window.
 */
using Microsoft.Extensions.DependencyInjection;
using RalriDor.Core.Configuration;
using RalriDor.Core.Scheduling;
using RalriDor.Core.Pipeline;

namespace RalriDor.App.UI;

/// <summary>
/// Application context driving the tray icon; the main window is opened on demand.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly IServiceProvider _services;
    private readonly SyncCommands _syncCommands;
    private readonly NotifyIcon _icon;
    private MainForm? _mainForm;

    public TrayApplicationContext(IServiceProvider services, bool openMainOnStart = false)
    {
        _services = services;
        var store = _services.GetRequiredService<ConfigStore>();
        // GetService yields null when no scheduler is registered, and SyncCommands then receives
        // null.
        var scheduler = _services.GetService<SyncScheduler>();
        _syncCommands = new SyncCommands(store, scheduler);

        _icon = new NotifyIcon
        {
            Text = "RalriDor",
            Icon = AppIcon.Instance,
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _icon.DoubleClick += (_, _) => ShowMainForm();

        if (openMainOnStart)
        {
            // Showing the window is deferred until the message loop is idle, which means after
            // Application.Run has started it.
            Application.Idle += FirstIdle;
        }
    }

    private void FirstIdle(object? sender, EventArgs e)
    {
        // Idle fires repeatedly, so the handler unsubscribes first to open the window only once.
        Application.Idle -= FirstIdle;
        ShowMainForm();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open RalriDor", null, (_, _) => ShowMainForm());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sync Now", null, async (_, _) =>
        {
            // ShowBalloon is passed as the callback through which the sync command reports its
            // messages.
            await _syncCommands.TriggerAsync(ShowBalloon);
        });
        menu.Items.Add("Stop Sync", null, async (_, _) =>
        {
            await _syncCommands.StopAsync(ShowBalloon);
        });
        menu.Items.Add(new ToolStripSeparator());
        // ExitThread ends the message loop run for this context.
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
        return menu;
    }

    private void ShowBalloon(string message)
    {
        _icon.BalloonTipTitle = "RalriDor";
        _icon.BalloonTipText = message;
        _icon.ShowBalloonTip(4000);
    }

    private void ShowMainForm()
    {
        // A form that was shown with Show is normally disposed when it is closed, so a fresh
        // MainForm is built rather than reusing it.
        if (_mainForm == null || _mainForm.IsDisposed)
        {
            var store = _services.GetRequiredService<ConfigStore>();
            _mainForm = new MainForm(store, _syncCommands);
        }
        if (!_mainForm.Visible)
        {
            _mainForm.Show();
        }
        // Restores the window if it was minimized before bringing it to the front.
        _mainForm.WindowState = FormWindowState.Normal;
        _mainForm.Activate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Hiding the icon before disposing it removes it from the tray right away.
            _icon.Visible = false;
            _icon.Dispose();
            _mainForm?.Dispose();
        }
        base.Dispose(disposing);
    }
}
