using System.Text.Json;

namespace MelreTra.Launcher;

using Application = System.Windows.Forms.Application;

/// <summary>The Hub executable.</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        YamlSerialization.Initialize();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var settings = File.Exists(LauncherDataPaths.LauncherSettingsPath)
            ? YamlUtility.Load<LauncherSettingsData>(LauncherDataPaths.LauncherSettingsPath)
            : new LauncherSettingsData();
        // An installer copy of the Hub is started with the verified plan; it tells the Hub that
        // started it to close by creating "ready" beside itself.
        if (args is ["--install-update" or "--recover-update", var planPath])
        {
            var plan = JsonSerializer.Deserialize<LauncherUpdatePlan>(File.ReadAllText(planPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            using var installer = new LauncherUpdateInstallerForm(plan, settings.Personalization.Language,
                () => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ready"), string.Empty), args[0] == "--recover-update");
            Application.Run(installer);
            return installer.Succeeded ? 0 : 1;
        }
        using var form = new ProjectLauncherForm(settings);
        Application.Run(form);
        return 0;
    }
}
