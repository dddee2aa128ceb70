using Microsoft.Extensions.DependencyInjection;
using RalriDor.Core.Configuration;

namespace RalriDor.App.UI;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var services = new ServiceCollection()
            .AddSingleton(new ConfigStore())
            .BuildServiceProvider();
        // Disposed here, while the display is still open, so that the tray icon is removed cleanly.
        using var context = new TrayApplicationContext(services, openMainOnStart: true);
        Application.Run(context);
    }
}
