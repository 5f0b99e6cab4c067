/*
 * A dialog that installs, updates and removes packages taken from Git sources, with three pages
 * chosen by the mode buttons. Every long action runs through RunAsync, which keeps one
 * CancellationTokenSource in _operation. While that field is set, page switches, checkbox edits
 * and the action buttons are locked, and closing the window becomes a cancel followed by a close.
 * Background progress reaches the UI through the Messages and Progress sinks, which write
 * _lastText and _lastProgress; a 100 ms timer reads both in RenderProgress. The Install page must
 * read a URL into _installPreview before it can apply. The Update page needs CheckUpdatesAsync to
 * fill _updates for every selected source first.
 */
using System.Diagnostics;
using MelreTra.Editor.Documents;
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed class GitHubPackagesForm : Form
{
    private readonly GitHubPackageManager _manager;
    private readonly GitHubPackageRepository _repository;
    private readonly TableLayoutPanel _layout = new();
    private readonly TableLayoutPanel _urlRow = new();
    private readonly TextBox _url = new();
    private readonly GitHubPackageListView _packages;
    private readonly Label _resultDetail = new();
    private readonly GitHubPackageProgressBar _progress;
    private readonly Label _hint = new();
    private readonly Label _status = new();
    private readonly Label _file = new();
    private readonly Label _summary = new();
    private readonly Label _resultTitle = new();
    private readonly Panel _result = new();
    private readonly Button _read = new LauncherNavigationButton();
    private readonly Button _check = new LauncherNavigationButton();
    private readonly Button _refresh = new LauncherNavigationButton();
    private readonly Button[] _modeButtons =
    {
        new LauncherNavigationButton(),
        new LauncherNavigationButton(),
        new LauncherNavigationButton()
    };
    private readonly Button _primary = new LauncherNavigationButton();
    private readonly Button _cancel = new LauncherNavigationButton();
    private readonly System.Windows.Forms.Timer _progressTimer = new() { Interval = 100 };
    private readonly Stopwatch _elapsed = new();
    private readonly LauncherPalette _palette;
    /// <summary>
    /// Remote releases from the last successful check of each source. A key's presence marks the
    /// source as checked, and RefreshInstalled, UpdateActions and ApplyAsync all rely on that.
    /// </summary>
    private readonly Dictionary<GitHubPackageSource, IReadOnlyList<GitHubPackageRelease>> _updates = [];
    /// <summary>
    /// Readable error text from a failed check of a source. It replaces the change summary in that
    /// source's rows and gives them the "Check failed" status.
    /// </summary>
    private readonly Dictionary<GitHubPackageSource, string> _checkErrors = [];
    /// <summary>
    /// Changes applied by the last update, keyed by source and package id. Once installed content
    /// matches remote, these rows still show "Updated" and what changed, instead of "No content
    /// changes".
    /// </summary>
    private readonly Dictionary<(GitHubPackageSource Source, string Id), GitHubPackageChanges> _completedChanges = [];
    private readonly HubLocalization _language;
    private readonly string _engineVersion;
    /// <summary>
    /// Releases read from the Git URL on the Install page. ApplyAsync installs exactly this list,
    /// and it is emptied when the URL or page changes, when a new read starts, or when an install
    /// finishes.
    /// </summary>
    private IReadOnlyList<GitHubPackageRelease> _installPreview = [];
    /// <summary>
    /// Source currently being checked, so RefreshInstalled can show "Checking..." on its rows.
    /// </summary>
    private GitHubPackageSource? _checkingSource;
    /// <summary>
    /// Non-null exactly while RunAsync is running an action, so it serves as the form-wide busy
    /// flag.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Latest operation message. The progress sink writes it and the timer reads it, both through
    /// Volatile.
    /// </summary>
    private string _lastText = "";
    private GitHubPackageProgress? _lastProgress;
    private GitHubPackagePage _page;
    /// <summary>
    /// Set when the user closes the window mid-operation. RunAsync's finally block then closes the
    /// form once the action has ended.
    /// </summary>
    private bool _closeAfterCancel;
    /// <summary>
    /// Suppresses the ItemCheck handler while the code itself changes rows or checkboxes, so
    /// programmatic changes are not spread again to other rows.
    /// </summary>
    private bool _changingRows;
    /// <summary>
    /// True while the result panel is showing. It stops RenderProgress from overwriting the final
    /// status, and stops RunAsync from replacing it with a completion summary.
    /// </summary>
    private bool _hasResult;
    /// <summary>
    /// True after a successful install. It hides the Read button and collapses the button row until
    /// the URL is edited or the page changes.
    /// </summary>
    private bool _installCompleted;

    internal GitHubPackagesForm(
        GitHubPackageManager manager,
        GitHubPackageRepository repository,
        HubLocalization language,
        LauncherPalette palette,
        string engineVersion)
    {
        _manager = manager;
        _repository = repository;
        _language = language;
        _palette = palette;
        _engineVersion = engineVersion;
        _packages = new GitHubPackageListView(palette);
        _progress = new GitHubPackageProgressBar(palette);
        Text = T("GitHub packages");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 720);
        MinimumSize = new Size(880, 640);
        BackColor = palette.Panel;
        ForeColor = palette.Primary;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ShowInTaskbar = false;
        MinimizeBox = false;
        Icon = ProjectLauncherForm.LoadWindowIcon();
        // The branding icons are tied to the window handle: they are created on each handle
        // creation and disposed when the handle is destroyed.
        var windowIcons = default(MelreTra.Tools.WindowsBrandingIcons);
        HandleCreated += (_, _) =>
            windowIcons = new MelreTra.Tools.WindowsBrandingIcons(Handle, "MelreTra.Launcher");
        HandleDestroyed += (_, _) =>
        {
            windowIcons?.Dispose();
            windowIcons = null;
        };
        _layout.Dock = DockStyle.Fill;
        _layout.Padding = new Padding(22, 16, 22, 16);
        _layout.ColumnCount = 1;
        // Seven rows: hint, mode tabs, URL row (index 2, zero height off the Install page),
        // buttons (index 3, collapsed after an install), the list filling the rest, result panel
        // (index 5, 0 until ShowResult sets 82) and the status block.
        _layout.RowCount = 7;
        _layout.BackColor = palette.Panel;
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var height in new[] { 48F, 46, 42, 44 })
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        foreach (var height in new[] { 0F, 78F })
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        Controls.Add(_layout);
        _hint.Dock = DockStyle.Fill;
        _hint.ForeColor = palette.Secondary;
        // With UseMnemonic off, an ampersand in the hint text shows literally instead of marking
        // an access key.
        _hint.UseMnemonic = false;
        _layout.Controls.Add(_hint, 0, 0);
        var modeRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = palette.Window,
            Padding = new Padding(3),
            WrapContents = false,
            AccessibleName = T("Package operations"),
            AccessibleRole = AccessibleRole.PageTabList
        };
        // Button order follows the page enum's numeric values. Each iteration captures its own
        // local page, so each button switches to its own page.
        for (var index = 0; index < _modeButtons.Length; index++)
        {
            var page = (GitHubPackagePage)index;
            var button = _modeButtons[index];
            Style(button, page.ToString(), false);
            button.Size = new Size(140, 34);
            button.Margin = new Padding(0, 0, 4, 0);
            button.AccessibleRole = AccessibleRole.PageTab;
            button.Click += (_, _) => SwitchPage(page);
            modeRow.Controls.Add(button);
        }
        _layout.Controls.Add(modeRow, 0, 1);
        _urlRow.Dock = DockStyle.Fill;
        _urlRow.ColumnCount = 2;
        _urlRow.RowCount = 1;
        _urlRow.Margin = Padding.Empty;
        _urlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
        _urlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _urlRow.Controls.Add(new Label
        {
            Text = T("Git URL"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        _url.Dock = DockStyle.Top;
        _url.Margin = new Padding(0, 5, 0, 0);
        _url.AccessibleName = T("Git URL");
        _url.BorderStyle = BorderStyle.FixedSingle;
        _url.BackColor = palette.Field;
        _url.ForeColor = palette.Primary;
        _url.PlaceholderText = "https://github.com/owner/repository.git?path=/Packages#main";
        // Editing the URL invalidates any earlier preview or completed install, so the URL must be
        // read again before the primary action is enabled. On the Install page the list, result
        // and progress are reset as well.
        _url.TextChanged += (_, _) =>
        {
            _installPreview = [];
            _installCompleted = false;
            if (_page == GitHubPackagePage.Install)
            {
                _packages.Items.Clear();
                HideResult();
                _hint.Text = T("Paste one Git URL. Every package version under that directory will be installed.");
                _status.Text = T("Paste a Git URL to begin.");
                _progress.Percent = 0;
                _summary.Text = _file.Text = "";
            }
            UpdateActions();
        };
        _urlRow.Controls.Add(_url, 1, 0);
        _layout.Controls.Add(_urlRow, 0, 2);
        var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        // One shared button row serves all pages; SwitchPage and UpdateActions decide which
        // buttons are visible.
        foreach (var button in new[] { _read, _check, _refresh, _primary, _cancel })
        {
            button.AutoSize = true;
            button.MinimumSize = new Size(130, 34);
            buttonRow.Controls.Add(button);
        }
        Style(_read, "Read GitHub packages");
        Style(_check, "Check updates");
        Style(_refresh, "Refresh");
        Style(_primary, "Install all versions", true);
        Style(_cancel, "Cancel");
        _primary.MinimumSize = new Size(190, 34);
        _layout.Controls.Add(buttonRow, 0, 3);
        _packages.Dock = DockStyle.Fill;
        _packages.AccessibleName = T("GitHub package sources");
        foreach (var text in new[] { "Package", "Installed versions", "Remote versions", "Package changes", "Status" })
            _packages.Columns.Add(T(text));
        _packages.SizeChanged += (_, _) => ResizeColumns();
        _packages.SelectedIndexChanged += (_, _) => UpdateActions();
        // Checkboxes work per source: ticking one row ticks every row of the same source, because
        // update and remove act on whole sources. For example, a source with two package ids shows
        // two rows, and checking one also checks the other. Checks are reverted while an operation
        // runs.
        _packages.ItemCheck += (_, args) =>
        {
            if (_changingRows)
                return;
            if (_operation is not null)
            {
                args.NewValue = args.CurrentValue;
                return;
            }
            // Every list item is created by Add, which stores its SourceRow in Tag.
            var checkedSource = ((SourceRow)_packages.Items[args.Index].Tag!).Source;
            // Setting item.Checked below fires ItemCheck again, and this flag turns those nested
            // calls into no-ops.
            _changingRows = true;
            try
            {
                foreach (ListViewItem item in _packages.Items)
                {
                    if (item.Index != args.Index &&
                        ((SourceRow)item.Tag!).Source == checkedSource)
                        item.Checked = args.NewValue == CheckState.Checked;
                }
            }
            finally
            {
                _changingRows = false;
            }
        };
        // ItemChecked fires after the state has changed, so UpdateActions sees the new checked set
        // here, which it could not in ItemCheck.
        _packages.ItemChecked += (_, _) => UpdateActions();
        _layout.Controls.Add(_packages, 0, 4);
        _result.Dock = DockStyle.Fill;
        _result.BackColor = palette.Raised;
        _result.Padding = new Padding(10, 4, 10, 4);
        _result.Visible = false;
        _resultTitle.Dock = DockStyle.Top;
        _resultTitle.Height = 24;
        _resultTitle.Font = new(Font, FontStyle.Bold);
        _resultDetail.Dock = DockStyle.Fill;
        _resultDetail.AutoEllipsis = true;
        _resultDetail.UseMnemonic = false;
        _resultDetail.BackColor = palette.Raised;
        _resultDetail.ForeColor = palette.Primary;
        _result.Controls.Add(_resultDetail);
        _result.Controls.Add(_resultTitle);
        _layout.Controls.Add(_result, 0, 5);
        // Status block rows: status text, a 10 px progress bar, current file, and summary.
        var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        foreach (var height in new[] { 22F, 10F, 22F, 22F })
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        foreach (var label in new[] { _status, _file, _summary })
        {
            label.Dock = DockStyle.Fill;
            label.AutoEllipsis = true;
            label.UseMnemonic = false;
            label.Margin = Padding.Empty;
        }
        _status.ForeColor = palette.Primary;
        _file.ForeColor = _summary.ForeColor = palette.Secondary;
        _file.Font = _summary.Font = new("Segoe UI", 9F);
        _progress.Dock = DockStyle.Fill;
        _progress.Margin = Padding.Empty;
        _progress.AccessibleName = T("Package operation progress");
        bottom.Controls.Add(_status, 0, 0);
        bottom.Controls.Add(_progress, 0, 1);
        bottom.Controls.Add(_file, 0, 2);
        bottom.Controls.Add(_summary, 0, 3);
        _layout.Controls.Add(bottom, 0, 6);
        // All three buttons go through RunAsync, which gives them busy locking, the progress
        // display, cancellation and error reporting.
        _read.Click += async (_, _) => await RunAsync(ReadAsync, "Read GitHub packages");
        _check.Click += async (_, _) => await RunAsync(CheckUpdatesAsync, "Check updates");
        // Refresh drops all check results, so rows fall back to "Not checked", then re-reads the
        // local installs.
        _refresh.Click += async (_, _) => await RunAsync(token =>
        {
            token.ThrowIfCancellationRequested();
            ClearChecks();
            RefreshInstalled();
            return Task.CompletedTask;
        }, "Refresh");
        _primary.Click += async (_, _) =>
        {
            // Remove first asks for confirmation, listing each selected source URL, with No as the
            // default button; any answer other than Yes stops here.
            if (_page == GitHubPackagePage.Remove &&
                MessageBox.Show(this,
                    T("Remove all locally installed versions from these sources?\n{0}",
                        string.Join("\n", SelectedSources().Select(row => row.Source.Url))),
                    T("GitHub packages"), MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            // The page name serves as the operation name: it is the first status text and appears
            // in the failure title.
            await RunAsync(ApplyAsync, _page.ToString());
        };
        // Cancel only requests cancellation. RunAsync clears the busy state once the action
        // actually stops, and meanwhile UpdateActions shows a disabled "Cancelling..." button.
        _cancel.Click += (_, _) =>
        {
            _operation?.Cancel();
            UpdateActions();
        };
        _progressTimer.Tick += (_, _) => RenderProgress();
        // Closing during an operation is postponed: the close is cancelled, the operation is asked
        // to stop, and RunAsync closes the form afterwards.
        FormClosing += (_, args) =>
        {
            if (_operation is null)
                return;
            args.Cancel = true;
            _closeAfterCancel = true;
            _operation.Cancel();
        };
        Disposed += (_, _) => _progressTimer.Dispose();
        SwitchPage(GitHubPackagePage.Install);
    }
    private void Style(Button button, string title, bool accent = false)
    {
        button.Text = T(title);
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = accent ? _palette.Accent : _palette.Field;
        button.ForeColor = accent ? Color.White : _palette.Primary;
        button.FlatAppearance.BorderColor = _palette.Border;
        button.Cursor = Cursors.Hand;
        button.Margin = new Padding(0, 3, 8, 0);
    }
    /// <summary>
    /// Ignored while busy. Otherwise it drops all check results, the preview and any result, then
    /// rebuilds the visible controls and the list for the new page. If the installed sources cannot
    /// be read, the error is logged and shown in the result panel rather than thrown out of the
    /// click handler.
    /// </summary>
    private void SwitchPage(GitHubPackagePage page)
    {
        if (_operation is not null)
            return;
        _page = page;
        ClearChecks();
        _installPreview = [];
        _installCompleted = false;
        HideResult();
        _urlRow.Visible = _read.Visible = page == GitHubPackagePage.Install;
        // A zero-height row 2 collapses the URL row outside the Install page.
        _layout.RowStyles[2].Height = page == GitHubPackagePage.Install ? 42 : 0;
        _check.Visible = page == GitHubPackagePage.Update;
        _refresh.Visible = page != GitHubPackagePage.Install;
        // Checkboxes appear only on Update and Remove, where several sources can be chosen at
        // once.
        _packages.CheckBoxes = page != GitHubPackagePage.Install;
        for (var index = 0; index < _modeButtons.Length; index++)
        {
            _modeButtons[index].BackColor = index == (int)page ? _palette.Raised : _palette.Window;
            _modeButtons[index].ForeColor = index == (int)page ? _palette.AccentText : _palette.Primary;
        }
        _hint.Text = T(page switch
        {
            GitHubPackagePage.Install =>
                "Paste one Git URL. Every package version under that directory will be installed.",
            GitHubPackagePage.Update =>
                "Check installed Git sources, then update every version from the selected sources.",
            _ =>
                "Remove all locally installed versions belonging to the selected Git sources."
        });
        _primary.Text = T(page switch
        {
            GitHubPackagePage.Install => "Install all versions",
            GitHubPackagePage.Update => "Update all versions",
            _ => "Remove selected sources"
        });
        _progress.Percent = 0;
        _file.Text = _summary.Text = "";
        if (page == GitHubPackagePage.Install)
        {
            _packages.Items.Clear();
            _status.Text = T("Paste a Git URL to begin.");
        }
        else
        {
            try
            {
                RefreshInstalled();
            }
            catch (Exception error)
            {
                _packages.Items.Clear();
                GitHubPackageDiagnostics.Write("Reading installed Git sources", error);
                ShowResult(T("{0} failed", T(page.ToString())), error.Message, false);
            }
        }
        UpdateActions();
    }
    /// <summary>
    /// Uses the receipt's display name when it is not blank. Otherwise it reads package.yaml from
    /// the package directory, after checking the path for reparse points, and takes the normalized
    /// definition's display name. IO, data and access errors fall back to the receipt id; other
    /// exceptions propagate.
    /// </summary>
    private static string InstalledName(InstalledGitHubPackage package)
    {
        if (!string.IsNullOrWhiteSpace(package.Receipt.DisplayName))
            return package.Receipt.DisplayName;
        try
        {
            LauncherUpdateService.EnsureNoReparsePoints(package.Directory, "package.yaml");
            var path = Path.Combine(package.Directory, "package.yaml");
            return PackageDefinitionLoader.Normalize(
                    YamlUtility.Deserialize<PackageDefinitionDocument>(File.ReadAllText(path)), "package.yaml")
                .DisplayName;
        }
        catch (Exception error) when (error is
            IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return package.Receipt.Id;
        }
    }
    private void ClearChecks()
    {
        _updates.Clear();
        _checkErrors.Clear();
        _completedChanges.Clear();
    }
    /// <summary>
    /// A row always has an installed package or a release, because its id comes from one of them.
    /// The installed receipt's id wins when both exist.
    /// </summary>
    private static string Id(SourceRow row) => row.Installed.FirstOrDefault()?.Receipt.Id ?? row.Releases[0].Document.Id;
    /// <summary>
    /// Builds the change column text from the non-empty lists. For example, one added entry a and
    /// one retained entry b give "New: a; Keep local: b" before translation, and all-empty lists
    /// give "No content changes".
    /// </summary>
    private string Changes(GitHubPackageChanges changes)
    {
        var parts = new List<string>();
        if (changes.Added.Count > 0)
            parts.Add(T("New: {0}", string.Join(", ", changes.Added)));
        if (changes.Modified.Count > 0)
            parts.Add(T("Content changed: {0}", string.Join(", ", changes.Modified)));
        if (changes.Retained.Count > 0)
            parts.Add(T("Keep local: {0}", string.Join(", ", changes.Retained)));
        return parts.Count == 0 ? T("No content changes") : string.Join("; ", parts);
    }
    private static GitHubPackageChanges Compare(SourceRow row) =>
        GitHubPackageChanges.Compare(row.Installed, row.Releases);
    /// <summary>
    /// Rebuilds the list from the manager's installed packages plus the cached check results.
    /// Selection (by source and id) and checked sources are captured first and restored after the
    /// items are cleared. There is one row per source and case-insensitive package id, taken from
    /// the union of installed and remote ids.
    /// </summary>
    private void RefreshInstalled()
    {
        var selection = _packages.SelectedItems.Cast<ListViewItem>()
            .Select(item => (SourceRow)item.Tag!)
            .Select(row => (row.Source, Id: Id(row)))
            .ToHashSet();
        var checkedSources = _packages.CheckedItems.Cast<ListViewItem>()
            .Select(item => ((SourceRow)item.Tag!).Source)
            .ToHashSet();
        var installed = _manager.Installed();
        _changingRows = true;
        _packages.BeginUpdate();
        try
        {
            _packages.Items.Clear();
            // Grouping starts from installed packages, so a remote id gets a row only when its
            // source already has something installed.
            foreach (var sourceGroup in installed.GroupBy(package => package.Receipt.Source))
            {
                // A source that has not been checked has no remote releases and reports nothing to
                // update.
                var releases = _updates.GetValueOrDefault(sourceGroup.Key, []);
                foreach (var id in sourceGroup.Select(package => package.Receipt.Id)
                    .Concat(releases.Select(release => release.Document.Id))
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var row = new SourceRow(sourceGroup.Key,
                        sourceGroup.Where(package => package.Receipt.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray(),
                        releases.Where(release => release.Document.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray());
                    var changes = Compare(row);
                    var completed = _completedChanges.GetValueOrDefault((sourceGroup.Key, id));
                    // Status precedence: Remove always shows "Installed". Otherwise the checks run
                    // in order: checking, failed, not checked, update available, updated by the
                    // last run, up to date. A failed source therefore never shows "Update
                    // available", even when it has older results.
                    var status = _page == GitHubPackagePage.Remove ? "Installed" :
                        _checkingSource == sourceGroup.Key ? "Checking..." :
                        _checkErrors.ContainsKey(sourceGroup.Key) ? "Check failed" :
                        !_updates.ContainsKey(sourceGroup.Key) ? "Not checked" :
                        changes.HasUpdates ? "Update available" : completed is not null ? "Updated" : "Up to date";
                    // After an update, the recorded changes replace the fresh comparison, which
                    // would now be empty. A source that has not been checked shows a dash.
                    var summary = _page == GitHubPackagePage.Remove ? T("All installed versions") :
                        _checkErrors.TryGetValue(
                            sourceGroup.Key, out var checkError) ? checkError :
                        !_updates.ContainsKey(sourceGroup.Key) ? "—" : Changes(completed ?? changes);
                    var item = Add(row, summary, T(status));
                    // Checks are restored per source, so every row of a previously checked source
                    // is checked again, including new rows from a fresh check.
                    item.Checked = checkedSources.Contains(sourceGroup.Key);
                    item.Selected = selection.Contains((sourceGroup.Key, id));
                }
            }
            // The first row is selected only when nothing was selected before the rebuild; a
            // previous selection that vanished leaves nothing selected.
            if (_packages.SelectedItems.Count == 0 && selection.Count == 0 && _packages.Items.Count > 0)
            {
                _packages.Items[0].Selected = true;
                _packages.Items[0].Focused = true;
            }
        }
        finally
        {
            _packages.EndUpdate();
            _changingRows = false;
        }
        // Counts distinct sources, not rows or versions.
        _status.Text = T("{0} installed Git source(s)",
            installed.Select(package => package.Receipt.Source).Distinct().Count());
        UpdateActions();
    }
    /// <summary>
    /// Creates and appends one list item for a row. The name comes from the first release's display
    /// name, or else from the first installed package through InstalledName. Versions are
    /// de-duplicated case-insensitively, ordered newest first by BPackageVersion.Comparer, and
    /// shown as a dash when empty.
    /// </summary>
    private ListViewItem Add(SourceRow row, string changes, string status)
    {
        var name = row.Releases.FirstOrDefault()?.Document.DisplayName ?? InstalledName(row.Installed[0]);
        var installed = string.Join(", ", row.Installed
            .Select(package => package.Receipt.PackageVersion)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderDescending(BPackageVersion.Comparer));
        var remote = string.Join(", ", row.Releases
            .Select(release => release.Document.PackageVersion)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderDescending(BPackageVersion.Comparer));
        var item = new ListViewItem(new[] { name, installed.Length == 0 ? "—" : installed,
            remote.Length == 0 ? "—" : remote, changes, status })
        {
            Tag = row,
            UseItemStyleForSubItems = false,
            ToolTipText = row.Source.Url + "\n" + Id(row) + "\n" + T("Installed versions") + ": " +
                installed + "\n" + T("Remote versions") + ": " +
                remote + "\n" + changes
        };
        // The colour is chosen by comparing against translated strings, so callers must pass a
        // status already run through T.
        if (status == T("Update available") || status == T("Updated"))
            item.SubItems[4].ForeColor = _palette.AccentText;
        else if (status == T("Check failed"))
            item.SubItems[4].ForeColor = _palette.Error;
        _packages.Items.Add(item);
        return item;
    }
    /// <summary>
    /// Checked rows take priority over selected rows. If there are neither, Install and Update use
    /// every row, while Remove uses none. All rows of each chosen source are then merged into one
    /// SourceRow. For example, if only row A of source S is selected and S also has row B, the
    /// result is one row for S holding both rows' installed packages and releases.
    /// </summary>
    private SourceRow[] SelectedSources()
    {
        var rows = (_packages.CheckedItems.Count > 0
                ? _packages.CheckedItems.Cast<ListViewItem>()
                : _packages.SelectedItems.Cast<ListViewItem>())
            .Select(item => (SourceRow)item.Tag!).ToArray();
        var sources = (rows.Length == 0 && _page != GitHubPackagePage.Remove
                ? _packages.Items.Cast<ListViewItem>().Select(item => (SourceRow)item.Tag!)
                : rows)
            .Select(row => row.Source).ToHashSet();
        return _packages.Items.Cast<ListViewItem>().Select(item => (SourceRow)item.Tag!)
            .Where(row => sources.Contains(row.Source)).GroupBy(row => row.Source)
            .Select(group => new SourceRow(group.Key,
                group.SelectMany(row => row.Installed).ToArray(),
                group.SelectMany(row => row.Releases).ToArray()))
            .ToArray();
    }
    /// <summary>
    /// The preview is cleared before reading, so a failed or cancelled read leaves nothing to
    /// install. Releases are grouped by case-insensitive id, and each group is paired with
    /// installed packages from the same source and id, using the group's first release's source.
    /// </summary>
    private async Task ReadAsync(CancellationToken token)
    {
        _installPreview = [];
        _packages.Items.Clear();
        var releases = await _repository.ReadAsync(_url.Text, Messages, token);
        _installPreview = releases;
        var installed = _manager.Installed();
        foreach (var group in releases.GroupBy(release => release.Document.Id, StringComparer.OrdinalIgnoreCase))
        {
            var row = new SourceRow(group.First().Source, installed
                .Where(package => package.Receipt.Source == group.First().Source &&
                    package.Receipt.Id.Equals(group.Key, StringComparison.OrdinalIgnoreCase)).ToArray(),
                group.ToArray());
            Add(row, Changes(Compare(row)), T("Ready to install"));
        }
        _status.Text = T("{0} package version(s) ready. The entire source directory will be installed.", releases.Count);
        UpdateActions();
    }
    /// <summary>
    /// Checks the chosen sources one at a time. Each source's old results are cleared first, and
    /// its rows show "Checking..." during the read. Cancellation of this operation is rethrown to
    /// RunAsync. Any other failure, including an OperationCanceledException raised without the
    /// token being cancelled, is logged and recorded as that source's error so the remaining
    /// sources are still checked.
    /// </summary>
    private async Task CheckUpdatesAsync(CancellationToken token)
    {
        var selected = SelectedSources();
        var loaded = new Dictionary<GitHubPackageSource, IReadOnlyList<GitHubPackageRelease>>();
        foreach (var row in selected)
        {
            _updates.Remove(row.Source);
            _checkErrors.Remove(row.Source);
            foreach (var key in _completedChanges.Keys.Where(key => key.Source == row.Source).ToArray())
                _completedChanges.Remove(key);
            _checkingSource = row.Source;
            RefreshInstalled();
            try
            {
                // Results also go into loaded, so the steps after the loop only consider sources
                // checked in this run.
                _updates[row.Source] = loaded[row.Source] =
                    await _repository.ReadAsync(row.Source.Url, Messages, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                GitHubPackageDiagnostics.Write("Checking " + row.Source.Url, error);
                _checkErrors[row.Source] = DescribeError(error);
            }
            finally
            {
                _checkingSource = null;
                RefreshInstalled();
            }
        }
        // After the loop, the checkboxes are reset so exactly the sources from this run that have
        // updates are checked.
        _changingRows = true;
        try
        {
            var updated = _packages.Items.Cast<ListViewItem>()
                .Select(item => (SourceRow)item.Tag!)
                .Where(row => loaded.ContainsKey(row.Source) && Compare(row).HasUpdates)
                .Select(row => row.Source)
                .ToHashSet();
            foreach (ListViewItem item in _packages.Items)
                item.Checked = updated.Contains(((SourceRow)item.Tag!).Source);
        }
        finally
        {
            _changingRows = false;
        }
        // Only failures among the sources checked in this run are reported. Otherwise the status
        // counts rows, not sources, that have updates.
        var failed = selected.Where(row => _checkErrors.ContainsKey(row.Source)).ToArray();
        if (failed.Length > 0)
        {
            ShowResult(T("{0} failed", T("Check updates")),
                string.Join("\n", failed.Select(row =>
                    row.Source.Owner + "/" + row.Source.Repository + ": " + _checkErrors[row.Source])),
                false);
        }
        else
        {
            _status.Text = T("Check completed: {0} package(s) can be updated.",
                _packages.Items.Cast<ListViewItem>().Select(item => (SourceRow)item.Tag!)
                    .Count(row => loaded.ContainsKey(row.Source) && Compare(row).HasUpdates));
        }
        UpdateActions();
    }
    /// <summary>
    /// On Remove, every installed package of the selected sources is removed on a thread-pool task,
    /// then the list is rebuilt. On Install and Update, releases are installed through the manager.
    /// </summary>
    private async Task ApplyAsync(CancellationToken token)
    {
        if (_page == GitHubPackagePage.Remove)
        {
            var installed = SelectedSources().SelectMany(row => row.Installed).ToArray();
            await Task.Run(() => _manager.Remove(installed, _engineVersion, Progress, token), token);
            RefreshInstalled();
            ShowResult(T("Remove succeeded"),
                T("Removed {0} local package version(s).", installed.Length), true);
            return;
        }
        // The pending changes are captured before installing, because after the install a
        // comparison would show nothing to update.
        var selected = SelectedSources().Select(row => row.Source).ToHashSet();
        var changes = _packages.Items.Cast<ListViewItem>()
            .Select(item => (SourceRow)item.Tag!)
            .Where(row => selected.Contains(row.Source) && Compare(row).HasUpdates)
            .ToDictionary(row => (row.Source, Id(row)), Compare);
        // Update reads _updates for every selected source. UpdateActions enables the primary
        // button only when all of them are present.
        IReadOnlyList<GitHubPackageRelease> releases = _page == GitHubPackagePage.Install
            ? _installPreview
            : selected.SelectMany(source => _updates[source]).ToArray();
        await _manager.InstallAsync(releases, _engineVersion, Messages, token, Progress, true);
        var title = T(_page == GitHubPackagePage.Install ? "Install succeeded" : "Update succeeded");
        var detail = T(
            "Installed / updated all {0} package version(s). Existing projects keep their recorded versions.",
            releases.Count);
        // After an update, the captured changes are recorded so the rebuilt rows show "Updated"
        // with what changed. After an install, the preview is consumed and the rows are marked
        // installed in place, without a rebuild.
        if (_page == GitHubPackagePage.Update)
        {
            foreach (var change in changes)
                _completedChanges[change.Key] = change.Value;
            RefreshInstalled();
        }
        else
        {
            _installPreview = [];
            _installCompleted = true;
            _hint.Text = T("Change the Git URL to install another source.");
            foreach (ListViewItem item in _packages.Items)
                item.SubItems[4].Text = T("Installed");
        }
        ShowResult(title, detail, true);
    }
    /// <summary>
    /// Turns an exception into readable text. A Git timeout reports the phase and the whole
    /// seconds, so a 30.4 s timeout reads "30 s". Other Git failures give their phase and detail,
    /// and anything else gives its message passed through T.
    /// </summary>
    private string DescribeError(Exception error) => error switch
    {
        GitCommandException failure when failure.TimedOut => T(
            "Git {0} timed out after {1:F0} s. Check the network and retry.",
            T(failure.Phase), failure.Timeout.TotalSeconds),
        GitCommandException failure => T("Git {0} failed: {1}", T(failure.Phase), failure.Detail),
        _ => T(error.Message)
    };
    /// <summary>
    /// Recomputes every button's enabled and visible state from the busy flag, the page and the
    /// cached state. Handlers call it after each change to that state. On Update, the primary
    /// action needs every selected source checked and at least one with updates.
    /// </summary>
    private void UpdateActions()
    {
        var idle = _operation is null;
        foreach (var button in _modeButtons)
            button.Enabled = idle;
        _url.ReadOnly = !idle;
        _read.Enabled = idle && !string.IsNullOrWhiteSpace(_url.Text);
        _refresh.Enabled = idle;
        _read.Visible = idle && _page == GitHubPackagePage.Install && !_installCompleted;
        _check.Visible = idle && _page == GitHubPackagePage.Update;
        _refresh.Visible = idle && _page != GitHubPackagePage.Install;
        _check.Enabled = idle && _packages.Items.Count > 0;
        _primary.Enabled = idle && (_page == GitHubPackagePage.Install
            ? _installPreview.Count > 0
            : _packages.Items.Count > 0 &&
              (_page == GitHubPackagePage.Remove
                ? SelectedSources().Length > 0
                : SelectedSources().All(row => _updates.ContainsKey(row.Source)) &&
                  SelectedSources().Any(row => Compare(row).HasUpdates)));
        // The primary button is hidden, not just disabled, whenever it cannot run.
        _primary.Visible = _primary.Enabled;
        _cancel.Visible = !idle;
        // _operation is dereferenced only when not idle, which guarantees it is non-null here.
        _cancel.Enabled = !idle && !_operation!.IsCancellationRequested;
        _cancel.Text = T(!idle && _operation!.IsCancellationRequested ? "Cancelling..." : "Cancel");
        // After a completed install the button row collapses, since the only button left to show
        // would be Read, which is hidden until the URL changes.
        _layout.RowStyles[3].Height = idle && _page == GitHubPackagePage.Install && _installCompleted ? 0 : 44;
    }
    /// <summary>
    /// Runs one action at a time; calls made while another is running return immediately. It sets
    /// the busy state, starts the timer, makes the bar indeterminate (Percent null) and awaits the
    /// action. Cancellation and errors are turned into a result panel. The finally block clears the
    /// busy state, writes a completion summary when no result is shown, and performs any close that
    /// was postponed.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, string operationName)
    {
        if (_operation is not null)
            return;
        using var operation = new CancellationTokenSource();
        try
        {
            _operation = operation;
            HideResult();
            // The sinks may write from other threads, so the shared progress fields are reset with
            // Volatile writes.
            System.Threading.Volatile.Write(ref _lastProgress, null);
            System.Threading.Volatile.Write(ref _lastText, operationName);
            _elapsed.Restart();
            _progressTimer.Start();
            _progress.Percent = null;
            UpdateActions();
            RenderProgress();
            await action(operation.Token);
        }
        catch (OperationCanceledException)
        {
            ShowResult(T("Package operation cancelled."),
                T("The previous installation was preserved."), false);
        }
        catch (Exception error)
        {
            GitHubPackageDiagnostics.Write(operationName, error);
            ShowResult(T("{0} failed", T(operationName)), DescribeError(error), false);
        }
        finally
        {
            _progressTimer.Stop();
            _elapsed.Stop();
            _operation = null;
            if (!_hasResult)
            {
                _progress.Percent = 100;
                _summary.Text = T("Completed in {0:F1} s", _elapsed.Elapsed.TotalSeconds);
            }
            UpdateActions();
            if (_closeAfterCancel)
                Close();
        }
    }
    /// <summary>
    /// Runs on each timer tick during an operation, and once at the start of RunAsync. The status
    /// prefers a message starting with "Retrying", then the progress stage, then the latest
    /// message, translating each part separated by " · ". The animation offset cycles 0–159, for
    /// example 2800 ms / 14 = 200, and 200 % 160 = 40.
    /// </summary>
    private void RenderProgress()
    {
        if (_operation is null || _hasResult)
            return;
        var progress = System.Threading.Volatile.Read(ref _lastProgress);
        _progress.Percent = progress?.Percent;
        _progress.Animation = (int)(_elapsed.ElapsedMilliseconds / 14 % 160);
        var text = System.Threading.Volatile.Read(ref _lastText);
        _status.Text = string.Join(" · ", (text.StartsWith("Retrying", StringComparison.Ordinal)
            ? text : progress?.Stage ?? text)
            .Split(" · ").Select(part => T(part)));
        _file.Text = progress?.Detail ?? "";
        // Remove reports counts as versions. Other operations report files and bytes, and without
        // a percentage only the elapsed time is shown.
        _summary.Text = _page == GitHubPackagePage.Remove && progress?.Percent is { } count
            ? T("{0:F0}% · {1}/{2} versions · {3:F1} s",
                count, progress.CompletedFiles, progress.TotalFiles, _elapsed.Elapsed.TotalSeconds)
            : progress?.Percent is { } percent
            ? T("{0:F0}% · {1}/{2} files · {3}/{4} · {5:F1} s",
                percent, progress.CompletedFiles, progress.TotalFiles,
                Bytes(progress.CompletedBytes), Bytes(progress.TotalBytes), _elapsed.Elapsed.TotalSeconds)
            : T("Working · {0:F1} s", _elapsed.Elapsed.TotalSeconds);
    }
    /// <summary>
    /// Below 1024 the value is shown in bytes, below 1,048,576 in KB, otherwise in MB, each with
    /// one decimal. For example, 1536 gives 1.5 KB and 3,145,728 gives 3.0 MB, with the current
    /// culture's decimal separator.
    /// </summary>
    private static string Bytes(long value) =>
        value < 1_048_576 ? value < 1024 ? value + " B" : $"{value / 1024D:F1} KB"
        : $"{value / 1_048_576D:F1} MB";
    private void HideResult()
    {
        _hasResult = false;
        _result.Visible = false;
        _layout.RowStyles[5].Height = 0;
    }
    /// <summary>
    /// Shows the result panel by giving row 5 its 82 px height. It sets the bar to 100 on success
    /// and 0 on failure, and replaces the live status with the title and elapsed time.
    /// </summary>
    private void ShowResult(string title, string detail, bool success)
    {
        _resultTitle.Text = (success ? "✓ " : "! ") + title;
        _hasResult = true;
        _resultTitle.ForeColor = success ? _palette.AccentText : _palette.Error;
        _resultDetail.Text = detail;
        _result.Visible = true;
        _layout.RowStyles[5].Height = 82;
        _progress.Percent = success ? 100 : 0;
        _status.Text = title;
        _file.Text = "";
        _summary.Text = T("Elapsed: {0:F1} s", _elapsed.Elapsed.TotalSeconds);
    }
    /// <summary>
    /// Splits the list width by fixed fractions that sum to 1, with a floor of 600 px. For example,
    /// an 800 px client width gives 796 px, split as 183, 127, 127, 238 and 119.
    /// </summary>
    private void ResizeColumns()
    {
        var width = Math.Max(600, _packages.ClientSize.Width - 4);
        var widths = new[] { .23, .16, .16, .30, .15 };
        for (var index = 0; index < widths.Length; index++)
            _packages.Columns[index].Width = (int)(width * widths[index]);
    }
    private string T(string key, params object?[] args) => _language.Text(key, args);
    /// <summary>
    /// Each access returns a new sink that only stores the latest value. The timer shows whatever
    /// is current at each tick, so intermediate values can be skipped.
    /// </summary>
    private IProgress<string> Messages =>
        new GitHubProgressSink<string>(value => System.Threading.Volatile.Write(ref _lastText, value));
    private IProgress<GitHubPackageProgress> Progress =>
        new GitHubProgressSink<GitHubPackageProgress>(value => System.Threading.Volatile.Write(ref _lastProgress, value));
    /// <summary>
    /// One list row: a source with its installed packages and remote releases for one package id,
    /// or for a whole source once SelectedSources merges them.
    /// </summary>
    private sealed record SourceRow(
        GitHubPackageSource Source,
        IReadOnlyList<InstalledGitHubPackage> Installed,
        IReadOnlyList<GitHubPackageRelease> Releases);
}
