/*
 * Describes one package as the launcher shows it: identity, distribution, assemblies, examples,
 * documentation and dependency links. DescribeContents builds the localized multi-line summary,
 * and Contents is that same summary in English.
 */
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

internal sealed class LauncherPackageInfo
{
    public required string Id { get; init; }
    public string Type { get; init; } = "package";
    public PackageDistributionKind Distribution { get; init; }
    public bool IsBundled => Distribution == PackageDistributionKind.Bundled;
    public string DistributionLabel => Distribution switch
    {
        PackageDistributionKind.Bundled => "Engine bundled",
        PackageDistributionKind.External => "External package",
        _ => "Distribution unknown"
    };
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
    public string MinimumEngineVersion { get; init; } = "0.0.0";
    public required string Description { get; init; }
    public required string DirectoryPath { get; init; }
    public string? RuntimeAssembly { get; init; }
    public string? EditorAssembly { get; init; }
    public string[] ExampleNames { get; init; } = [];
    public string? ProjectDirectory { get; init; }
    public bool HasDocumentation { get; init; }
    public string Contents => DescribeContents(new HubLocalization("en"));
    public bool HasRuntime { get; init; }
    public bool HasEditor { get; init; }
    public bool Required { get; init; }
    public IReadOnlyList<string> RequiredBy { get; init; } = [];
    /// <summary>
    /// A package counts as required when it is flagged itself or when RequiredBy is non-empty.
    /// </summary>
    public bool IsRequired => Required || RequiredBy.Count > 0;
    public string SelectionLabel => DisplayName + "  " + Version;
    public IReadOnlyList<LauncherPackageDependency> Dependencies { get; init; } = [];

    /// <summary>
    /// Each line passes an English template through language.Text. The type, the distribution label
    /// and the "None" fallbacks go through it as well, and the lines are joined with "\n".
    /// </summary>
    internal string DescribeContents(HubLocalization language)
    {
        var lines = new List<string>
        {
            language.Text("Type: {0}", language.Text(Type)),
            language.Text("Distribution: {0}", language.Text(DistributionLabel)),
            language.Text("Engine compatibility: {0}", "≥ " + MinimumEngineVersion)
        };
        // Only project-type packages get an import destination, built as Assets/3rd/ plus
        // ProjectDirectory.
        if (Type == "project")
            lines.Add(language.Text("Import destination: {0}", "Assets/3rd/" + ProjectDirectory));
        lines.Add(language.Text("Runtime assembly: {0}", RuntimeAssembly ?? language.Text("None")));
        lines.Add(language.Text("Editor assembly: {0}", EditorAssembly ?? language.Text("None")));
        // The count is always shown. An empty example list prints the translated "None" instead of
        // names.
        lines.Add(language.Text("Examples ({0}): {1}", ExampleNames.Length,
            ExampleNames.Length == 0 ? language.Text("None") : string.Join(", ", ExampleNames)));
        lines.Add(language.Text("Documentation: {0}", language.Text(HasDocumentation
            ? "Included — Editor/Doc/index.html"
            : "Not included")));
        return string.Join("\n", lines);
    }
}
