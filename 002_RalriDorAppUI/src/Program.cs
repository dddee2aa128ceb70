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
        Application.Run(new TrayApplicationContext(services, openMainOnStart: true));
    }
}
