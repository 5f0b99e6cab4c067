/*
 * Turns stable English interface strings into the text shown to the user, in either Simplified
 * Chinese or English. The constructor reduces a language setting to exactly one of two cultures.
 * Text then uses that culture twice: to decide whether to look the English key up in the shared
 * Chinese table, and to format any arguments into the result. Option builds on Text to label
 * settings values such as the language and page choices. The Chinese table is static and shared by
 * every instance, and each instance's culture never changes after construction, so the calls need
 * no particular order.
 */
using System.Globalization;

namespace MelreTra.Launcher;

/// <summary>
/// Small in-process localization layer. Keys stay stable English so that the
/// interface remains unaltered for English, reliable for other cultures and easy
/// to extend without changing every call site.
/// </summary>
internal sealed class HubLocalization
{
    /// <summary>
    /// Fixed at construction and only ever "zh-CN" or "en-US", so changing language means building
    /// a new instance.
    /// </summary>
    /// <summary>The language of the operating system's user interface.</summary>
    internal static HubLocalization system { get; } = new("system");

    /// <summary>
    /// This property has only a getter, so the constructor is the single place that assigns it. It
    /// holds a culture from CultureInfo.GetCultureInfo whose Name is either "zh-CN" or "en-US".
    /// Text compares that Name literally, so a third culture added in the constructor would also
    /// need matching handling in Text before it could show a translation.
    /// </summary>
    internal CultureInfo Culture
    {
        // There is no setter or init accessor, so code outside the constructor, including object
        // initializers, cannot replace the culture once the instance exists.
        get;
    }

    /// <summary>
    /// Takes a language setting and an optional culture that, when given, is read instead of
    /// CultureInfo.CurrentUICulture. Only the exact, case-sensitive string "system" triggers that
    /// lookup. Every other value, such as "zh-CN" or "en", is used as given, and systemCulture is
    /// then ignored.
    /// </summary>
    internal HubLocalization(string language, CultureInfo? systemCulture = null)
    {
        // When language is "system", the culture's Name is taken, so a UI culture of "zh-TW" gives
        // "zh-TW" and the invariant culture gives an empty string. A null language is not equal to
        // "system", passes through unchanged, and makes StartsWith below throw
        // NullReferenceException.
        var resolved = language == "system"
            ? (systemCulture ?? CultureInfo.CurrentUICulture).Name
            : language;

        // Every input collapses to one of two cultures by prefix alone. Because the check ignores
        // case, "zh", "zh-CN", "zh-TW" and "ZH-hk" all become zh-CN, while "en", "en-GB", "fr-FR"
        // and an empty name all become en-US. For example, passing "system" with
        // CultureInfo.GetCultureInfo("zh-Hant") ends with Culture.Name equal to "zh-CN". Keeping
        // the result to these two names is what lets Text decide on translation with a single
        // equality test.
        Culture = CultureInfo.GetCultureInfo(
            resolved.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? "zh-CN"
                : "en-US"
        );
    }

    /// <summary>
    /// Returns the display string for an English key, optionally formatted with arguments. Callers
    /// pass the English text itself as the key, so an untranslated key still reads correctly in
    /// English. For example, Text("Found {0} engine version(s).", 3) gives "Found 3 engine
    /// version(s)." under en-US, and under zh-CN it gives the table's entry for that key with 3 put
    /// in place of {0}.
    /// </summary>
    internal string Text(string key, params object[] arguments)
    {
        // The table is consulted only when the culture is zh-CN; under en-US the key itself is the
        // result, with no lookup. A key missing from the table falls back to the English key
        // rather than failing. The same happens for a key that differs from a table key only by
        // case, punctuation or spacing, because the table compares ordinally. Such a mismatch
        // therefore shows up as English text in the Chinese interface, not as an exception.
        var text = Culture.Name == "zh-CN" && Chinese.TryGetValue(key, out var translated)
            ? translated
            : key;

        // Formatting happens only when at least one argument is passed. A key with placeholders
        // called without arguments is returned with its braces visible, for example exactly "{0}
        // failed". With arguments, string.Format uses Culture, so specifiers such as {0:F1} follow
        // that culture's number format. A text that refers to an index beyond the supplied
        // arguments makes string.Format throw FormatException, while extra unreferenced arguments
        // are simply not used.
        return arguments.Length == 0
            ? text
            : string.Format(Culture, text, arguments);
    }

    /// <summary>
    /// Produces the label for a settings choice. The two concrete language values return fixed
    /// native names that bypass Text, so both names appear identically whichever culture is active,
    /// and users can recognise their own language either way. "system" and "Engines" are redirected
    /// to other keys before translation, so Option("Engines") gives "Engines &amp; packages" under
    /// en-US. Any other value goes through Text unchanged: Option("Dark") gives the table's entry
    /// under zh-CN and "Dark" under en-US, and an unlisted value such as "en-US" is shown as
    /// written.
    /// </summary>
    internal string Option(string value) =>
        value switch
        {
            "system" => Text("Follow system"),
            "zh-CN" => "简体中文",
            "en" => "English",
            "Engines" => Text("Engines & packages"),
            _ => Text(value),
        };

    /// <summary>
    /// Maps each English key to its Simplified Chinese text, and is shared by every instance. The
    /// ordinal comparer matches exact characters, case-sensitively and independently of culture,
    /// which is why "Package" and "package" are separate entries. The initializer uses indexer
    /// assignment rather than Add, so a key listed twice, such as "Status", "Package" or "Version",
    /// does not throw; the later entry overwrites the earlier. Translations address arguments by
    /// index and may reorder them, as the "Found {0} package(s) and {1} project package(s) for
    /// MelreTra {2}." entry does by placing {2} first.
    /// </summary>
    private static readonly Dictionary<string, string> Chinese = new(StringComparer.Ordinal)
    {
        ["GitHub packages"] = "GitHub 包管理",
        ["Engine updates"] = "引擎更新",
        ["Size pending"] = "下载后确定",
        ["{0} changes · sizes available after download"] = "更新 {0} 项 · 大小在下载后确定",
        ["Install"] = "安装",
        ["Update"] = "更新",
        ["Remove"] = "删除",
        ["Package operations"] = "包操作",
        ["GitHub package sources"] = "GitHub 包来源",
        ["All versions"] = "全部版本",
        ["Installed versions"] = "本地版本",
        ["Remote versions"] = "远端版本",
        ["Package changes"] = "更新内容",
        ["New: {0}"] = "新增版本：{0}",
        ["Content changed: {0}"] = "内容更新：{0}",
        ["Keep local: {0}"] = "保留本地：{0}",
        ["No content changes"] = "无内容变更",
        ["All installed versions"] = "全部本地版本",
        ["Checking..."] = "正在检查…",
        ["Check failed"] = "检查失败",
        ["Updated"] = "已更新",
        ["Check completed: {0} package(s) can be updated."] = "检查完成，{0} 个包可更新。",
        ["GitHub API rate limit reached. Try again after {0}."] = "GitHub API 请求额度已用尽，请在 {0} 后重试。",
        ["GitHub API rate limit reached. Try again later."] = "GitHub API 请求额度已用尽，请稍后重试。",
        ["GitHub denied access (HTTP 403). Check repository access."] = "GitHub 拒绝访问（HTTP 403），请检查仓库访问权限。",
        ["GitHub repository, branch or directory was not found (HTTP 404)."] = "GitHub 仓库、分支或目录不存在（HTTP 404）。",
        ["Git source"] = "Git 来源",
        ["Check updates"] = "检查更新",
        ["Install all versions"] = "安装全部版本",
        ["Change the Git URL to install another source."] = "修改 Git 地址后，可以继续读取并安装其他来源。",
        ["Cancelling..."] = "正在取消…",
        ["Update all versions"] = "更新全部版本",
        ["Remove selected sources"] = "删除所选来源的全部版本",
        ["Paste one Git URL. Every package version under that directory will be installed."] =
            "粘贴一个 Git 地址，即可安装其目录中的全部包版本。支持 ?path=/目录 和 #分支。",
        ["Check installed Git sources, then update every version from the selected sources."] =
            "逐包显示本地版本、远端版本与更新内容；勾选包会同时选择其整个 Git 来源，更新该来源的全部版本。",
        ["Remove all locally installed versions belonging to the selected Git sources."] =
            "勾选要移除的 Git 来源，将删除这些来源的全部本地包版本。",
        ["Paste a Git URL to begin."] = "输入 Git 地址后读取包来源。",
        ["Not checked"] = "未检查",
        ["Up to date"] = "已是最新",
        ["Ready to install"] = "等待安装",
        ["{0} installed Git source(s)"] = "已安装 {0} 个 Git 来源",
        ["{0} package version(s) ready. The entire source directory will be installed."] =
            "已读取 {0} 个包版本，将整体安装该来源目录。",
        ["Update check completed. All remote versions are included."] = "检查完成，更新将包含远端目录中的全部版本。",
        ["Remove all locally installed versions from these sources?\n{0}"] = "删除以下来源的全部本地包版本？\n{0}",
        ["Install succeeded"] = "安装成功",
        ["Update succeeded"] = "更新成功",
        ["Remove succeeded"] = "删除成功",
        ["Removed {0} local package version(s)."] = "已删除 {0} 个本地包版本。",
        ["Installed / updated all {0} package version(s). Existing projects keep their recorded versions."] =
            "已安装 / 更新全部 {0} 个包版本，已有工程继续使用其记录的版本。",
        ["The previous installation was preserved."] = "已保留操作前的安装状态。",
        ["{0} failed"] = "{0}失败",
        ["Resolving package dependencies"] = "正在解析包依赖",
        ["Checking package dependencies"] = "正在检查包依赖",
        ["Downloading packages"] = "正在下载包文件",
        ["Verifying packages"] = "正在校验包文件",
        ["Installing packages"] = "正在安装包",
        ["Removing packages"] = "正在删除包",
        ["Package operation completed"] = "包操作完成",
        ["Package operation progress"] = "包操作进度",
        ["{0:F0}% · {1}/{2} files · {3}/{4} · {5:F1} s"] = "{0:F0}% · {1}/{2} 个文件 · {3}/{4} · {5:F1} 秒",
        ["Working · {0:F1} s"] = "正在处理 · {0:F1} 秒",
        ["Completed in {0:F1} s"] = "已完成，用时 {0:F1} 秒",
        ["Elapsed: {0:F1} s"] = "用时 {0:F1} 秒",
        ["{0:F0}% · {1}/{2} versions · {3:F1} s"] = "{0:F0}% · {1}/{2} 个版本 · {3:F1} 秒",
        ["Git URL"] = "Git 地址",
        ["Paste a Git URL. Use ?path=/folder for a directory and #branch for a revision."] =
            "粘贴 Git 地址即可，?path=/目录 指定子目录，#分支 指定版本来源。",
        ["Read GitHub packages"] = "读取 GitHub 包",
        ["Installed GitHub packages"] = "已安装的 GitHub 包",
        ["Check selected source"] = "检查所选包更新",
        ["Install / update checked"] = "安装 / 更新勾选版本",
        ["Remove checked versions"] = "删除勾选的本地版本",
        ["GitHub package versions"] = "GitHub 包版本列表",
        ["Package"] = "包",
        ["Version"] = "版本",
        ["Status"] = "状态",
        ["Close"] = "关闭",
        ["Installed"] = "已安装",
        ["Available"] = "可安装",
        ["Update available"] = "可更新",
        ["Requires engine {0}"] = "需要引擎 {0}",
        ["Reading GitHub branch"] = "正在读取 GitHub 分支",
        ["Reading Git references"] = "正在读取 Git 分支和标签",
        ["Fetching Git repository"] = "正在通过 Git 拉取仓库",
        ["Fetching Git file contents"] = "正在拉取 Git 文件内容",
        ["Retrying Git transfer"] = "Git 连接中断，正在重试",
        ["Git {0} timed out after {1:F0} s. Check the network and retry."] = "Git {0} 超时（{1:F0} 秒无响应），请检查网络后重试。",
        ["Git {0} failed: {1}"] = "Git {0}失败：{1}",
        ["Checking out Git files"] = "正在检出 Git 文件",
        ["Copying Git files"] = "正在复制 Git 仓库文件",
        ["Git is not installed. Install Git for Windows and retry."] = "未找到 Git，请安装 Git for Windows 后重试。",
        ["Git transfer timed out. Retry the operation."] = "Git 传输长时间没有进度，请重试。",
        ["The Git branch, tag or commit was not found."] = "找不到指定的 Git 分支、标签或提交。",
        ["The branch in the GitHub URL was not found."] = "找不到 GitHub 地址中的分支。",
        ["The selected Git directory is empty or was not found."] = "指定的 Git 目录不存在或没有文件。",
        ["Reading GitHub package list"] = "正在读取 GitHub 包列表",
        ["Reading GitHub dependencies"] = "正在读取缺失的 GitHub 依赖包",
        ["Retrying GitHub request"] = "网络请求中断，正在重试 GitHub 请求",
        ["Retrying package download through GitHub"] = "文件下载中断，正在通过 GitHub 备用接口重试",
        ["{0} installed GitHub package version(s)"] = "已安装 {0} 个 GitHub 包版本",
        ["{0} GitHub package version(s). Check versions to install."] = "找到 {0} 个包版本，请勾选要安装的版本。",
        ["Cancel operation"] = "取消操作",
        ["Package operation cancelled."] = "已取消包操作。",
        ["GitHub request timed out."] = "GitHub 请求超时。",
        ["GitHub packages installed. Existing projects keep their recorded package versions."] =
            "GitHub 包安装完成，已有工程继续使用其记录的包版本。",
        ["Selected local GitHub package versions were removed."] = "已删除所选的本地 GitHub 包版本。",
        ["Remove these local GitHub package versions?\n{0}"] = "删除以下 GitHub 包的本地版本？\n{0}",

        ["Engine bundled"] = "引擎自带",
        ["External package"] = "外部包",
        ["Distribution unknown"] = "来源未记录",
        ["Distribution: {0}"] = "分发来源：{0}",
        ["Version {0} · {1}"] = "版本 {0} · {1}",
        ["Required"] = "必需",
        ["Declared as required by this engine"] = "引擎声明为必需包",
        ["Required by: {0}"] = "必需来源：{0}",
        ["Select a package to inspect its details."] = "选择一个包以查看详情。",
        ["Required package"] = "必需包",
        ["Required for every project"] = "所有工程必需",
        ["Dependencies"] = "依赖的包",
        ["Package dependencies"] = "包依赖图",
        ["Package dependency graph"] = "包依赖图",
        ["Shared tree branch"] = "共享依赖树分支",
        ["Cycle reference; double-click to inspect this package."] = "循环引用；双击查看该包依赖。",
        ["Shared package reference; double-click to inspect this package."] = "共享包引用；双击查看该包依赖。",
        ["Double-click: package dependencies · Wheel: zoom · Drag: pan · Home: overview"] =
            "双击：查看依赖 · 滚轮：缩放 · 拖动：平移 · Home：总览",
        ["Depends on {0} · Used by {1}"] = "依赖 {0} · 被依赖 {1}",
        ["{0} direct dependencies · {1} direct users"] = "直接依赖 {0} · 直接被依赖 {1}",
        ["{0} packages · {1} direct dependency links"] = "{0} 个包 · {1} 条直接依赖",
        ["Thick border: required · Double-click: package dependencies"] =
            "粗边框：必需包 · 双击：查看依赖",
        ["Arrows point to dependencies · Double-click: inspect package"] =
            "箭头指向被依赖方 · 双击：查看该包依赖",
        ["Back to all packages"] = "返回全部包",
        ["Package view: {0}"] = "单包查看：{0}",
        ["Used by"] = "被依赖",
        ["Package details"] = "包详情",
        ["Project path: {0}\nRequired packages will be referenced automatically."] =
            "工程路径：{0}\n将自动引用必需包及其依赖。",
        ["Required packages and their dependencies are included automatically. Add optional packages from Package Manager."] =
            "自动引用必需包及其依赖；可在 Package Manager 中添加其他包。",
        ["Development environment"] = "开发环境",
        ["Desktop Runtime: checking..."] = "桌面运行库：正在检查…",
        [".NET SDK: checking..."] = ".NET SDK：正在检查…",
        ["Desktop Runtime: {0}"] = "桌面运行库：{0}",
        [".NET SDK: {0}"] = ".NET SDK：{0}",
        ["Not installed"] = "未安装兼容版本",
        ["Check environment"] = "检查环境",
        ["Install missing components"] = "安装缺少的环境",
        ["Existing compatible installations are reused. Only missing components are installed."] =
            "优先使用已有的兼容环境，只安装缺少的组件。",
        ["Hub will check again and install only missing .NET 10 components from Microsoft. Existing compatible versions are kept. Continue?"] =
            "Hub 将重新检查环境，仅从微软下载安装缺少的 .NET 10 组件，已有的兼容版本会保留。是否继续？",
        ["Checking installed .NET environments..."] = "正在检查本机 .NET 环境…",
        ["Environment ready. Compatible installations are reused."] = "环境已就绪，直接使用已有的兼容版本。",
        ["Install the missing components before opening a project. Hub updates remain available."] =
            "打开工程前需要补齐环境；可继续使用 Hub 下载和更新引擎。",
        ["Restart Windows, then check the environment again."] = "安装需要重启 Windows，重启后请再次检查环境。",
        ["Environment installation cancelled. You can retry when ready."] = "已取消环境安装，可稍后重试。",
        ["Required .NET components are still missing. Check the installer result and retry."] =
            "所需的 .NET 环境仍不完整，请检查安装结果后重试。",
        ["Environment operation cancelled."] = "已取消环境操作。",
        ["Environment check or installation failed: {0}"] = "环境检测或安装失败：{0}",
        ["Reading Microsoft's .NET release information..."] = "正在获取微软 .NET 版本信息…",
        ["Downloading missing .NET components..."] = "正在下载缺少的 .NET 环境…",
        ["Verifying the Microsoft installer..."] = "正在校验微软安装程序…",
        ["Complete or cancel the installation in the Microsoft installer window."] =
            "请在微软安装程序窗口中完成或取消安装。",
        ["Opening a project requires .NET 10 Desktop Runtime and SDK. Install the missing components now? Existing compatible versions are reused."] =
            "打开工程需要 .NET 10 桌面运行库和 SDK，是否现在安装缺少的组件？已有的兼容版本会直接使用。",
        ["Engine website"] = "引擎官网",
        ["Could not open the engine website: {0}"] = "无法打开引擎官网：{0}",

        ["Confirm download and install"] = "确认下载并安装",
        ["Continue download and install"] = "继续下载并安装",
        ["Updates available. Saved download data will be verified and resumed."] =
            "检测到更新，已保留下载内容，可继续下载。",
        ["Download interrupted. Saved data is kept; retry to continue."] =
            "下载中断，已保留下载内容，点击继续下载即可重试。",
        ["Verifying saved download data"] = "正在校验已保留的下载内容",
        ["Resuming saved download"] = "正在继续下载",
        ["Checking retained download files"] = "正在校验已保留的下载文件",
        ["Resuming retained download files"] = "正在复用已保留的下载文件",
        ["Resuming retained download data"] = "正在从断点继续下载",
        ["Discarding damaged download data"] = "正在清除损坏的下载数据",
        ["Recovering interrupted download"] = "正在恢复中断的下载",
        ["Download verified"] = "下载内容已校验",
        ["Restarting non-resumable response"] = "服务器不支持续传，正在重新下载当前文件",
        ["An update installation is already in progress. Finish it before resuming downloads."] =
            "当前正在安装更新或需要恢复安装，请先完成后再继续下载。",

        ["Commit history"] = "Git 提交",
        ["File changes"] = "文件变更",
        ["Size"] = "大小",
        ["Status"] = "状态",
        ["Changes"] = "变更",
        ["Mixed"] = "混合",
        ["No file changes"] = "暂无文件变更",
        ["No commits available"] = "暂无提交记录",
        ["Preparing the download..."] = "正在准备下载…",
        ["Reading Engine file list"] = "正在读取引擎文件清单",
        ["Waiting for response"] = "正在等待服务器响应",
        ["Receiving data"] = "正在接收数据",
        ["Retrying network request"] = "网络请求失败，正在重试",
        ["Waiting for retry"] = "正在等待重试",
        ["The network request timed out."] = "网络请求超时，请检查网络后重试。",
        ["The network request failed after retries."] = "多次重试后仍无法连接，请检查网络后重试。",
        ["The update check timed out. Retry when the network is available."] = "检查更新超时，请检查网络后重试。",
        ["Could not contact GitHub. Check the network connection and retry."] = "无法连接 GitHub，请检查网络后重试。",
        ["Updates"] = "更新",
        ["Check for updates"] = "检查更新",
        ["Confirm update and restart"] = "确认更新并重启",
        ["Check the main branch for Hub, engine and package updates. Review changes before installing."] =
            "检查 main 分支中的 Hub、引擎和包更新，先查看更新内容，再确认安装。",
        ["Installation: {0}"] = "本地安装目录：{0}",
        ["Update details"] = "更新说明",
        ["Update file changes"] = "更新文件清单",
        ["Change"] = "变更",
        ["File"] = "文件",
        ["Download size"] = "下载大小",
        ["Added"] = "新增",
        ["Modified"] = "修改",
        ["Deleted"] = "删除",
        ["Ready to check for updates"] = "尚未检查更新",
        ["The file list and update details will appear here after checking."] = "检查完成后，将在这里显示更新说明和文件清单。",
        ["After confirmation, this installation's MelreTra processes will close automatically. Save your work first. Preferences and project history are kept."] =
            "确认后会自动关闭使用本安装目录的 MelreTra 进程，请先保存工作。偏好设置和项目历史会保留。",
        ["Cancelling update operation..."] = "正在取消，请稍候…",
        ["Connecting to GitHub..."] = "正在连接 GitHub…",
        ["Reading remote file list..."] = "正在获取远端文件清单…",
        ["Comparing local files..."] = "正在比较本地文件…",
        ["Downloading update files..."] = "正在下载更新文件…",
        ["Verifying downloaded files..."] = "正在校验下载文件…",
        ["Update files are ready"] = "更新文件已准备完成",
        ["Checking the remote snapshot and local installation..."] = "正在检查远端版本和本地安装内容…",
        ["Updates available. Review changes, then confirm."] = "检测到更新",
        ["This installation is up to date."] = "当前安装已是最新状态。",
        ["Update check cancelled. No files were changed."] = "已取消检查，本地文件未修改。",
        ["Could not check for updates"] = "检查更新失败",
        ["{0} added · {1} modified · {2} removed · download {3}"] = "新增 {0} 项 · 修改 {1} 项 · 删除 {2} 项 · 需下载 {3}",
        ["{0} files · {1} added · {2} modified · {3} removed · download {4}"] = "更新 {0} 项 · 新增 {1} · 修改 {2} · 删除 {3} · 下载 {4}",
        ["{0} changes · download {1}"] = "更新 {0} 项 · 下载 {1}",
        ["{0}  ({1} files · {2})"] = "{0}  （{1} 项 · {2}）",
        ["Only the changes shown above will be installed after confirmation."] = "确认后将应用本次检查列出的文件变更。",
        ["Update could not start. The installed engine was not changed."] = "无法开始更新，已安装的引擎未修改。",
        ["Starting the update installer..."] = "正在启动更新器，确认启动后将自动退出 Hub…",
        ["Update source: JalreFen/MelreTra · main / Engine"] = "更新源：JalreFen/MelreTra · main / Engine",
        ["Recover interrupted update"] = "恢复中断的更新",
        ["An interrupted update needs recovery"] = "检测到中断的更新，请先恢复安装",
        ["Restore the previous installation from its local backup before checking for another update."] =
            "请先从本地备份恢复上一次安装，再检查新的更新。",
        ["Recovery does not need a network connection. Hub will close and restart."] =
            "恢复无需联网，Hub 将关闭并重新启动。",
        ["Starting recovery..."] = "正在启动恢复程序…",
        ["Recovery could not start. The backup has been kept."] = "无法启动恢复程序，备份已保留。",

        ["Reading main branch"] = "正在读取 main 分支",
        ["Reading Engine directory"] = "正在读取 Engine 目录",
        ["Reading recent Engine changes"] = "正在读取引擎近期更新说明",
        ["Update preview is ready"] = "更新预览已准备完成",
        ["The installation is up to date"] = "当前安装已是最新状态",
        ["Downloading changed files"] = "正在下载发生变更的文件",
        ["Reusing verified file"] = "正在复用已校验的文件",
        ["Copying verified file"] = "正在复制已校验的文件",
        ["Log: {0}"] = "日志：{0}",
        ["Saving the verified update plan"] = "正在保存已校验的更新计划",
        ["Download verified; ready to install"] = "下载文件已校验，可以安装",
        ["Recent Engine changes (not a complete changelog):"] = "引擎近期提交：",
        ["Snapshot commit: "] = "本次版本的提交说明：",
        ["The update has completed. Hub is ready."] = "更新已完成，Hub 已就绪。",
        ["You can open a project or check for further updates."] = "可以打开工程，或继续检查更新。",
        ["Finishing the current update..."] = "正在完成当前更新…",
        ["The updater is checking this Hub before completing the installation."] = "更新器正在确认 Hub 已正常启动，请稍候。",
        ["Please wait for the updater to finish."] = "请等待更新器完成最后检查。",
        ["Projects"] = "工程",
        ["Engines"] = "引擎与包",
        ["Engines & packages"] = "引擎与包",
        ["Packages"] = "包",
        ["Settings"] = "设置",
        ["Project"] = "工程",
        ["Engine"] = "引擎",
        ["Package"] = "包",
        ["Version"] = "版本",
        ["Location"] = "位置",
        ["Last opened"] = "最近打开",
        ["Engine version"] = "引擎版本",
        ["Search projects"] = "搜索工程",
        ["Search engines"] = "搜索引擎",
        ["Search packages"] = "搜索包",
        ["Open"] = "打开",
        ["New project"] = "新建工程",
        ["Open selected"] = "打开所选工程",
        ["Remove from list"] = "从列表中移除",
        ["Show in Explorer"] = "在资源管理器中显示",
        ["Refresh"] = "刷新",
        ["Open Documentation"] = "打开文档",
        ["Browse..."] = "浏览…",
        ["Cancel"] = "取消",
        ["Create project"] = "创建工程",
        ["Project name"] = "工程名称",
        ["Package type"] = "包类型",
        ["All"] = "全部",
        ["package"] = "扩展包",
        ["project"] = "工程包",
        ["Details"] = "详情",
        ["Dependency kind"] = "依赖类型",
        ["All dependencies"] = "全部依赖",
        ["Runtime dependencies"] = "运行时依赖",
        ["Editor dependencies"] = "编辑器依赖",
        ["runtime"] = "运行时",
        ["editor"] = "编辑器",
        ["Optional"] = "可选",
        ["Missing package"] = "缺失包",
        ["Assembly dependency cycle"] = "程序集循环依赖",
        ["Unavailable dependency"] = "依赖不可用",
        ["Installed engines"] = "已安装引擎",
        ["Available packages"] = "可用包",
        ["Hub settings"] = "Hub 设置",
        ["Engine documentation"] = "引擎文档",
        ["Found {0} package(s) and {1} project package(s) for MelreTra {2}."] = "已找到适用于 MelreTra {2} 的 {0} 个扩展包和 {1} 个工程包。",
        ["No compatible packages for this engine version."] = "没有兼容此引擎版本的包。",
        ["Select an installed engine version."] = "请选择已安装的引擎版本。",
        ["MelreTra {0} is not installed. Install this engine version before opening the project."] = "未安装 MelreTra {0}。请先安装此版本引擎，再打开工程。",
        ["The editor for MelreTra {0} was not found at '{1}'."] = "未找到 MelreTra {0} 的编辑器：{1}。",
        ["Engine compatibility: {0}"] = "兼容引擎：{0}",
        ["Unknown"] = "未知",
        ["{0}  (Missing)"] = "{0}  （不存在）",
        ["No projects yet. Create a project or locate an existing one."] = "暂无工程。可以新建工程，或打开已有工程。",
        ["No projects match your search."] = "没有匹配的工程。",
        ["No packages match the current type and search"] = "没有符合当前类型和搜索条件的包",
        ["No engines match the current search"] = "没有匹配的引擎",
        ["Select an extension package to inspect its details."] = "选择一个扩展包以查看详情。",
        ["Select an installed engine to inspect its details."] = "选择一个已安装引擎以查看详情。",
        ["Create a clean MelreTra project. Add extension packages later from Package Manager."] =
            "创建一个干净的 MelreTra 工程。之后可通过包管理器添加扩展包。",
        ["Personalize this Hub. These preferences are independent of engine and project settings."] =
            "自定义 Hub。这些偏好独立于引擎和工程设置。",
        ["Appearance"] = "外观",
        ["Language"] = "语言",
        ["Follow system"] = "跟随系统",
        ["Theme"] = "主题",
        ["Dark"] = "深色",
        ["Light"] = "浅色",
        ["Accent color"] = "强调色",
        ["Teal"] = "青绿",
        ["Blue"] = "蓝色",
        ["Purple"] = "紫色",
        ["Orange"] = "橙色",
        ["Rose"] = "玫红",
        ["Projects and startup"] = "工程与启动",
        ["Startup page"] = "启动页",
        ["Project order"] = "工程排序",
        ["Name A–Z"] = "名称升序",
        ["Name Z–A"] = "名称降序",
        ["Show project location column"] = "显示工程位置列",
        ["Minimize Hub after the editor is ready"] = "编辑器就绪后最小化 Hub",
        ["Default project folder"] = "默认工程目录",
        ["Use the most recent project location"] = "使用最近工程的位置",
        ["Leave blank to use the most recent project location, then the Hub's Projects folder."] =
            "留空时使用最近工程的位置；无历史记录时使用 Hub 同级的 Projects 目录。",
        ["Apply settings"] = "应用设置",
        ["Restore defaults"] = "恢复默认设置",
        ["Defaults selected. Apply settings to save them."] = "已填入默认值。点击“应用设置”保存。",
        ["Changes not applied. Choose Apply settings to save."] = "更改尚未应用。点击“应用设置”保存。",
        ["Saved. Language, appearance and project options are applied; startup page takes effect next time."] =
            "已保存。语言、外观和工程选项已应用；启动页将在下次启动时生效。",
        ["Choose the default folder for new projects"] = "选择新建工程的默认目录",
        ["Select a MelreTra project folder"] = "选择 MelreTra 工程目录",
        ["Select the folder that will contain the new project"] = "选择用于存放新工程的目录",
        ["Choose an absolute folder path, or leave the default project folder blank."] = "请选择绝对目录路径，或将默认工程目录留空。",
        ["The default project folder contains invalid characters."] = "默认工程目录包含无效字符。",
        ["The default project folder points to a file. Choose a folder instead."] = "默认工程目录指向了一个文件。请选择文件夹。",
        ["Could not save settings: {0}"] = "无法保存设置：{0}",
        ["Could not load project history: {0}"] = "无法读取工程历史：{0}",
        ["Could not read available packages: {0}"] = "无法读取可用包：{0}",
        ["Could not read installed engines: {0}"] = "无法读取已安装引擎：{0}",
        ["Installed engines: {0}"] = "已安装引擎目录：{0}",
        ["Found {0} package(s) and {1} project package(s)."] = "已找到 {0} 个扩展包和 {1} 个工程包。",
        ["Found {0} engine version(s)."] = "已找到 {0} 个引擎版本。",
        ["Version {0}"] = "版本 {0}",
        ["Location\n{0}"] = "位置\n{0}",
        ["Source\n{0}"] = "来源\n{0}",
        ["Type: {0}"] = "类型：{0}",
        ["Import destination: {0}"] = "导入位置：{0}",
        ["Runtime assembly: {0}"] = "运行时程序集：{0}",
        ["Editor assembly: {0}"] = "编辑器程序集：{0}",
        ["Examples ({0}): {1}"] = "示例（{0}）：{1}",
        ["Documentation: {0}"] = "文档：{0}",
        ["None"] = "无",
        ["Included — Editor/Doc/index.html"] = "已包含 — Editor/Doc/index.html",
        ["Not included"] = "未包含",
        ["No introduction is included with this engine version."] = "此引擎版本未包含介绍。",
        ["The introduction could not be read."] = "无法读取介绍。",
        ["Documentation is not available for '{0}'."] = "“{0}”未提供文档。",
        ["Opened documentation for '{0}'."] = "已打开“{0}”的文档。",
        ["Could not open documentation for '{0}': {1}"] = "无法打开“{0}”的文档：{1}",
        ["Could not open '{0}': {1}"] = "无法打开“{0}”：{1}",
        ["Starting '{0}'..."] = "正在启动“{0}”…",
        ["Opened '{0}'."] = "已打开“{0}”。",
        ["Removed '{0}' from the recent projects list. Files were not deleted."] = "已将“{0}”从最近工程列表移除，未删除文件。",
        ["Enter a project name."] = "请输入工程名称。",
        ["Choose a location for the new project."] = "请选择新工程的位置。",
        ["The target folder is not empty: {0}"] = "目标目录非空：{0}",
        ["Project name contains characters that cannot be used in a folder name."] = "工程名称包含不能用于文件夹名称的字符。",
        ["The editor was not found at '{0}'. Check the installed engine version."] = "未找到编辑器“{0}”。请检查已安装的引擎版本。",
        ["MelreTra Editor process could not be started."] = "无法启动 MelreTra 编辑器进程。",
        ["MelreTra Editor failed to start."] = "MelreTra 编辑器启动失败。",
        ["Log:"] = "日志：",
        ["MelreTra Hub failed to start."] = "MelreTra Hub 启动失败。",
        ["The Editor reported a startup failure."] = "编辑器报告启动失败。",
        ["The Editor process exited before its first frame (exit code {0})."] = "编辑器在首帧显示前退出（退出代码 {0}）。",
        ["The Editor startup timed out. See the log for details."] = "编辑器启动超时。请查看日志了解详情。",
    };
}
