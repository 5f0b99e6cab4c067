using System.Drawing;
using System.IO.Pipes;
using MelreTra.ProjectSystem;
using MelreTra.Tooling;

namespace MelreTra.Launcher.Tests;

using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

public sealed class HubTests
{
    private static ProjectLauncherForm StartHub(LauncherSettingsData? settings = null)
    {
        var form = new ProjectLauncherForm(settings ?? new LauncherSettingsData());
        form.Show();
        return form;
    }

    private static void WritePackage(string id, string dependency = "")
    {
        var folder = Path.Combine(HubFixture.Root, "Packages", id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "package.yaml"),
            $"id: {id}\npackageVersion: 1.0.0\ndescription: Test package {id}\nruntime:\n  assembly: {id}.Runtime\n"
            + (dependency.Length == 0 ? "" : $"  dependencies:\n  - packageId: {dependency}\n"));
    }

    [Fact]
    public void Hub_starts_on_the_chosen_page_and_saves_applied_settings()
    {
        HubFixture.OnUiThread(() =>
        {
            using var form = StartHub(new LauncherSettingsData { Personalization = { StartupPage = "Engines" } });
            Assert.Equal("Engines", form.CurrentPage);
            foreach (var page in new[] { "Projects", "Updates", "Settings" })
            {
                form.ShowPage(page);
                using var image = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            }

            Assert.Null(form.ApplySettings(new LauncherPersonalization { Theme = "Light", ProjectSort = "Name A–Z" }));
            var saved = YamlUtility.Load<LauncherSettingsData>(LauncherDataPaths.LauncherSettingsPath);
            Assert.Equal(("Light", "Name A–Z"), (saved.Personalization.Theme, saved.Personalization.ProjectSort));

            Assert.NotNull(form.ApplySettings(new LauncherPersonalization { DefaultProjectDirectory = "relative/folder" }));
            Assert.Equal("Light", YamlUtility.Load<LauncherSettingsData>(LauncherDataPaths.LauncherSettingsPath).Personalization.Theme);
            // The Hub's start closes its window, then disposes it.
            form.Close();
        });
    }

    [Fact]
    public void New_project_opens_in_the_editor_and_reports_the_start_outcome()
    {
        HubFixture.OnUiThread(() =>
        {
            var engine = Path.Combine(HubFixture.Root, "BEgine", "BEgine-" + EngineVersion.Current);
            Directory.CreateDirectory(engine);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MelreTra.Editor.exe"), Path.Combine(engine, "MelreTra.Editor.exe"), true);
            var core = Path.Combine(HubFixture.Root, "Packages", "template.core");
            Directory.CreateDirectory(Path.Combine(core, "Editor", "Template", "Assets"));
            File.WriteAllText(Path.Combine(core, "package.yaml"), "id: template.core\npackageVersion: 1.0.0\ndescription: Core\nrequired: true\nruntime:\n  assembly: Template.Core\n");
            File.WriteAllText(Path.Combine(core, "Editor", "tooling.json"), "{\"projectTemplateDirectory\": \"Template\"}");
            File.WriteAllText(Path.Combine(core, "Editor", "Template", "Assets", "Start.txt"), "from the template");
            using var dotnet = HubFixture.FirstOnPath(HubFixture.PrivateDotNet(desktopRuntime: true, sdk: true));
            using var form = StartHub();
            var location = HubFixture.NewFolder();

            var project = form.CreateProject("Game", location, EngineVersion.Current);
            Assert.True(File.Exists(Path.Combine(location, "Game", "Project.yaml")));
            Assert.Equal("from the template", File.ReadAllText(Path.Combine(location, "Game", "Assets", "Start.txt")));
            Assert.Single(Directory.GetFileSystemEntries(location));
            Assert.Throws<IOException>(() => form.CreateProject("Game", location, EngineVersion.Current));

            project.LastOpenedUtc = string.Empty;
            Assert.Equal(EditorStartupOutcomeKind.Ready, Pump(form.OpenProjectAsync(project)));
            Assert.NotEqual(string.Empty, project.LastOpenedUtc);

            File.Delete(Path.Combine(project.Path, "Project.yaml"));
            Assert.Equal(EditorStartupOutcomeKind.Failed, Pump(form.OpenProjectAsync(project)));
            Assert.Contains("Project.yaml", form.StatusText);

            var missing = new LauncherProjectRecord { Name = "Gone", Path = Path.Combine(location, "Gone"), EngineVersion = EngineVersion.Current };
            Assert.Equal(EditorStartupOutcomeKind.Failed, Pump(form.OpenProjectAsync(missing)));
            Assert.False(Directory.Exists(missing.Path));
        });
    }

    [Fact]
    public void Website_project_folder_and_documentation_open_through_xdg_open()
    {
        HubFixture.OnUiThread(() =>
        {
            var bin = HubFixture.NewFolder();
            var log = Path.Combine(bin, "opened.log");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> \"{log}\"\n");
            System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(bin, "xdg-open")}\"")!.WaitForExit();
            using (HubFixture.FirstOnPath(bin))
            {
                var engine = Path.Combine(HubFixture.Root, "BEgine", "BEgine-" + EngineVersion.Current);
                Directory.CreateDirectory(Path.Combine(engine, "Editor", "Doc"));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "MelreTra.Editor.exe"), Path.Combine(engine, "MelreTra.Editor.exe"), true);
                File.WriteAllText(Path.Combine(engine, "Editor", "Doc", "index.html"), "<html></html>");
                var folder = HubFixture.NewFolder();
                File.WriteAllText(Path.Combine(folder, "Project.yaml"), "format: MelreTra.Project\nversion: 1\nname: Shown\n");
                using var form = StartHub();
                Assert.Null(form.AddExistingProject(HubFixture.NewFolder()));
                var project = form.AddExistingProject(folder);
                Assert.Equal(string.Empty, form.StatusText);

                Click(form, "Engine website");
                Find<ListView>(form.PageContent).Items.Cast<ListViewItem>().Single(item => ReferenceEquals(item.Tag, project)).Selected = true;
                Click(form.PageContent, "Show in Explorer");
                form.ShowPage("Engines");
                Find<ListView>(form.PageContent).Items[0].Selected = true;
                Click(form.PageContent, "Open Documentation");
                Assert.Equal("Opened documentation for 'index.html'.", form.StatusText);
                // Each opener runs on its own, so the lines arrive in any order.
                for (int wait = 0; wait < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 3); wait++) Thread.Sleep(100);
                Assert.Equal(new[] { "https://code.example/engine-team/MelreTra", folder, Path.Combine(engine, "Editor", "Doc", "index.html") }.Order(),
                    File.ReadAllLines(log).Order());
            }
        });
    }

    [Fact]
    public void Engines_page_draws_the_dependency_graph_of_the_installed_packages()
    {
        HubFixture.OnUiThread(() =>
        {
            WritePackage("graph.core");
            WritePackage("graph.ui", "graph.core");
            using var form = StartHub();
            form.ShowPage("Engines");

            var graph = Find<PackageDependencyGraphControl>(form.PageContent);
            Assert.Contains(graph.Graph.Edges, edge => edge.Source == "graph.ui" && edge.Target == "graph.core");
            using var image = new Bitmap(graph.Width, graph.Height);
            graph.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        });
    }

    [Fact]
    public void Package_catalog_pipe_answers_a_snapshot_then_not_modified()
    {
        HubFixture.OnUiThread(() =>
        {
            WritePackage("pipe.package");
            using var form = StartHub();
            var packagesRoot = Path.Combine(HubFixture.Root, "Packages");

            async Task<PackageCatalogResponse> AskAsync(string revision)
            {
                using var pipe = new NamedPipeClientStream(".", PackageCatalogTransport.PipeName(packagesRoot), PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(10000);
                await PackageCatalogTransport.WriteAsync(pipe, YamlUtility.Serialize(new PackageCatalogRequest { EngineVersion = EngineVersion.Current, Revision = revision }), default);
                return YamlUtility.Deserialize<PackageCatalogResponse>(await PackageCatalogTransport.ReadAsync(pipe, default));
            }

            var first = Pump(AskAsync(string.Empty));
            Assert.Contains(first.Snapshot!.Packages, package => package.Document.Id == "pipe.package");
            Assert.True(Pump(AskAsync(first.Snapshot.Revision)).NotModified);
        });
    }

    [Fact]
    public async Task Update_installs_verified_files_and_restores_the_installation_when_one_is_damaged()
    {
        var root = HubFixture.NewFolder();
        File.WriteAllText(Path.Combine(root, "kept.txt"), "old");
        File.WriteAllText(Path.Combine(root, "removed.txt"), "gone");
        LauncherUpdatePlan Plan(string content, string added)
        {
            var workspace = LauncherUpdateWorkspace.Create(root);
            Directory.CreateDirectory(Path.Combine(workspace, "staging", "Sub"));
            File.WriteAllText(Path.Combine(workspace, "staging", "kept.txt"), content);
            File.WriteAllText(Path.Combine(workspace, "staging", "Sub", "added.txt"), added);
            var files = new[] { "kept.txt", "Sub/added.txt" }.Select(path =>
            {
                var staged = Path.Combine(workspace, "staging", path);
                return new LauncherUpdateFile(path, LauncherUpdateService.HashFileAsync(staged, default).Result, new FileInfo(staged).Length);
            }).ToArray();
            return new LauncherUpdatePlan
            {
                InstallationRoot = root,
                WorkspaceRoot = workspace,
                CommitSha = new string('a', 40),
                Files = files,
                Changes = [new("kept.txt", LauncherUpdateChangeKind.Modified), new("Sub/added.txt", LauncherUpdateChangeKind.Added), new("removed.txt", LauncherUpdateChangeKind.Deleted)]
            };
        }
        var progress = new Progress<LauncherUpdateProgress>();

        var damaged = Plan("new", "added");
        File.WriteAllText(Path.Combine(damaged.StagingRoot, "Sub", "added.txt"), "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdateInstaller.InstallAsync(damaged, progress, default,
            waitForOwningProcess: false, stagePreverifiedPackage: true, recoveryOnly: false));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "kept.txt")));

        // The Hub hands a verified plan to an installer copy of itself, which installs and exits.
        var plan = Plan("new", "added");
        File.WriteAllText(plan.PlanPath, System.Text.Json.JsonSerializer.Serialize(plan));
        using (var installer = System.Diagnostics.Process.Start(Path.Combine(AppContext.BaseDirectory, "MelreTra.Launcher.exe"), $"--install-update \"{plan.PlanPath}\"")!)
        {
            installer.WaitForExit();
            Assert.Equal(0, installer.ExitCode);
        }
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "kept.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(root, "Sub", "added.txt")));
        Assert.False(File.Exists(Path.Combine(root, "removed.txt")));
        Assert.True(File.Exists(Path.Combine(root, LauncherUpdateManifest.FileName)));
        LauncherUpdateWorkspace.ThrowIfInstallationBusy(root);
    }

    [Fact]
    public async Task Update_check_and_download_read_the_engine_folder_of_the_update_repository()
    {
        HubFixture.ServeRepository("https://code.example/engine-team/MelreTra.git", new Dictionary<string, string>
        {
            ["Engine/MelreTra.Hub.exe"] = "hub",
            ["Engine/Docs/readme.txt"] = "new docs"
        });
        var root = HubFixture.NewFolder();
        File.WriteAllText(Path.Combine(root, "MelreTra.Hub.exe"), "hub");
        using var updates = new LauncherUpdateService();
        var progress = new Progress<LauncherUpdateProgress>();

        var plan = await updates.CheckAsync(root, progress, default);
        Assert.Equal([("Docs/readme.txt", LauncherUpdateChangeKind.Added)], plan.Changes.Select(change => (change.Path, change.Kind)));

        plan = await updates.DownloadAsync(plan, progress, default);
        Assert.Equal("new docs", File.ReadAllText(Path.Combine(plan.StagingRoot, "Docs", "readme.txt")));
        Assert.True(File.Exists(plan.PlanPath));
    }

    [Fact]
    public async Task GitHub_packages_are_read_installed_updated_and_removed()
    {
        var source = HubFixture.ServeRepository("https://github.com/owner/tools.git", new Dictionary<string, string>
        {
            ["Packages/ui/package.yaml"] = "id: tools.ui\npackageVersion: 1.2.0\ndescription: UI tools\nruntime:\n  assembly: Tools.UI\n",
            ["Packages/ui/Runtime/readme.txt"] = "ui"
        });
        using var catalog = new LauncherPackageCatalog();
        using var repository = new GitHubPackageRepository();
        var manager = new GitHubPackageManager(catalog, repository);
        var progress = new GitHubProgressSink<string>(_ => { });

        var releases = await repository.ReadAsync("https://github.com/owner/tools.git?path=/Packages#main", progress, default);
        Assert.Equal("tools.ui", Assert.Single(releases).Document.Id);

        await manager.InstallAsync(releases, EngineVersion.Current, progress, default);
        var installed = Assert.Single(manager.Installed());
        Assert.Equal("ui", File.ReadAllText(Path.Combine(installed.Directory, "Runtime", "readme.txt")));
        Assert.Contains(catalog.Discover(), package => package.Id == "tools.ui" && package.Distribution == PackageDistributionKind.External);

        HubFixture.Commit(source, new Dictionary<string, string> { ["Packages/ui/Runtime/readme.txt"] = "ui, fixed" });
        releases = await repository.ReadAsync("https://github.com/owner/tools.git?path=/Packages#main", progress, default);
        Assert.Equal(["1.2.0"], GitHubPackageChanges.Compare(manager.Installed(), releases).Modified);
        await manager.InstallAsync(releases, EngineVersion.Current, progress, default);
        installed = Assert.Single(manager.Installed());
        Assert.Equal("ui, fixed", File.ReadAllText(Path.Combine(installed.Directory, "Runtime", "readme.txt")));

        manager.Remove([installed], EngineVersion.Current);
        Assert.Empty(manager.Installed());
    }

    [Fact]
    public void Settings_page_installs_the_missing_dotnet_components_from_the_release_information()
    {
        HubFixture.OnUiThread(() =>
        {
            var root = HubFixture.PrivateDotNet(desktopRuntime: false, sdk: false);
            using (HubFixture.FirstOnPath(root))
            {
                Assert.Equal(".NET 10 SDK and Desktop Runtime (x64)", Pump(DotNetEnvironmentOperation.CheckAsync(default)).MissingComponents);
                Assert.Equal("Environment ready. Compatible installations are reused.", InstallFromSettingsPage(ReleaseInformation(damaged: false)));
                var found = Pump(DotNetEnvironmentOperation.CheckAsync(default));
                Assert.Equal(("10.0.1", "10.0.101", root), (found.DesktopRuntimeVersion, found.SdkVersion, found.DotNetRoot));
            }
        });
    }

    [Fact]
    public void A_damaged_dotnet_installer_download_installs_nothing_and_reports_the_failure()
    {
        HubFixture.OnUiThread(() =>
        {
            var root = HubFixture.PrivateDotNet(desktopRuntime: false, sdk: false);
            using (HubFixture.FirstOnPath(root))
            {
                Assert.StartsWith("Environment check or installation failed: dotnet-sdk-10.0.101-win-x64.exe does not match",
                    InstallFromSettingsPage(ReleaseInformation(damaged: true)));
                Assert.False(Directory.Exists(Path.Combine(root, "shared")) || Directory.Exists(Path.Combine(root, "sdk")));
            }
        });
    }

    /// <summary>
    /// Microsoft's release information of one 10.0 release, pointing at copies of the installer
    /// stand-in; a damaged SDK download no longer matches its SHA-512.
    /// </summary>
    private static string ReleaseInformation(bool damaged)
    {
        var folder = HubFixture.NewFolder();
        string Installer(string name, string listedName)
        {
            var path = Path.Combine(folder, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MelreTra.DotNetInstaller.exe"), path);
            using var sha512 = System.Security.Cryptography.SHA512.Create();
            var hash = BitConverter.ToString(sha512.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
            if (damaged && name.StartsWith("dotnet-sdk", StringComparison.Ordinal)) File.AppendAllText(path, "damaged");
            return $"{{\"name\": \"{listedName}\", \"rid\": \"win-x64\", \"url\": \"{new Uri(path).AbsoluteUri}\", \"hash\": \"{hash}\"}}";
        }
        var information = Path.Combine(folder, "releases.json");
        File.WriteAllText(information, $$"""
            {"channel-version": "10.0", "latest-release": "10.0.1", "releases": [{"release-version": "10.0.1",
              "windowsdesktop": {"version": "10.0.1", "files": [
                {"name": "windowsdesktop-runtime-win-arm64.exe", "rid": "win-arm64", "url": "file:///missing/arm64.exe", "hash": ""},
                {"name": "windowsdesktop-runtime-win-x64.zip", "rid": "win-x64", "url": "file:///missing/x64.zip", "hash": ""},
                {{Installer("windowsdesktop-runtime-10.0.1-win-x64.exe", "windowsdesktop-runtime-win-x64.exe")}}]},
              "sdk": {"version": "10.0.101", "files": [
                {{Installer("dotnet-sdk-10.0.101-win-x64.exe", "dotnet-sdk-win-x64.exe")}}]} }]}
            """);
        return new Uri(information).AbsoluteUri;
    }

    /// <summary>Confirms "Install missing components" on the Settings page and returns the outcome it shows.</summary>
    private static string InstallFromSettingsPage(string releaseInformation)
    {
        using var form = StartHub(new LauncherSettingsData { DotNetReleaseInformation = releaseInformation });
        form.ShowPage("Settings");
        var confirmation = new System.Windows.Forms.Timer { Interval = 50 };
        confirmation.Tick += (_, _) =>
        {
            if (System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Modal) is not { } question) return;
            confirmation.Dispose();
            question.DialogResult = DialogResult.Yes;
        };
        confirmation.Start();
        Click(form.PageContent, "Install missing components");
        string[] outcomes = ["Environment ready", "Environment check or installation failed", "Required .NET components", "Environment installation cancelled"];
        for (var waited = 0; waited < 6000 && !outcomes.Any(form.StatusText.StartsWith); waited++)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
        return form.StatusText;
    }

    [Fact]
    public async Task Environment_check_finds_the_dotnet_10_sdk_that_builds_the_hub()
    {
        var found = await DotNetEnvironmentOperation.CheckAsync(default);

        Assert.StartsWith("10.", found.SdkVersion);
        Assert.True(File.Exists(Path.Combine(found.SdkRoot!, "sdk", found.SdkVersion!, "dotnet.dll")));
        Assert.Equal(found.HasDesktopRuntime ? string.Empty : ".NET 10 Desktop Runtime (x64)", found.MissingComponents);
    }

    /// <summary>Runs the message loop, as the Hub's own does, until the form's work completes.</summary>
    private static T Pump<T>(Task<T> task)
    {
        while (!task.IsCompleted) System.Windows.Forms.Application.DoEvents();
        return task.Result;
    }

    private static void Click(Control parent, string text) => Find<Button>(parent, button => button.Text == text).PerformClick();

    private static T Find<T>(Control parent, Func<T, bool>? match = null) where T : Control =>
        FindOrNull(parent, match ?? (_ => true)) ?? throw new InvalidOperationException("No " + typeof(T).Name + " on the page.");

    private static T? FindOrNull<T>(Control parent, Func<T, bool> match) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault(match)
        ?? parent.Controls.Cast<Control>().Select(child => FindOrNull(child, match)).FirstOrDefault(found => found is not null);
}
