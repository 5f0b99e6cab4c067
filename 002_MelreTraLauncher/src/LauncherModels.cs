/*
 * Holds the launcher's stored settings and project records, snaps personalization values to known
 * choices, and builds the package dependency graph. LauncherPackageGraph.Create merges declared
 * dependencies into edges and keeps only what the roots reach. It also flags packages whose
 * assemblies sit in a dependency cycle, which FindComponents finds with Tarjan's strongly
 * connected components algorithm.
 */
using System.IO;

namespace MelreTra.Launcher;

internal sealed class LauncherSettingsData
{
    public string Format { get; set; } = "MelreTra.LauncherSettings";
    public int Version { get; set; } = 2;
    public string LastProjectDirectory { get; set; } = string.Empty;
    public List<LauncherProjectRecord> Projects { get; set; } = [];
    public LauncherPersonalization Personalization { get; set; } = new();
    /// <summary>Where the .NET 10 release information is read from: Microsoft's releases.json of the channel, or a copy of it.</summary>
    public string DotNetReleaseInformation { get; set; } = "https://builds.dotnet.microsoft.com/dotnet/release-metadata/10.0/releases.json";
}

internal sealed class LauncherProjectRecord
{
    public string Name { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string LastOpenedUtc { get; set; } = string.Empty;
}

internal sealed class LauncherPersonalization
{
    public string Language { get; set; } = "system";
    public string Theme { get; set; } = "Dark";
    public string AccentColor { get; set; } = "Teal";
    public string StartupPage { get; set; } = "Projects";
    public string ProjectSort { get; set; } = "Last opened";
    public string DefaultProjectDirectory { get; set; } = string.Empty;
    public bool ShowProjectPaths { get; set; } = true;
    public bool MinimizeOnOpen { get; set; }

    /// <summary>
    /// Choice matches case-insensitively and returns the list's own spelling, falling back to the
    /// first entry: "light" becomes "Light", while "Sepia" or null becomes "Dark".
    /// </summary>
    internal void Normalize()
    {
        Language = Choice(Language, ["system", "zh-CN", "en"]);
        Theme = Choice(Theme, ["Dark", "Light"]);
        AccentColor = Choice(AccentColor, ["Teal", "Blue", "Purple", "Orange", "Rose"]);
        // "Packages" is redirected to "Engines" first, because Choice alone would turn it into the
        // default "Projects".
        if (string.Equals(StartupPage, "Packages", StringComparison.OrdinalIgnoreCase))
            StartupPage = "Engines";
        StartupPage = Choice(StartupPage, ["Projects", "Engines"]);
        ProjectSort = Choice(ProjectSort, ["Last opened", "Name A–Z", "Name Z–A"]);
        DefaultProjectDirectory = DefaultProjectDirectory?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The switch compares ProjectSort exactly, so any other value, such as an unnormalized "name
    /// a–z", gets last-opened order.
    /// </summary>
    internal IEnumerable<LauncherProjectRecord> SortProjects(IEnumerable<LauncherProjectRecord> projects)
    {
        // Last-opened order puts the newest first. An unparseable LastOpenedUtc counts as
        // DateTimeOffset.MinValue and sorts last, and ties are broken by name, ignoring case.
        return ProjectSort switch
        {
            "Name A–Z" => projects.OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase),
            "Name Z–A" => projects.OrderByDescending(project => project.Name, StringComparer.OrdinalIgnoreCase),
            _ => projects.OrderByDescending(project => DateTimeOffset.TryParse(project.LastOpenedUtc, out var timestamp)
                    ? timestamp
                    : DateTimeOffset.MinValue)
                .ThenBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
        };
    }

    private static string Choice(string value, string[] choices)
    {
        return choices.FirstOrDefault(choice => choice.Equals(value, StringComparison.OrdinalIgnoreCase))
            ?? choices[0];
    }
}

internal sealed record LauncherPackageGraph(
    IReadOnlyList<LauncherPackageNode> Nodes,
    IReadOnlyList<LauncherPackageEdge> Edges)
{
    internal static readonly LauncherPackageGraph Empty = new([], []);
    private static readonly StringComparer IdComparer = StringComparer.OrdinalIgnoreCase;

    internal static LauncherPackageGraph Create(IReadOnlyList<LauncherPackageInfo> packages,
        IEnumerable<string> roots, string assembly = "All")
    {
        // ToDictionary throws if two packages share an ID that differs only in case.
        var catalog = packages.ToDictionary(package => package.Id, IdComparer);
        // Roots and edge targets take the catalog's spelling, or lower case when unknown. This
        // lets the GroupBy below, whose tuple key is case-sensitive, still merge references that
        // differ only in case.
        var rootIds = roots.Select(id => catalog.TryGetValue(id, out var package)
            ? package.Id
            : id.ToLowerInvariant()).ToHashSet(IdComparer);
        // Keeps dependencies from the chosen source assembly (all of them when "All"), drops
        // self-references and merges the links between one pair into a single edge. The edge's
        // flag is set when the target is unknown, or when some dependency needs a runtime (or, for
        // any other Target, an editor) assembly the target lacks.
        var edges = packages.SelectMany(package => package.Dependencies
                .Where(dependency => assembly == "All" || dependency.Source == assembly)
                .Where(dependency => !IdComparer.Equals(package.Id, dependency.PackageId))
                .Select(dependency => (Source: package.Id,
                    Target: catalog.TryGetValue(dependency.PackageId, out var target) ? target.Id : dependency.PackageId.ToLowerInvariant(),
                    Dependency: dependency)))
            .GroupBy(item => (item.Source, item.Target))
            .Select(group => new LauncherPackageEdge(group.Key.Source, group.Key.Target,
                [.. group.Select(item => item.Dependency).Distinct()],
                !catalog.TryGetValue(group.Key.Target, out var target) || group.Any(item => item.Dependency.Target == "runtime" ? !target.HasRuntime : !target.HasEditor)))
            .OrderBy(edge => edge.Source, IdComparer)
            .ThenBy(edge => edge.Target, IdComparer)
            .ToArray();
        // Depth-first walk from the roots; the included set stops revisits, so cycles end. Unknown
        // roots and targets are included and get a null package in their node.
        var forward = edges.ToLookup(edge => edge.Source, IdComparer);
        var included = new HashSet<string>(IdComparer);
        var pending = new Stack<string>(rootIds);
        while (pending.TryPop(out var id))
        {
            if (!included.Add(id)) continue;
            foreach (var edge in forward[id]) pending.Push(edge.Target);
        }
        var visibleEdges = edges.Where(edge => included.Contains(edge.Source)).ToArray();
        // The cycle search covers the whole catalog and ignores the assembly filter.
        var assemblyCycles = FindAssemblyCyclePackages(catalog);
        var nodes = included.Select(id => new LauncherPackageNode(id,
                catalog.GetValueOrDefault(id), assemblyCycles.Contains(id)))
            .OrderBy(node => node.Title, IdComparer).ThenBy(node => node.Id, IdComparer).ToArray();
        return new(nodes, visibleEdges);
    }

    /// <summary>
    /// Nodes are package/assembly-kind pairs, one per assembly a package has. If A's runtime
    /// depends on B's runtime and B's runtime on A's, the two pairs form one component and both A
    /// and B are returned. A lone pair counts only if it depends on itself.
    /// </summary>
    private static HashSet<string> FindAssemblyCyclePackages(
        IReadOnlyDictionary<string, LauncherPackageInfo> catalog)
    {
        static string Key(string id, string kind) => id + "\0" + kind;
        var nodes = new Dictionary<string, string>(IdComparer);
        var dependencies = new Dictionary<string, HashSet<string>>(IdComparer);
        foreach (var package in catalog.Values)
        {
            foreach (var kind in new[] { "runtime", "editor" })
            {
                if (kind == "runtime" ? !package.HasRuntime : !package.HasEditor) continue;
                var key = Key(package.Id, kind);
                nodes.Add(key, package.Id);
                dependencies.Add(key, new HashSet<string>(IdComparer));
            }
        }
        foreach (var package in catalog.Values)
        {
            // An editor depends on its own runtime, so a runtime that depends back on that editor
            // closes a cycle.
            if (package.HasEditor && package.HasRuntime)
                dependencies[Key(package.Id, "editor")].Add(Key(package.Id, "runtime"));
            foreach (var dependency in package.Dependencies)
            {
                // Dependency Source and Target name assembly kinds. The link is added only if both
                // pairs exist, so absent packages or assemblies are skipped.
                var source = Key(package.Id, dependency.Source);
                var target = Key(dependency.PackageId, dependency.Target);
                if (dependencies.TryGetValue(source, out var targets)
                    && dependencies.ContainsKey(target)) targets.Add(target);
            }
        }
        var result = new HashSet<string>(IdComparer);
        foreach (var component in FindComponents(dependencies.Keys, id => dependencies[id]))
        {
            if (component.Count <= 1 && !dependencies[component[0]].Contains(component[0])) continue;
            foreach (var id in component) result.Add(nodes[id]);
        }
        return result;
    }

    /// <summary>
    /// Each node gets a visit index and a low link. A node whose low link equals its index roots a
    /// component, which is then popped off the stack. The sorted start order makes the output
    /// repeatable.
    /// </summary>
    internal static List<List<string>> FindComponents(IEnumerable<string> nodes,
        Func<string, IEnumerable<string>> dependencies)
    {
        var indices = new Dictionary<string, int>(IdComparer);
        var low = new Dictionary<string, int>(IdComparer);
        var stack = new Stack<string>();
        var active = new HashSet<string>(IdComparer);
        var components = new List<List<string>>();
        void Visit(string id)
        {
            // indices.Count is read before id is added, so the indices run 0, 1, 2 in visit order.
            indices[id] = low[id] = indices.Count;
            stack.Push(id);
            active.Add(id);
            // A finished child passes on its low link, and a target still on the stack lowers it
            // by that target's index. Targets in finished components are ignored.
            foreach (var next in dependencies(id))
            {
                if (!indices.ContainsKey(next))
                {
                    Visit(next);
                    low[id] = Math.Min(low[id], low[next]);
                }
                else if (active.Contains(next)) low[id] = Math.Min(low[id], indices[next]);
            }
            if (low[id] != indices[id]) return;
            var component = new List<string>();
            string value;
            do { value = stack.Pop(); active.Remove(value); component.Add(value); }
            while (!IdComparer.Equals(value, id));
            components.Add(component);
        }
        foreach (var id in nodes.Order(IdComparer)) if (!indices.ContainsKey(id)) Visit(id);
        return components;
    }
}
