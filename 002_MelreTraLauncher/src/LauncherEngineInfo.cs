namespace MelreTra.Launcher;

/// <summary>An installed MelreTra runtime that can be opened by the Hub.</summary>
internal sealed class LauncherEngineInfo
{
    /// <summary>
    /// Also forms DisplayName, for example "MelreTra 1.2" for a Version of "1.2".
    /// </summary>
    public required string Version
    {
        get;
        init;
    }

    public required string DirectoryPath
    {
        get;
        init;
    }

    public required string Description
    {
        get;
        init;
    }

    public string DisplayName => $"MelreTra {Version}";

    /// <summary>
    /// Built from DirectoryPath alone, without checking whether the file exists; a version without
    /// bundled documentation still yields this path.
    /// </summary>
    public string DocumentationPath =>
        Path.Combine(DirectoryPath, "Editor", "Doc", "index.html");
}
