/*
 * Reads a JSON manifest stored beside an engine version to decide whether a package definition on
 * disk matches the release bundled with the launcher. Load builds a map from each declared
 * package.yaml full path to its id and version. If the manifest is missing or cannot be read, Load
 * keeps no map. Classify then compares a definition's path, id and version against that map.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

/// <summary>Immutable provenance for the package folders shipped with this launcher.</summary>
internal sealed class LauncherBundledPackages
{
    internal const string FileName = "bundled-packages.json";
    /// <summary>
    /// Keys are full paths, compared case-insensitively on Windows. A null map means no provenance
    /// is known.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Version)>? _releases;
    private LauncherBundledPackages(Dictionary<string, (string, string)>? releases) { _releases = releases; }

    internal static LauncherBundledPackages Load(string packagesRoot, string engineVersion)
    {
        // The manifest sits beside packagesRoot. For /x/Packages and version 1.2, that is
        // /x/BEgine/BEgine-1.2/bundled-packages.json.
        string manifest = Path.Combine(Path.GetDirectoryName(packagesRoot)!, "BEgine", $"BEgine-{engineVersion}", FileName);
        if (!File.Exists(manifest))
            return new LauncherBundledPackages(null);
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifest));
            JsonElement root = document.RootElement;
            // All three header fields must match exactly, so a manifest written for a different
            // engine version is rejected.
            if (root.GetProperty("format").GetString() != "MelreTra.BundledPackages"
                || root.GetProperty("version").GetInt32() != 1
                || root.GetProperty("engineVersion").GetString() != engineVersion)
                throw new InvalidDataException("Unsupported engine package distribution manifest.");
            var releases = new Dictionary<string, (string, string)>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonElement release in root.GetProperty("packages").EnumerateArray())
            {
                string id = release.GetProperty("id").GetString()!, version = release.GetProperty("version").GetString()!,
                    relative = release.GetProperty("path").GetString()?.Replace('\\', '/')!;
                // Each path must be relative and made of forward-slash segments, with no empty,
                // ".", ".." or colon-bearing segment, and must end in package.yaml. Ids must be
                // unique, compared case-insensitively. "Core/package.yaml" passes, and
                // "../Core/package.yaml" is rejected.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(relative)
                    || Path.IsPathRooted(relative) || relative.Split('/').Any(part => part is "" or "." or ".." || part.Contains(':'))
                    || !relative.EndsWith("/package.yaml", StringComparison.Ordinal) || !ids.Add(id))
                    throw new InvalidDataException("Invalid bundled package release.");
                BPackageVersion.Validate(version);
                releases.Add(Path.GetFullPath(Path.Combine(packagesRoot, relative)), (id, version));
            }
            return new LauncherBundledPackages(releases);
        }
        catch (Exception caught) when (caught is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException)
        {
            // Any one invalid entry discards the whole manifest, so every definition then
            // classifies as Source.
            Trace.WriteLine("Could not read bundled package provenance '" + manifest + "': " + caught.Message);
            return new LauncherBundledPackages(null);
        }
    }

    /// <summary>
    /// Bundled needs a path match, a case-insensitive id match and an exact version match. A
    /// definition that fails any of these is Stale, and every definition is Source when no map was
    /// loaded.
    /// </summary>
    internal PackageDistributionKind Classify(BPackageDefinition definition)
        => _releases is null ? PackageDistributionKind.Source
            : _releases.TryGetValue(Path.GetFullPath(definition.Path), out (string Id, string Version) release)
              && release.Id.Equals(definition.Document.Id, StringComparison.OrdinalIgnoreCase)
              && release.Version == definition.Document.PackageVersion
                ? PackageDistributionKind.Bundled : PackageDistributionKind.Stale;
}
