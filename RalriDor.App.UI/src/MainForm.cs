using RalriDor.Core.Configuration;

namespace RalriDor.App.UI;

/// <summary>The main window: the Source, Target and Settings tabs over one decrypted config.</summary>
public sealed class MainForm : Form
{
    public MainForm(ConfigStore store, SyncCommands syncCommands)
    {
        Text = "RalriDor";
        Icon = AppIcon.Instance;
        Size = new Size(960, 760);
        StartPosition = FormStartPosition.CenterScreen;

        var config = store.LoadDecrypted();
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("Source", new SourceTab(store, config)));
        tabs.TabPages.Add(Page("Target", new TargetTab(store, config)));
        tabs.TabPages.Add(Page("Settings", new SettingsTab(store, syncCommands, config)));
        Controls.Add(tabs);
    }

    private static TabPage Page(string title, Control content)
    {
        content.Dock = DockStyle.Fill;
        var page = new TabPage(title);
        page.Controls.Add(content);
        return page;
    }
}
