/*
 * Windows Forms window that runs the update installer as soon as it is shown and displays progress
 * in Chinese or English. The constructor builds a six-row layout and hooks Shown to InstallAsync.
 * InstallAsync runs the installer on a thread-pool task and reports through a Progress created on
 * the UI thread, so its callback updates the labels and bar there. On success it sets Succeeded
 * and closes itself. On failure it shows the message and workspace path and enables the Close
 * button. Closing is refused until _finished is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelreTra.Tools;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed class LauncherUpdateInstallerForm : Form
{
    /// <summary>
    /// Set only after the installer returned without throwing.
    /// </summary>
    internal bool Succeeded { get; private set; }

    private readonly LauncherUpdatePlan _plan;
    private readonly bool _chinese;
    /// <summary>
    /// Invoked once, right when installation begins.
    /// </summary>
    private readonly Action? _acknowledgeReady;
    private readonly bool _recoveryOnly;
    private readonly Label _stage = new();
    private readonly Label _detail = new();
    private readonly ProgressBar _progress = new();
    private readonly TextBox _result = new();
    private readonly Button _close = new();
    /// <summary>
    /// Gates FormClosing, so the window cannot close while the installer is still running.
    /// </summary>
    private bool _finished;

    internal LauncherUpdateInstallerForm(LauncherUpdatePlan plan, string language, Action? acknowledgeReady = null, bool recoveryOnly = false)
    {
        _plan = plan;
        _acknowledgeReady = acknowledgeReady;
        _recoveryOnly = recoveryOnly;
        // For example, "zh-CN" selects Chinese, while "system" with an en-US UI culture selects
        // English.
        _chinese = language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || (language.Equals("system", StringComparison.OrdinalIgnoreCase)
                && System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase));
        Text = T("MelreTra 更新", "MelreTra Update");
        WindowsBrandingIcons? windowIcons = null;
        // The icons follow the window handle's lifetime and are rebuilt if the handle is
        // recreated.
        HandleCreated += (_, _) => windowIcons = new WindowsBrandingIcons(Handle, "MelreTra.Launcher");
        HandleDestroyed += (_, _) =>
        {
            windowIcons?.Dispose();
            windowIcons = null;
        };
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(640, 360);
        MinimumSize = new Size(540, 350);
        BackColor = Color.FromArgb(30, 33, 37);
        ForeColor = Color.FromArgb(235, 238, 242);
        Font = new Font("Segoe UI", 10F);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 1,
            RowCount = 6
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Fixed rows hold the stage, detail, progress bar, note and button; the result box fills
        // the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        _stage.Dock = DockStyle.Fill;
        _stage.Font = new Font(Font.FontFamily, 15F, FontStyle.Bold);
        _stage.Text = T("正在准备安装", "Preparing installation");
        _detail.Dock = DockStyle.Fill;
        _detail.AutoEllipsis = true;
        _progress.Dock = DockStyle.Fill;
        _progress.Minimum = 0;
        // A range of 0 to 1000 gives tenth-of-a-percent steps, since Percent is multiplied by 10.
        _progress.Maximum = 1000;
        var windows = new Label
        {
            Dock = DockStyle.Fill,
            Text = T("请等待更新完成。相关 MelreTra 窗口将关闭，项目和偏好设置会保留。", "Please wait. This installation's MelreTra windows will close; projects and preferences are preserved."),
            AutoEllipsis = true,
            ForeColor = Color.FromArgb(183, 193, 204)
        };
        _result.Dock = DockStyle.Fill;
        _result.Multiline = true;
        _result.ReadOnly = true;
        _result.ScrollBars = ScrollBars.Vertical;
        _result.BackColor = BackColor;
        _result.ForeColor = ForeColor;
        _result.BorderStyle = BorderStyle.None;
        _result.Text = T("安装目录：", "Installation: ") + plan.InstallationRoot;
        _close.Dock = DockStyle.Right;
        _close.Width = 130;
        _close.Text = T("关闭", "Close");
        _close.Enabled = false;
        _close.FlatStyle = FlatStyle.Flat;
        // The button is enabled only after a failure, and by then _finished allows the close.
        _close.Click += (_, _) => Close();
        layout.Controls.Add(_stage, 0, 0);
        layout.Controls.Add(_detail, 0, 1);
        layout.Controls.Add(_progress, 0, 2);
        layout.Controls.Add(windows, 0, 3);
        layout.Controls.Add(_result, 0, 4);
        layout.Controls.Add(_close, 0, 5);
        Controls.Add(layout);
        // This also blocks the title-bar close button during the install.
        FormClosing += (_, args) => { args.Cancel = !_finished; };
        // InstallAsync catches every exception itself, so nothing escapes this async event
        // handler.
        Shown += async (_, _) => await InstallAsync();
    }

    private async Task InstallAsync()
    {
        try
        {
            _acknowledgeReady?.Invoke();
            // Created on the UI thread, so each report is marshalled back to it before controls
            // are touched.
            var progress = new Progress<LauncherUpdateProgress>(value =>
            {
                _stage.Text = value.Stage switch
                {
                    "closing" => T("1/6  关闭相关 MelreTra 进程", "1/6  Closing MelreTra processes"),
                    "verifying" => T("2/6  校验下载内容", "2/6  Verifying downloaded files"),
                    "backup" => T("3/6  备份原有文件", "3/6  Backing up installed files"),
                    "installing" => T("4/6  安装更新", "4/6  Installing update"),
                    "verifying-installed" => T("5/6  校验安装结果", "5/6  Verifying installed files"),
                    "restarting" => T("6/6  启动新的 Hub", "6/6  Starting the updated Hub"),
                    "cleanup" => T("正在清理已完成更新的下载内容", "Removing completed update downloads"),
                    "rollback" => T("正在恢复原有安装", "Restoring the previous installation"),
                    "completed" => T("更新完成", "Update complete"),
                    _ => value.Stage
                };
                // For example, Completed 3 and Total 12 shows "3 / 12  Data/x.bin".
                _detail.Text = value.Total > 0
                    ? $"{value.Completed:N0} / {value.Total:N0}  {value.Message}"
                    : value.Message;
                _progress.Style = value.Percent.HasValue
                    ? ProgressBarStyle.Continuous
                    : ProgressBarStyle.Marquee;
                if (value.Percent.HasValue)
                {
                    // For example, 75.0 becomes 750; values outside 0 to 100 are clamped to the
                    // bar's range.
                    _progress.Value = (int)Math.Clamp(value.Percent.Value * 10, 0, _progress.Maximum);
                }
            });
            // A default token is passed, so the installer cannot be cancelled from this window;
            // only its own two-minute wait can time out.
            await Task.Run(() => LauncherUpdateInstaller.InstallAsync(
                _plan,
                progress,
                default,
                waitForOwningProcess: true,
                stagePreverifiedPackage: true,
                recoveryOnly: _recoveryOnly));
            Succeeded = true;
            _stage.Text = _recoveryOnly
                ? T("原有安装已恢复，Hub 已重新启动", "The previous installation has been restored. Hub has restarted.")
                : T("更新完成，Hub 已重新启动", "Update complete. Hub has restarted.");
            _result.Text = T("项目和偏好设置已保留。更新日志：", "Projects and preferences have been preserved. Update log: ") + Environment.NewLine + _plan.WorkspaceRoot;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = _progress.Maximum;
            // This must be set before Close, otherwise FormClosing would cancel the close.
            _finished = true;
            Close();
        }
        catch (Exception ex)
        {
            _stage.Text = T("更新未完成", "Update did not complete");
            _detail.Text = T("请查看以下原因；可以关闭此窗口后重新打开 Hub。", "See the reason below. You can close this window and open Hub again.");
            // The installer's IOException message already says whether the previous installation
            // was restored, so it is shown as is.
            _result.Text = (_chinese ? "未完成本次更新。以下为具体原因及恢复结果：\r\n\r\n" : string.Empty) + ex.Message + Environment.NewLine + Environment.NewLine + T("备份与日志：", "Backup and log: ") + _plan.WorkspaceRoot;
            _progress.Style = ProgressBarStyle.Continuous;
            _finished = true;
            _close.Enabled = true;
        }
    }

    /// <summary>
    /// Picks one of the two strings using the language decided once in the constructor.
    /// </summary>
    private string T(string chinese, string english) => _chinese ? chinese : english;
}
