/*
 * Keeps one package index per packages root and turns package definitions into launcher package
 * records. Each entry point normalizes the root path, then reuses or creates the index for it
 * under a lock, relaying that index's Changed event through the catalog's own event. Dispose
 * disposes every cached index. BuildPackageInfos resolves which releases to use and uses
 * ResolveRequirements to work out which required packages pull in each release. It then validates
 * their metadata and projects each release into a LauncherPackageInfo sorted by display name.
 */
namespace MelreTra.Launcher;

/// <summary>Owns installed package discovery and lifetime.</summary>
internal sealed partial class LauncherPackageCatalog : IDisposable
{
  private string? _baseDirectory;
  private readonly object _gate = new();
  /// <summary>
  /// Keyed by normalized full path and compared case-insensitively, so different spellings of one
  /// directory share an index.
  /// </summary>
  private readonly Dictionary<string, LauncherPackageIndex> _indexes = new(StringComparer.OrdinalIgnoreCase);
  private string? _packagesRoot;

  public LauncherPackageCatalog(
    string? baseDirectory = default,
    string? packagesRoot = default)
  {
    _baseDirectory = baseDirectory;
    _packagesRoot = packagesRoot;
  }

  internal event Action? Changed;
  /// <summary>
  /// Creates the index for the default packages root up front, so later calls for that root reuse
  /// it.
  /// </summary>
  internal void Start() => GetIndex(ResolvePackagesRoot());
  internal void Refresh(string root) => GetIndex(root).Refresh();

  internal IReadOnlyList<ProjectSystem.BPackageDefinition> GetDefinitions(
    string root) => GetIndex(root).GetDefinitions();

  private LauncherPackageIndex GetIndex(string root)
  {
    // GetFullPath resolves relative parts and TrimEndingDirectorySeparator drops a trailing
    // separator, so 'Packages/' and 'Packages' map to the same key.
    root = Path.TrimEndingDirectorySeparator(
      Path.GetFullPath(root));
    lock (_gate)
    {
      if (_indexes.TryGetValue(root, out LauncherPackageIndex? index))
        return index;
      // Creating the index inside the lock means two threads asking for the same new root get one
      // instance and one Changed subscription.
      index = new(root);
      index.Changed += OnChanged;
      _indexes.Add(root, index);
      return index;
    }
  }

  private void OnChanged() => Changed?.Invoke();

  internal ProjectSystem.PackageCatalogSnapshot GetSnapshot(
    string root,
    string engineVersion) => GetIndex(root).GetSnapshot(engineVersion);

  public void Dispose()
  {
    lock (_gate)
    {
      foreach (LauncherPackageIndex index in _indexes.Values)
        index.Dispose();
      // Clearing after disposal means a later GetIndex call builds a fresh index rather than
      // returning a disposed one.
      _indexes.Clear();
    }
  }

  internal static string? FindDocumentation(
    string packageRoot)
  {
    string path = Path.Combine(packageRoot, "Editor", "Doc", "index.html");
    // Returns the full path of the package's Editor/Doc/index.html, or null when that file is
    // absent.
    return File.Exists(path) ? Path.GetFullPath(path) : default;
  }

  private static string[] ReadExampleNames(
    string definitionPath)
  {
    string directory = Path.Combine(
      Path.GetDirectoryName(definitionPath)!, "Editor", "Examples");
    // Lists the .bpackage files in the Editor/Examples folder beside the definition, by name
    // without extension and sorted; a missing folder gives an empty array.
    return Directory.Exists(directory)
      ? [.. Directory.GetFiles(directory, "*.bpackage").Select(
        Path.GetFileNameWithoutExtension).Order()]
      : [];
  }

  /// <summary>
  /// An explicit packages root wins; otherwise the Packages folder under the resolved installation
  /// root is used.
  /// </summary>
  internal string ResolvePackagesRoot() => Path.GetFullPath(
    _packagesRoot ?? Path.Combine(
      LauncherInstallationPaths.ResolveRoot(
        _baseDirectory), "Packages"));

  internal IReadOnlyList<LauncherPackageInfo> Discover(
    string? packagesRoot = default,
    string? engineVersion = default)
    => GetIndex(packagesRoot ?? ResolvePackagesRoot())
      .GetPackages(engineVersion ?? EngineVersion.Current);
  internal static IReadOnlyList<LauncherPackageInfo> BuildPackageInfos(
    IEnumerable<ProjectSystem.BPackageDefinition> definitions,
    IReadOnlyDictionary<string, ProjectSystem.PackageDistributionKind>? distribution = default)
  {
    IReadOnlyList<ProjectSystem.BPackageDefinition> releases = ProjectSystem.BPackageReleaseResolver.Resolve(definitions);
    // Roots come from every definition passed in, not only the resolved releases, so a required
    // definition with no resolved release makes ResolveRequirements throw.
    ReadOnlyHashSet<string> roots = new(
      definitions.Where(release => release.Document.Required)
        .Select(release => release.Document.Id),
      StringComparer.OrdinalIgnoreCase);
    // Maps each package Id to the required roots that reach it; packages that no root reaches have
    // no entry and get an empty RequiredBy below.
    Dictionary<string, string[]> requiredBy = ResolveRequirements(releases, roots);
    LauncherPackageValidation.ValidateRequiredMetadata(releases, requiredBy.Keys);
    return releases.Select(release =>
    {
      string path = release.Path;
      Editor.Documents.PackageDefinitionDocument definition = release.Document;
      return new LauncherPackageInfo
      {
        Id = definition.Id,
        Distribution = distribution?.GetValueOrDefault(path) ?? default,
        Type = definition.Type,
        DisplayName = definition.DisplayName,
        Version = definition.PackageVersion,
        MinimumEngineVersion = definition.MinimumEngineVersion,
        Description = definition.Description,
        DirectoryPath = Path.GetDirectoryName(path)!,
        RuntimeAssembly = definition.Runtime?.Assembly,
        EditorAssembly = definition.Editor?.Assembly,
        ProjectDirectory = definition.ProjectDirectory,
        ExampleNames = ReadExampleNames(path),
        HasDocumentation = FindDocumentation(
          Path.GetDirectoryName(path)!) is not null,
        HasRuntime = definition.Runtime is not null,
        HasEditor = definition.Editor is not null,
        Required = roots.Contains(definition.Id),
        RequiredBy = requiredBy.GetValueOrDefault(definition.Id, []),
        Dependencies = [
          .. (definition.Runtime?.Dependencies
            ?? []).Select(dependency => new LauncherPackageDependency(
              dependency.PackageId, "runtime",
              dependency.Target, dependency.Optional)),
          .. (definition.Editor?.Dependencies
            ?? []).Select(dependency => new LauncherPackageDependency(
              dependency.PackageId, "editor",
              dependency.Target,
              dependency.Optional))
        ]
      };
    })
      .OrderBy(package => package.DisplayName,
        StringComparer.OrdinalIgnoreCase)
      .ToArray();
  }
  private static Dictionary<string, string[]> ResolveRequirements(
    IReadOnlyList<ProjectSystem.BPackageDefinition> releases,
    IReadOnlySet<string> roots)
  {
    Dictionary<string, ProjectSystem.BPackageDefinition> packages =
      CreatePackageIndex(releases, StringComparer.OrdinalIgnoreCase);
    Dictionary<string, List<string>> requiredBy = new(
      StringComparer.OrdinalIgnoreCase);
    // Visiting roots in case-insensitive order fixes the order of each RequiredBy list; for
    // example, roots 'Core' and 'audio' that both reach a package give it ['audio', 'Core'].
    foreach (string root in roots.Order(StringComparer.OrdinalIgnoreCase))
    {
      // A fresh visited set per root stops cycles and repeat visits within one walk, while a
      // dependency shared by several roots still records each of them.
      HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
      void Visit(string id)
      {
        if (!visited.Add(id))
          return;
        if (!packages.TryGetValue(id, out ProjectSystem.BPackageDefinition? package))
          throw new InvalidDataException(
            $"Required package '{root}' cannot be installed: package '{id}' has no compatible, resolvable release.");
        if (!requiredBy.TryGetValue(id, out List<string>? requestedBy))
          requiredBy.Add(id, requestedBy = []);
        // The root also records itself, so a required package's own RequiredBy contains its own
        // Id.
        requestedBy.Add(root);
        IEnumerable<Editor.Documents.PackageDependencyDocument> dependencies = (
          package.Document.Runtime?.Dependencies ?? [])
          .Concat(package.Document.Editor?.Dependencies ?? []);
        foreach (Editor.Documents.PackageDependencyDocument dependency
          in dependencies)
        {
          if (dependency.Optional)
            continue;
          // A non-optional dependency must be among the releases and have the section its Target
          // names: 'runtime' checks Runtime, and any other value checks Editor. For example, if A
          // needs B with Target 'editor' and B has no Editor section, the walk from A throws.
          if (!packages.TryGetValue(dependency.PackageId, out ProjectSystem.BPackageDefinition? required)
            || (dependency.Target == "runtime"
              ? required.Document.Runtime
              : required.Document.Editor) is null)
            throw new InvalidDataException(
              $"Required package '{root}' cannot be installed: '{id}' needs '{dependency.PackageId}' ({dependency.Target}).");
          Visit(dependency.PackageId);
        }
      }
      Visit(root);
    }
    // Copies the lists into arrays under the same case-insensitive comparer.
    return CreateRequirementIndex(requiredBy, StringComparer.OrdinalIgnoreCase);
  }
}
