/*
 * Runs the Hub's main window. A sidebar switches between four pages, and each page is rebuilt from
 * scratch on every visit. Shared state lives in the settings object, which is saved as YAML after
 * each change, together with the current page name and the last checked update plan. Opening a
 * project resolves an editor, checks .NET, starts the editor with a random token and polls for the
 * status file tied to that token. A new project is built in a temporary workspace and then moved
 * into place. An update is downloaded into a plan and handed to an installer copy of the Hub; this
 * window closes once that copy creates its ready file.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

/// <summary>
/// The Hub's main window: the Projects, Engines &amp; packages, Updates and Settings pages over the
/// settings file, the engine and package catalogs, the GitHub package manager and the update service.
/// </summary>
internal sealed class ProjectLauncherForm : Form
{
    /// <summary>
    /// Opened by the sidebar's website button through OpenExternal.
    /// </summary>
    private const string WebsiteUrl = "https://code.example/engine-team/MelreTra";
    /// <summary>
    /// Bounds the poll in WaitForEditorAsync: with a 100 ms delay per round, two minutes allows
    /// roughly 1200 checks before the outcome becomes TimedOut.
    /// </summary>
    private static readonly TimeSpan EditorStartupTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Handed in by Program, which loaded it from disk. Every page reads it, and SaveSettings
    /// writes the whole object back, so a change made here is lost unless it is saved.
    /// </summary>
    private readonly LauncherSettingsData _settings;
    private readonly LauncherEngineCatalog _engines = new();
    private readonly LauncherPackageCatalog _packages = new();
    /// <summary>
    /// Built over the same catalog and the packages root that catalog resolves. The Disposed
    /// handler disposes it before the catalog.
    /// </summary>
    private readonly LauncherPackageServer _packageServer;
    private readonly GitHubPackageRepository _gitHub = new();
    private readonly GitHubPackageManager _gitHubPackages;
    private readonly LauncherUpdateService _updates = new();
    /// <summary>
    /// The page host. ShowPage empties and refills it, so no control from one page survives a
    /// switch.
    /// </summary>
    private readonly Panel _page = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 28, AutoEllipsis = true };
    /// <summary>
    /// ApplySettings replaces _language and _palette, and BuildLayout then reads them again as it
    /// recreates every control.
    /// </summary>
    private HubLocalization _language;
    private LauncherPalette _palette;
    /// <summary>
    /// The name last passed to ShowPage. The package Changed handler compares it with "Engines" to
    /// decide whether to rebuild, and OpenProjectAsync compares it with "Projects".
    /// </summary>
    private string _currentPage;
    /// <summary>
    /// Set only by a successful check. It is kept across page switches so the Updates page can
    /// re-enable its confirm button.
    /// </summary>
    private LauncherUpdatePlan? _plan;

    internal ProjectLauncherForm(LauncherSettingsData settings)
    {
        _settings = settings;
        // Normalize runs before the language, palette and startup page are read from the
        // preferences.
        _settings.Personalization.Normalize();
        _language = new HubLocalization(settings.Personalization.Language);
        _palette = LauncherPalette.From(settings.Personalization);
        _currentPage = settings.Personalization.StartupPage;
        _gitHubPackages = new GitHubPackageManager(_packages, _gitHub);
        _packages.Start();
        // Package changes are raised on the index's timer thread and shown on the UI thread.
        _packages.Changed += () =>
        {
            // BeginInvoke needs a window handle, hence the IsHandleCreated guard. Only the Engines
            // page lists packages, so a change on any other page is ignored. The rebuild is queued
            // onto the UI thread because controls cannot be touched from the timer thread.
            if (IsHandleCreated && _currentPage == "Engines") BeginInvoke(new Action(() => ShowPage("Engines")));
        };
        // The server gets the root that the catalog itself resolves, so both work on the same
        // packages folder.
        _packageServer = new LauncherPackageServer(_packages, _packages.ResolvePackagesRoot());
        Text = "MelreTra Hub";
        Icon = LoadWindowIcon();
        ClientSize = new Size(1120, 720);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        // The icons live only while the native window exists. They are made once the handle is
        // created and disposed and cleared when it is destroyed, so a recreated handle gets a
        // fresh set.
        var windowIcons = default(MelreTra.Tools.WindowsBrandingIcons);
        HandleCreated += (_, _) => windowIcons = new MelreTra.Tools.WindowsBrandingIcons(Handle, "MelreTra.Launcher");
        HandleDestroyed += (_, _) =>
        {
            windowIcons?.Dispose();
            windowIcons = null;
        };
        // Flag captured by the Disposed handler so that each service is disposed at most once.
        var released = false;
        Disposed += (_, _) =>
        {
            // Mono raises Disposed again when the closed form is disposed; the services go once.
            if (released) return;
            released = true;
            _packageServer.Dispose();
            _packages.Dispose();
            _gitHub.Dispose();
            _updates.Dispose();
        };
        BuildLayout();
    }

    /// <summary>
    /// Read-only views of the current page name, the page host and the status text, for code
    /// outside the form.
    /// </summary>
    internal string CurrentPage => _currentPage;
    internal Control PageContent => _page;
    internal string StatusText => _status.Text;

    /// <summary>The Hub icon beside the executable, or none when it is not installed there.</summary>
    internal static Icon? LoadWindowIcon()
    {
        // Looked up beside the executable. A missing file yields null instead of an exception.
        var path = Path.Combine(AppContext.BaseDirectory, "MelreTra.ico");
        return File.Exists(path) ? new Icon(path) : null;
    }

    /// <summary>
    /// Every caption and message passes through HubLocalization.Text, together with its format
    /// arguments.
    /// </summary>
    private string T(string key, params object[] arguments) => _language.Text(key, arguments);

    /// <summary>
    /// Rebuilds the whole window from the current palette and language. The constructor calls it
    /// first and ApplySettings calls it again, which is why it starts by clearing the old controls.
    /// </summary>
    private void BuildLayout()
    {
        Controls.Clear();
        BackColor = _palette.Window;
        ForeColor = _palette.Primary;
        _page.BackColor = _palette.Panel;
        _status.BackColor = _palette.Sidebar;
        _status.ForeColor = _palette.Secondary;
        var sidebar = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 210, FlowDirection = FlowDirection.TopDown, BackColor = _palette.Sidebar, Padding = new Padding(8) };
        // Each pair holds the page name that ShowPage switches on and the caption key shown on the
        // button. The names stay untranslated because ShowPage and the Changed handler compare
        // them as plain strings.
        foreach (var (page, title) in new[] { ("Projects", "Projects"), ("Engines", "Engines & packages"), ("Updates", "Updates"), ("Settings", "Settings") })
        {
            var button = new LauncherNavigationButton { Text = T(title), UseMnemonic = false, Width = 190, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = _palette.Sidebar, ForeColor = _palette.Primary };
            button.Click += (_, _) => ShowPage(page);
            sidebar.Controls.Add(button);
        }
        sidebar.Controls.Add(Button("Engine website", () => OpenExternal(WebsiteUrl, null, "Could not open the engine website: {0}")));
        // Docking follows reverse order of addition: the status bar, added last, takes the full
        // bottom first, then the sidebar takes the left, and the page fills what remains.
        Controls.Add(_page);
        Controls.Add(sidebar);
        Controls.Add(_status);
        ShowPage(_currentPage);
    }

    /// <summary>
    /// Replaces the page content with a freshly built page. Each builder reads the current
    /// settings, so calling ShowPage is also how a list is refreshed after a change.
    /// </summary>
    internal void ShowPage(string page)
    {
        _currentPage = page;
        // Disposing a control also removes it from the page.
        while (_page.Controls.Count > 0) _page.Controls[0].Dispose();
        // Any name other than the three listed falls through to Projects, so a stored startup page
        // outside the set still opens a page.
        var content = page switch
        {
            "Engines" => BuildEnginesPage(),
            "Updates" => BuildUpdatesPage(),
            "Settings" => BuildSettingsPage(),
            _ => BuildProjectsPage()
        };
        _page.Controls.Add(content);
    }

    /// <summary>
    /// An async lambda passed in as the click Action runs as async void, so the click handler
    /// returns at its first await.
    /// </summary>
    private Button Button(string key, Action click)
    {
        var button = new Button { Text = T(key), AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = _palette.Raised, ForeColor = _palette.Primary, Margin = new Padding(4) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A single-selection details list whose headers are translated and each 220 pixels wide. The
    /// Selected helpers on each page depend on MultiSelect being false.
    /// </summary>
    private ListView List(params string[] columns)
    {
        var list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill, BackColor = _palette.Field, ForeColor = _palette.Primary };
        foreach (var column in columns) list.Columns.Add(T(column), 220);
        return list;
    }

    /// <summary>
    /// Stacks controls in one column. Lists, nested tables and multiline text boxes each get a 100
    /// percent row and share the leftover height; every other control takes its natural height.
    /// </summary>
    private static TableLayoutPanel Rows(params Control[] rows)
    {
        var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = rows.Length, Padding = new Padding(16), Dock = DockStyle.Fill };
        foreach (var row in rows)
        {
            layout.RowStyles.Add(row is ListView or TableLayoutPanel or TextBox { Multiline: true } ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            row.Dock = DockStyle.Fill;
            layout.Controls.Add(row);
        }
        return layout;
    }

    /// <summary>
    /// A wrapping, auto-sized row used for button bars and for caption-and-field pairs.
    /// </summary>
    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        flow.Controls.AddRange(controls);
        return flow;
    }

    private void SetStatus(string text) => _status.Text = text;

    // Projects

    private Control BuildProjectsPage()
    {
        // Fill rebuilds the list on every keystroke in the search box. The header set depends on
        // ShowProjectPaths, and the cell arrays in Fill must follow the same column order.
        var search = new TextBox { Width = 320, PlaceholderText = T("Search projects") };
        var columns = _settings.Personalization.ShowProjectPaths
            ? new[] { "Project", "Engine version", "Location", "Last opened" }
            : new[] { "Project", "Engine version", "Last opened" };
        var list = List(columns);
        void Fill()
        {
            list.Items.Clear();
            // Filtering happens after sorting and is a case-insensitive substring match on the
            // name. An empty search matches every project, because Contains with an empty string
            // is true.
            var projects = _settings.Personalization.SortProjects(_settings.Projects)
                .Where(project => project.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            foreach (var project in projects)
            {
                // A project whose folder has gone stays listed, marked as missing, so it can still
                // be removed from the list.
                var name = Directory.Exists(project.Path) ? project.Name : T("{0}  (Missing)", project.Name);
                var cells = _settings.Personalization.ShowProjectPaths
                    ? new[] { name, project.EngineVersion, project.Path, project.LastOpenedUtc }
                    : new[] { name, project.EngineVersion, project.LastOpenedUtc };
                // Tag holds the record itself; Selected reads it back, and "Remove from list"
                // removes that same instance.
                list.Items.Add(new ListViewItem(cells) { Tag = project });
            }
            // The status line is written only when no row is shown. The message depends on whether
            // there are no projects at all or the search filtered them all out.
            if (list.Items.Count == 0)
                SetStatus(T(_settings.Projects.Count == 0 ? "No projects yet. Create a project or locate an existing one." : "No projects match your search."));
        }
        // Null unless exactly one row is selected.
        LauncherProjectRecord? Selected() => list.SelectedItems.Count == 1 ? (LauncherProjectRecord)list.SelectedItems[0].Tag : null;
        search.TextChanged += (_, _) => Fill();
        // Activating a row, by double-click or Enter, opens the project the same way as the "Open
        // selected" button.
        list.ItemActivate += async (_, _) => { if (Selected() is { } project) await OpenProjectAsync(project); };
        var buttons = Flow(
            search,
            Button("Open selected", async () => { if (Selected() is { } project) await OpenProjectAsync(project); }),
            Button("New project", ShowNewProjectDialog),
            Button("Open", () =>
            {
                using var dialog = new FolderBrowserDialog { Description = T("Select a MelreTra project folder") };
                if (dialog.ShowDialog(this) == DialogResult.OK) AddExistingProject(dialog.SelectedPath);
            }),
            Button("Remove from list", () =>
            {
                if (Selected() is not { } project) return;
                // Only the record is dropped from settings; the project folder on disk is left
                // untouched.
                _settings.Projects.Remove(project);
                SaveSettings();
                ShowPage("Projects");
                SetStatus(T("Removed '{0}' from the recent projects list. Files were not deleted.", project.Name));
            }),
            Button("Show in Explorer", () => { if (Selected() is { } project) OpenExternal(project.Path, null, "Could not open '{0}': {1}", project.Name); }));
        Fill();
        return Rows(buttons, list);
    }

    /// <summary>Adds a folder holding Project.yaml to the list, or reports why it cannot.</summary>
    internal LauncherProjectRecord? AddExistingProject(string folder)
    {
        // The folder is compared in full form and ignoring case, so picking an already listed
        // folder again returns its existing record. No duplicate is added.
        var path = Path.GetFullPath(folder);
        if (!File.Exists(Path.Combine(path, "Project.yaml")))
        {
            SetStatus(T("Select a MelreTra project folder"));
            return null;
        }
        var project = _settings.Projects.FirstOrDefault(record => string.Equals(record.Path, path, StringComparison.OrdinalIgnoreCase));
        if (project is null)
        {
            var document = YamlUtility.Load<ProjectFile>(Path.Combine(path, "Project.yaml"));
            // A newly found project is tagged with the Hub's own engine version; only its name is
            // read from Project.yaml.
            project = new LauncherProjectRecord { Name = document.Name, Path = path, EngineVersion = EngineVersion.Current };
            _settings.Projects.Add(project);
        }
        // The parent folder becomes the last project location, which DefaultProjectLocation falls
        // back to.
        _settings.LastProjectDirectory = Path.GetDirectoryName(path) ?? string.Empty;
        SetStatus(string.Empty);
        SaveSettings();
        ShowPage("Projects");
        return project;
    }

    /// <summary>
    /// Starts the project's editor with a startup token and waits until the editor writes its
    /// startup status, exits, or the wait times out.
    /// </summary>
    internal async Task<EditorStartupOutcomeKind> OpenProjectAsync(LauncherProjectRecord project)
    {
        string editor;
        try
        {
            // The project's engine version is resolved against the discovered engines, with the
            // editor path beside this Hub also passed in. Any of the three caught error types ends
            // the open with its message in the status line.
            editor = LauncherProjectEngineResolver.Resolve(project.EngineVersion, _engines.Discover(),
                Path.Combine(AppContext.BaseDirectory, "MelreTra.Editor.exe"));
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException)
        {
            SetStatus(error.Message);
            return EditorStartupOutcomeKind.Failed;
        }
        if (!Directory.Exists(project.Path))
        {
            SetStatus(T("{0}  (Missing)", project.Name));
            return EditorStartupOutcomeKind.Failed;
        }
        // .NET is checked before anything starts. If the user declines the install, or the install
        // does not end ready, the open stops with Failed.
        if (!(await DotNetEnvironmentOperation.CheckAsync(default)).IsReady)
        {
            if (!Confirm("Opening a project requires .NET 10 Desktop Runtime and SDK. Install the missing components now? Existing compatible versions are reused."))
            {
                SetStatus(T("Install the missing components before opening a project. Hub updates remain available."));
                return EditorStartupOutcomeKind.Failed;
            }
            if (await InstallEnvironmentAsync() is not { IsReady: true }) return EditorStartupOutcomeKind.Failed;
        }
        // A new token is made for each start, and the status path is built from the project and
        // that token, so the wait reads only this start's answer.
        var token = Guid.NewGuid().ToString("N");
        var statusPath = LauncherDataPaths.GetStartupStatusPath(project.Path, token);
        var logPath = LauncherDataPaths.GetProjectLogPath(project.Path, "Editor.log");
        SetStatus(T("Starting '{0}'...", project.Name));
        Process? process;
        try
        {
            // The editor is started directly, without the shell, with its own folder as working
            // directory. The project and log paths are quoted because they can contain spaces; the
            // "N" token is 32 hex digits and needs no quotes.
            process = Process.Start(new ProcessStartInfo(editor)
            {
                Arguments = $"--project \"{project.Path}\" --startup-token {token} --log \"{logPath}\"",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(editor)!
            });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException)
        {
            process = null;
            Trace.WriteLine(error);
        }
        // Process.Start can also return null without throwing; that case takes the same failure
        // path.
        if (process is null)
        {
            SetStatus(T("MelreTra Editor process could not be started."));
            return EditorStartupOutcomeKind.Failed;
        }
        using (process)
        {
            // The process is disposed after the wait. ExitCode is read inside the using block, and
            // only for UnexpectedExit, when the process is known to have ended.
            var outcome = await WaitForEditorAsync(process, statusPath);
            var message = outcome.Kind switch
            {
                EditorStartupOutcomeKind.Ready => T("Opened '{0}'.", project.Name),
                EditorStartupOutcomeKind.Failed => T("The Editor reported a startup failure.") + " " + outcome.Message,
                EditorStartupOutcomeKind.UnexpectedExit => T("The Editor process exited before its first frame (exit code {0}).", process.ExitCode),
                _ => T("The Editor startup timed out. See the log for details.")
            };
            // Every outcome except Ready has the log path appended so the user can find the
            // details.
            SetStatus(outcome.Kind == EditorStartupOutcomeKind.Ready ? message : message + " " + T("Log:") + " " + logPath);
            if (outcome.Kind == EditorStartupOutcomeKind.Ready)
            {
                // The open time is stored as round-trip ("O") text in UTC.
                project.LastOpenedUtc = DateTimeOffset.UtcNow.ToString("O");
                SaveSettings();
                // The await may have let the user move to another page, so the list is rebuilt
                // only if Projects is still showing.
                if (_currentPage == "Projects") ShowPage("Projects");
                if (_settings.Personalization.MinimizeOnOpen) WindowState = FormWindowState.Minimized;
            }
            return outcome.Kind;
        }
    }

    /// <summary>
    /// Polls every 100 ms. An existing status file is checked before the process state, and the
    /// file is deleted once it has been read. Any Outcome other than the exact text "Ready" counts
    /// as Failed.
    /// </summary>
    private static async Task<(EditorStartupOutcomeKind Kind, string Message)> WaitForEditorAsync(Process process, string statusPath)
    {
        var deadline = DateTime.UtcNow + EditorStartupTimeout;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(statusPath))
            {
                try
                {
                    var status = YamlUtility.Deserialize<EditorStartupStatus>(File.ReadAllText(statusPath));
                    File.Delete(statusPath);
                    return (status.Outcome == nameof(EditorStartupOutcomeKind.Ready) ? EditorStartupOutcomeKind.Ready : EditorStartupOutcomeKind.Failed, status.Message);
                }
                catch (IOException)
                {
                    // The editor is still writing the file; it is read again on the next poll.
                }
            }
            else if (process.HasExited)
            {
                return (EditorStartupOutcomeKind.UnexpectedExit, string.Empty);
            }
            await Task.Delay(100);
        }
        // Reached when neither a readable status file nor a process exit was seen within two
        // minutes. The editor process is not stopped.
        return (EditorStartupOutcomeKind.TimedOut, string.Empty);
    }

    /// <summary>
    /// A modal dialog. Create closes it only when CreateProject succeeds; otherwise the error
    /// replaces the hint text and the dialog stays open for another try.
    /// </summary>
    private void ShowNewProjectDialog()
    {
        using var dialog = new Form { Text = T("New project"), ClientSize = new Size(560, 260), StartPosition = FormStartPosition.CenterParent, BackColor = _palette.Panel, ForeColor = _palette.Primary, Font = Font };
        var name = new TextBox { Width = 480, Text = "New Project" };
        var location = new TextBox { Width = 400, Text = DefaultProjectLocation() };
        var engine = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        // DefaultIfEmpty puts the Hub's own version in the list when no engine is found, so index
        // 0 always exists.
        engine.Items.AddRange(_engines.Discover().Select(installed => installed.Version).DefaultIfEmpty(EngineVersion.Current).Cast<object>().ToArray());
        engine.SelectedIndex = 0;
        var message = new Label { AutoSize = true, ForeColor = _palette.Warning, Text = T("Create a clean MelreTra project. Add extension packages later from Package Manager.") };
        var browse = Button("Browse...", () =>
        {
            using var folder = new FolderBrowserDialog { Description = T("Select the folder that will contain the new project") };
            if (folder.ShowDialog(dialog) == DialogResult.OK) location.Text = folder.SelectedPath;
        });
        var create = Button("Create project", () =>
        {
            try
            {
                CreateProject(name.Text, location.Text, (string)engine.SelectedItem);
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            {
                message.Text = error.Message;
            }
        });
        dialog.Controls.Add(Rows(new Label { Text = T("Project name"), AutoSize = true }, name, Flow(location, browse), Flow(new Label { Text = T("Engine version"), AutoSize = true }, engine), message, Flow(create, Button("Cancel", dialog.Close))));
        // Only a successful Create sets OK, so the Projects page is rebuilt only when a project
        // was made.
        if (dialog.ShowDialog(this) == DialogResult.OK) ShowPage("Projects");
    }

    /// <summary>
    /// The configured default folder comes first and the last used folder second. When both are
    /// blank, a Projects folder under the installation root is used.
    /// </summary>
    private string DefaultProjectLocation() =>
        new[] { _settings.Personalization.DefaultProjectDirectory, _settings.LastProjectDirectory }
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path))
        ?? Path.Combine(LauncherInstallationPaths.ResolveRoot(), "Projects");

    /// <summary>
    /// Builds the project in a creation workspace beside the target (Project.yaml and the project
    /// templates of the engine's required packages), then moves it into place and lists it.
    /// </summary>
    internal LauncherProjectRecord CreateProject(string name, string location, string engineVersion)
    {
        // Every check runs before the disk is touched. An existing empty target folder is
        // accepted; a file, or a folder with any entry, is rejected.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException(T("Enter a project name."));
        if (string.IsNullOrWhiteSpace(location)) throw new ArgumentException(T("Choose a location for the new project."));
        // The name becomes a folder name, so invalid file-name characters and the two dot names,
        // which would mean the location itself or its parent, are rejected.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            throw new ArgumentException(T("Project name contains characters that cannot be used in a folder name."));
        var target = Path.Combine(Path.GetFullPath(location), name);
        if (File.Exists(target) || Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            throw new IOException(T("The target folder is not empty: {0}", target));
        // The workspace sits in the same location as the target, so the final Directory.Move does
        // not cross volumes. The random suffix keeps one workspace apart from any other.
        var workspace = new LauncherProjectWorkspace(Path.Combine(Path.GetFullPath(location), ".melretra-project-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(workspace.RootPath);
        try
        {
            YamlUtility.Save(new ProjectFile { Name = name }, Path.Combine(workspace.RootPath, "Project.yaml"));
            // Required packages are taken from those found for the selected engine version, and
            // their project templates are copied into the workspace.
            var required = _packages.Discover(null, engineVersion).Where(package => package.IsRequired).ToArray();
            LauncherPackageProjectTemplates.Copy(workspace, required);
            // Directory.Move fails if the destination exists. The empty target accepted above is
            // therefore deleted first; a non-recursive delete removes it only while it is still
            // empty.
            if (Directory.Exists(target)) Directory.Delete(target);
            Directory.Move(workspace.RootPath, target);
        }
        catch
        {
            // A failure at any step deletes the half-built workspace and rethrows, so the error
            // message reaches the dialog.
            if (Directory.Exists(workspace.RootPath)) Directory.Delete(workspace.RootPath, true);
            throw;
        }
        // The project is recorded only after the move has succeeded. Its open time is set now, so
        // it already carries a last-opened value.
        var project = new LauncherProjectRecord { Name = name, Path = target, EngineVersion = engineVersion, LastOpenedUtc = DateTimeOffset.UtcNow.ToString("O") };
        _settings.Projects.Add(project);
        _settings.LastProjectDirectory = Path.GetFullPath(location);
        SaveSettings();
        SetStatus(T("Project path: {0}\nRequired packages will be referenced automatically.", target));
        return project;
    }

    // Engines & packages

    private Control BuildEnginesPage()
    {
        // The left side lists installed engines above a details box. The right side shows either
        // the full package graph or a diagram rooted at one package. Choosing an engine reloads
        // the packages for that engine's version.
        IReadOnlyList<LauncherEngineInfo> engines;
        try
        {
            engines = _engines.Discover();
            SetStatus(T("Found {0} engine version(s).", engines.Count));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            engines = [];
            SetStatus(T("Could not read installed engines: {0}", error.Message));
        }
        var engineList = List("Installed engines", "Location");
        foreach (var engine in engines) engineList.Items.Add(new ListViewItem([engine.DisplayName, engine.DirectoryPath]) { Tag = engine });
        var details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = _palette.Field, ForeColor = _palette.Primary, Text = T("Select an installed engine to inspect its details.") };
        var graph = new PackageDependencyGraphControl();
        var diagram = new PackageDependencyDiagramControl { Visible = false };
        graph.SetAppearance(_palette, _language);
        diagram.SetAppearance(_palette, _language);
        // Shared by the local functions: ShowPackages replaces it, while Describe and "Open
        // Documentation" look ids up in it.
        IReadOnlyList<LauncherPackageInfo> packages = [];
        LauncherEngineInfo? SelectedEngine() => engineList.SelectedItems.Count == 1 ? (LauncherEngineInfo)engineList.SelectedItems[0].Tag : null;
        // With no engine selected, the Hub's own version decides which packages are shown.
        string EngineVersionShown() => SelectedEngine()?.Version ?? EngineVersion.Current;
        void ShowPackages()
        {
            var version = EngineVersionShown();
            try
            {
                packages = _packages.Discover(null, version);
                SetStatus(T("Found {0} package(s) and {1} project package(s) for MelreTra {2}.",
                    packages.Count(package => package.Type == "package"), packages.Count(package => package.Type == "project"), version));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                packages = [];
                SetStatus(T("Could not read available packages: {0}", error.Message));
            }
            // Every reload switches from the diagram back to the full graph, which is what "Back
            // to all packages" relies on.
            diagram.Visible = false;
            graph.Visible = true;
            // The graph covers every listed package. When it is empty, the text shown depends on
            // whether any package was found at all.
            graph.SetGraph(LauncherPackageGraph.Create(packages, packages.Select(package => package.Id)), null,
                packages.Count == 0 ? "No compatible packages for this engine version." : "No packages match the current type and search");
            if (SelectedEngine() is { } engine)
                details.Text = T("Version {0}", engine.Version) + Environment.NewLine + T("Location\n{0}", engine.DirectoryPath) + Environment.NewLine + T(engine.Description);
        }
        void Describe(string? id)
        {
            if (packages.FirstOrDefault(package => package.Id == id) is not { } package) return;
            details.Text = package.SelectionLabel + Environment.NewLine + package.Description
                + Environment.NewLine + package.DescribeContents(_language);
        }
        graph.PackageSelected += Describe;
        diagram.PackageSelected += Describe;
        // Activating a package in the graph swaps in a diagram rooted at that package. Activating
        // one inside the diagram re-roots it over the same graph.
        graph.PackageActivated += id =>
        {
            diagram.SetRoot(new PackageDependencyIndex(graph.Graph), id);
            graph.Visible = false;
            diagram.Visible = true;
        };
        diagram.PackageActivated += id => diagram.SetRoot(new PackageDependencyIndex(graph.Graph), id);
        engineList.SelectedIndexChanged += (_, _) => ShowPackages();
        var views = new Panel { Dock = DockStyle.Fill };
        // The chained assignment docks both views to fill the panel. Only one of them is visible
        // at a time.
        graph.Dock = diagram.Dock = DockStyle.Fill;
        views.Controls.Add(graph);
        views.Controls.Add(diagram);
        var split = new TableLayoutPanel { ColumnCount = 2, RowCount = 1 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        split.Controls.Add(Rows(engineList, details), 0, 0);
        split.Controls.Add(views, 1, 0);
        // Refresh re-reads the resolved packages root and rebuilds the page. The GitHub dialog is
        // modal and receives the engine version shown at that moment.
        var buttons = Flow(
            Button("Refresh", () => { _packages.Refresh(_packages.ResolvePackagesRoot()); ShowPage("Engines"); }),
            Button("Back to all packages", ShowPackages),
            Button("GitHub packages", () =>
            {
                using var form = new GitHubPackagesForm(_gitHubPackages, _gitHub, _language, _palette, EngineVersionShown());
                form.ShowDialog(this);
                // A package change while the dialog was open has already replaced this page.
                if (!graph.IsDisposed) ShowPackages();
            }),
            Button("Open Documentation", () =>
            {
                // The documentation of the package selected in the graph comes first. With no
                // package selected, the selected engine's documentation path is used, and with no
                // engine either, the path is null.
                var path = graph.SelectedId is { } id && packages.FirstOrDefault(package => package.Id == id) is { } package
                    ? LauncherPackageCatalog.FindDocumentation(package.DirectoryPath)
                    : SelectedEngine()?.DocumentationPath;
                if (path is null || !File.Exists(path)) SetStatus(T("Documentation is not available for '{0}'.", graph.SelectedId ?? EngineVersionShown()));
                else OpenExternal(path, "Opened documentation for '{0}'.", "Could not open documentation for '{0}': {1}", Path.GetFileName(path));
            }));
        ShowPackages();
        return Rows(buttons, split);
    }

    // Updates

    private Control BuildUpdatesPage()
    {
        // Progress<T> captures the UI context it is created on, so reports from the update service
        // reach the status line on the UI thread.
        var root = LauncherInstallationPaths.ResolveRoot();
        var statistics = new LauncherUpdateStatistics { AutoSize = true };
        statistics.SetPresentation(_palette, key => T(key));
        var changes = List("Change", "File", "Size");
        var message = new Label { AutoSize = true, Text = T("Check the main branch for Hub, engine and package updates. Review changes before installing.") };
        var progress = new Progress<LauncherUpdateProgress>(value => SetStatus(T(value.Message)));
        var confirm = Button("Confirm update and restart", async () => await InstallUpdateAsync(progress));
        // The confirm button starts enabled only when a plan with updates is still kept from an
        // earlier check.
        confirm.Enabled = _plan?.HasUpdates == true;
        var check = Button("Check for updates", async () =>
        {
            SetStatus(T("Checking the remote snapshot and local installation..."));
            try
            {
                // A successful check replaces _plan and refills the list. A failed one leaves the
                // earlier plan and the button state as they were.
                _plan = await _updates.CheckAsync(root, progress, default);
                statistics.SetChanges(_plan.Changes);
                changes.Items.Clear();
                // A negative size marks a change whose size is not known yet.
                foreach (var change in _plan.Changes) changes.Items.Add(new ListViewItem([T(change.Kind.ToString()), change.Path, change.Size < 0 ? T("Size pending") : change.Size.ToString("N0")]));
                message.Text = _plan.CommitMessage;
                confirm.Enabled = _plan.HasUpdates;
                SetStatus(T(_plan.HasUpdates ? "Updates available. Review changes, then confirm." : "This installation is up to date."));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or GitCommandException or OperationCanceledException or UnauthorizedAccessException)
            {
                SetStatus(T("Could not check for updates") + ": " + error.Message);
            }
        });
        // An install that stopped halfway leaves its pending marker; only recovery is offered then.
        var pending = Path.Combine(root, ".melretra-update-pending.json");
        // While the marker exists, check and confirm are disabled and the page shows only
        // recovery. The marker's PlanPath names the plan that is handed to the recovery installer.
        if (File.Exists(pending))
        {
            check.Enabled = confirm.Enabled = false;
            message.Text = T("An interrupted update needs recovery") + Environment.NewLine + T("Restore the previous installation from its local backup before checking for another update.");
            var recover = Button("Recover interrupted update", async () =>
            {
                SetStatus(T("Starting recovery..."));
                try
                {
                    // GetProperty throws KeyNotFoundException when PlanPath is absent; that case
                    // is caught and reported like a read error.
                    using var marker = JsonDocument.Parse(File.ReadAllText(pending));
                    await StartInstallerAsync(marker.RootElement.GetProperty("PlanPath").GetString()!, "--recover-update", "Recovery could not start. The backup has been kept.");
                }
                catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    SetStatus(T("Recovery could not start. The backup has been kept.") + " " + error.Message);
                }
            });
            return Rows(new Label { AutoSize = true, Text = T("Installation: {0}", root) }, message, Flow(recover, new Label { AutoSize = true, Text = T("Recovery does not need a network connection. Hub will close and restart.") }), changes);
        }
        return Rows(new Label { AutoSize = true, Text = T("Installation: {0}", root) }, message, Flow(check, confirm), statistics, changes);
    }

    /// <summary>
    /// Downloads the checked plan, then hands it to an installer copy of the Hub that waits for this
    /// process to exit, installs, and starts the updated Hub.
    /// </summary>
    private async Task InstallUpdateAsync(IProgress<LauncherUpdateProgress> progress)
    {
        // Runs only with a checked plan that has updates. This process's id and start time go into
        // the plan; together they identify the process even if the id is later reused.
        if (_plan is not { HasUpdates: true } plan) return;
        try
        {
            SetStatus(T("Downloading update files..."));
            using var self = Process.GetCurrentProcess();
            // A copy of the plan record is downloaded with the parent fields set. The returned
            // plan supplies the PlanPath given to the installer.
            plan = await _updates.DownloadAsync(plan with { ParentProcessId = self.Id, ParentProcessStartTimeUtcTicks = self.StartTime.ToUniversalTime().Ticks },
                progress, default);
            SetStatus(T("Starting the update installer..."));
            await StartInstallerAsync(plan.PlanPath, "--install-update", "Update could not start. The installed engine was not changed.");
        }
        catch (Exception error) when (error is IOException or InvalidDataException or GitCommandException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            SetStatus(T("Update could not start. The installed engine was not changed.") + " " + error.Message);
        }
    }

    /// <summary>
    /// Copies this Hub beside the plan and starts the copy on it, then closes once the copy's
    /// window is up, so the installation's files are free to replace.
    /// </summary>
    private async Task StartInstallerAsync(string planPath, string mode, string failure)
    {
        // Every file beside the executable is copied, overwriting older copies, into an installer
        // folder next to the plan. The copy runs from there, so it does not hold the
        // installation's own files open.
        var installer = Path.Combine(Path.GetDirectoryName(planPath)!, "installer");
        Directory.CreateDirectory(installer);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(installer, Path.GetFileName(file)), true);
        var ready = Path.Combine(installer, "ready");
        // Any ready file left from an earlier run is removed first, so only the new copy's signal
        // counts.
        File.Delete(ready);
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(installer, Path.GetFileName(System.Windows.Forms.Application.ExecutablePath)))
        {
            Arguments = $"{mode} \"{planPath}\"",
            UseShellExecute = false
        });
        while (process is { HasExited: false } && !File.Exists(ready)) await Task.Delay(100);
        // The loop ends when the ready file appears or the copy exits; a null process skips it.
        // The ready file closes this window, while an exit without it keeps the Hub open and shows
        // the failure text.
        if (File.Exists(ready)) Close();
        else SetStatus(T(failure));
    }

    // Settings

    private Control BuildSettingsPage()
    {
        // Each control starts from the saved preferences. Nothing changes until Apply builds a new
        // preferences object and passes it to ApplySettings.
        var current = _settings.Personalization;
        ComboBox Choice(string selected, params string[] values)
        {
            var box = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(values);
            // A saved value that is not among the choices leaves the box with no selection.
            box.SelectedItem = selected;
            return box;
        }
        var language = Choice(current.Language, "system", "zh-CN", "en");
        var theme = Choice(current.Theme, "Dark", "Light");
        var accent = Choice(current.AccentColor, "Teal", "Blue", "Purple", "Orange", "Rose");
        var startup = Choice(current.StartupPage, "Projects", "Engines");
        var order = Choice(current.ProjectSort, "Last opened", "Name A–Z", "Name Z–A");
        var paths = new CheckBox { AutoSize = true, Text = T("Show project location column"), Checked = current.ShowProjectPaths };
        var minimize = new CheckBox { AutoSize = true, Text = T("Minimize Hub after the editor is ready"), Checked = current.MinimizeOnOpen };
        var folder = new TextBox { Width = 420, Text = current.DefaultProjectDirectory, PlaceholderText = T("Use the most recent project location") };
        Label Caption(string key) => new() { AutoSize = true, Text = T(key), Width = 180 };
        var apply = Button("Apply settings", () =>
        {
            var chosen = new LauncherPersonalization
            {
                Language = (string)language.SelectedItem,
                Theme = (string)theme.SelectedItem,
                AccentColor = (string)accent.SelectedItem,
                StartupPage = (string)startup.SelectedItem,
                ProjectSort = (string)order.SelectedItem,
                ShowProjectPaths = paths.Checked,
                MinimizeOnOpen = minimize.Checked,
                DefaultProjectDirectory = folder.Text
            };
            if (ApplySettings(chosen) is { } error) SetStatus(error);
        });
        var defaults = Button("Restore defaults", () =>
        {
            // Fills the controls from a fresh preferences object; nothing is saved until Apply is
            // pressed.
            var initial = new LauncherPersonalization();
            language.SelectedItem = initial.Language;
            theme.SelectedItem = initial.Theme;
            accent.SelectedItem = initial.AccentColor;
            startup.SelectedItem = initial.StartupPage;
            order.SelectedItem = initial.ProjectSort;
            paths.Checked = initial.ShowProjectPaths;
            minimize.Checked = initial.MinimizeOnOpen;
            folder.Text = initial.DefaultProjectDirectory;
            SetStatus(T("Defaults selected. Apply settings to save them."));
        });
        var runtime = new Label { AutoSize = true, Text = T("Desktop Runtime: checking...") };
        var sdk = new Label { AutoSize = true, Text = T(".NET SDK: checking...") };
        void ShowEnvironment(DotNetEnvironmentSnapshot found)
        {
            runtime.Text = T("Desktop Runtime: {0}", found.DesktopRuntimeVersion ?? T("Not installed"));
            sdk.Text = T(".NET SDK: {0}", found.SdkVersion ?? T("Not installed"));
        }
        // Opening the page only fills the two lines; the button also reports the result below.
        async void CheckEnvironment(bool report)
        {
            if (report) SetStatus(T("Checking installed .NET environments..."));
            // The check runs without cancellation. A missing component comes back as a null
            // version, which ShowEnvironment shows as "Not installed".
            var found = await DotNetEnvironmentOperation.CheckAsync(default);
            ShowEnvironment(found);
            if (report) SetStatus(found.IsReady ? T("Environment ready. Compatible installations are reused.") : found.MissingComponents);
        }
        CheckEnvironment(false);
        var install = Button("Install missing components", async () =>
        {
            // The labels are updated only when the install returned a result. Null means it failed
            // and has already reported the reason in the status line.
            if (Confirm("Hub will check again and install only missing .NET 10 components from Microsoft. Existing compatible versions are kept. Continue?")
                && await InstallEnvironmentAsync() is { } result)
                ShowEnvironment(result.Snapshot);
        });
        return Rows(
            new Label { AutoSize = true, Text = T("Development environment") }, Flow(runtime, sdk, Button("Check environment", () => CheckEnvironment(true)), install),
            new Label { AutoSize = true, Text = T("Existing compatible installations are reused. Only missing components are installed.") },
            new Label { AutoSize = true, Text = T("Personalize this Hub. These preferences are independent of engine and project settings.") },
            Flow(Caption("Language"), language), Flow(Caption("Theme"), theme), Flow(Caption("Accent color"), accent),
            Flow(Caption("Startup page"), startup), Flow(Caption("Project order"), order), paths, minimize,
            Flow(Caption("Default project folder"), folder), Flow(apply, defaults));
    }

    /// <summary>
    /// A Yes/No box titled "Development environment" with the question key translated; only Yes
    /// returns true.
    /// </summary>
    private bool Confirm(string question)
        => MessageBox.Show(this, T(question), T("Development environment"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Installs the missing .NET components, showing each step and the outcome; null when the install failed.</summary>
    private async Task<DotNetEnvironmentInstallResult?> InstallEnvironmentAsync()
    {
        // Byte counts and a percentage are shown only when the total size is known.
        var progress = new Progress<DotNetEnvironmentProgress>(value =>
            SetStatus(value.TotalBytes > 0 ? $"{T(value.Message)} {value.Percent:0}% ({value.BytesReceived:N0} / {value.TotalBytes:N0})" : T(value.Message)));
        try
        {
            var result = await DotNetEnvironmentOperation.InstallAsync(_settings.DotNetReleaseInformation, progress, default);
            // Outcomes are checked in order: cancelled first, then restart needed, then ready, and
            // otherwise components are still missing.
            SetStatus(T(result.Cancelled ? "Environment installation cancelled. You can retry when ready."
                : result.RestartRequired ? "Restart Windows, then check the environment again."
                : result.IsReady ? "Environment ready. Compatible installations are reused."
                : "Required .NET components are still missing. Check the installer result and retry."));
            return result;
        }
        catch (OperationCanceledException)
        {
            SetStatus(T("Environment operation cancelled."));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or WebException or JsonException or KeyNotFoundException
                                          or InvalidOperationException or UriFormatException or NotSupportedException or UnauthorizedAccessException
                                          or System.ComponentModel.Win32Exception)
        {
            SetStatus(T("Environment check or installation failed: {0}", error.Message));
        }
        return null;
    }

    /// <summary>Validates and saves the preferences, then rebuilds the window in them; returns the error, if any.</summary>
    internal string? ApplySettings(LauncherPersonalization chosen)
    {
        // A blank folder is allowed and means the most recent location. A non-blank folder must be
        // an absolute path, contain no invalid characters and not name an existing file.
        var folder = chosen.DefaultProjectDirectory.Trim();
        if (folder.Length != 0)
        {
            if (folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return T("The default project folder contains invalid characters.");
            if (!Path.IsPathFullyQualified(folder)) return T("Choose an absolute folder path, or leave the default project folder blank.");
            if (File.Exists(folder)) return T("The default project folder points to a file. Choose a folder instead.");
        }
        chosen.Normalize();
        _settings.Personalization = chosen;
        // If saving fails, the new preferences stay in memory but the window is not rebuilt. The
        // save error already in the status line is returned.
        if (!SaveSettings()) return _status.Text;
        _language = new HubLocalization(chosen.Language);
        _palette = LauncherPalette.From(chosen);
        // BuildLayout recreates every control, which reopens the current page in the new language
        // and colours. The startup page is read only when the window is constructed.
        BuildLayout();
        SetStatus(T("Saved. Language, appearance and project options are applied; startup page takes effect next time."));
        return null;
    }

    /// <summary>
    /// Writes the whole settings object. IO and access errors become a status message and false;
    /// any other error propagates.
    /// </summary>
    private bool SaveSettings()
    {
        try
        {
            YamlUtility.Save(_settings, LauncherDataPaths.LauncherSettingsPath);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus(T("Could not save settings: {0}", error.Message));
            return false;
        }
    }

    /// <summary>
    /// Opens a file, folder or address with the system's default handler. On Unix, a shell-execute
    /// failure is retried once with xdg-open before the failure message is shown.
    /// </summary>
    private void OpenExternal(string target, string? success, string failure, params object[] arguments)
    {
        try
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono's shell cannot open a file, folder or address; the desktop's opener can.
                Process.Start(new ProcessStartInfo("xdg-open", $"\"{target}\"") { UseShellExecute = false })?.Dispose();
            }
            if (success is not null) SetStatus(T(success, arguments));
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            // The error message is appended as the last argument, so a failure text has one more
            // placeholder than its arguments: with arguments ["Demo"], the error fills {1} in
            // "Could not open '{0}': {1}".
            SetStatus(T(failure, [.. arguments, error.Message]));
        }
    }

    /// <summary>Project.yaml as a new project starts it.</summary>
    private sealed class ProjectFile : RuntimeProjectData
    {
        /// <summary>
        /// Format and Version are written to each new Project.yaml along with the fields of
        /// RuntimeProjectData.
        /// </summary>
        public string Format { get; set; } = "MelreTra.Project";
        public int Version { get; set; } = 1;
    }

    /// <summary>What the editor writes to its startup status file once it is ready or has failed.</summary>
    private sealed class EditorStartupStatus
    {
        /// <summary>
        /// Compared with the text "Ready"; any other value, including empty, is treated as a
        /// startup failure.
        /// </summary>
        public string Outcome { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
