namespace RalriDor.App.UI;

/// <summary>The tray and window icon: a blank placeholder until the art exists.</summary>
public static class AppIcon
{
    public static Icon Instance { get; } =
        new(typeof(AppIcon).Assembly.GetManifestResourceStream("RalriDor.App.UI.AppIcon.ico")!);
}
