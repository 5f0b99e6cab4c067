/*
 * Checks package definitions before the launcher uses them. One pass rejects repeated versions and
 * type changes across all releases of each package id. The other takes one release per required
 * id, then rejects missing packages, clashing assembly names or aliases, and conflicting
 * replacements. Package ids are compared ignoring case, while versions and types are compared
 * ordinally. Each failure raises an InvalidDataException that names the offending value.
 */
using MelreTra.Editor.Documents;
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

internal static class LauncherPackageValidation
{
    internal static void ValidateCompatibleReleases(IEnumerable<BPackageDefinition> definitions)
    {
        // Keyed by id ignoring case, so 'Core' and 'core' share one entry; the type kept is the
        // one from the first definition seen for that id.
        Dictionary<string, (string Type, HashSet<string> Versions)> metadata = new(StringComparer.OrdinalIgnoreCase);
        foreach (BPackageDefinition definition in definitions)
        {
            PackageDefinitionDocument package = definition.Document;
            if (!metadata.TryGetValue(package.Id, out (string Type, HashSet<string> Versions) value))
            {
                value = (package.Type, new HashSet<string>(StringComparer.Ordinal));
                metadata.Add(package.Id, value);
            }

            // The duplicate check runs before the type check, so a repeated version is reported as
            // a duplicate even if its type also differs.
            if (!value.Versions.Add(package.PackageVersion))
            {
                throw new InvalidDataException($"Duplicate package '{package.Id}' version '{package.PackageVersion}' in '{definition.Path}'.");
            }

            // Type comparison is ordinal, so a type that differs only in letter case still counts
            // as a change.
            if (!string.Equals(value.Type, package.Type, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Package '{package.Id}' cannot change type between versions.");
            }
        }
    }

    internal static void ValidateRequiredMetadata(
        IReadOnlyList<BPackageDefinition> releases,
        IEnumerable<string> requiredIds)
    {
        HashSet<string> required = requiredIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two releases share a required id, so callers must pass at most
        // one release per required package; releases whose ids are not required are dropped here.
        Dictionary<string, BPackageDefinition> compatible = releases
            .Where(release => required.Contains(release.Document.Id))
            .ToDictionary(ReleaseKey, StringComparer.OrdinalIgnoreCase);

        foreach (string packageId in required)
        {
            if (!compatible.ContainsKey(packageId))
            {
                throw new InvalidDataException($"Required package '{packageId}' has no compatible, resolvable release.");
            }
        }

        // Names and aliases share one namespace across all packages and both kinds, so even one
        // package's runtime and editor entries cannot reuse a name.
        Dictionary<string, (string PackageId, string Kind)> assemblies = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> replacements = new(StringComparer.OrdinalIgnoreCase);
        foreach (BPackageDefinition release in compatible.Values)
        {
            PackageDefinitionDocument package = release.Document;
            ValidateAssembly(package, "runtime", package.Runtime);
            ValidateAssembly(package, "editor", package.Editor);

            foreach (string replaced in package.Replaces)
            {
                // Because && binds tighter than ||, a replaced id fails if it is itself a required
                // package or if a different package already claimed it; the same package listing
                // it twice passes.
                if (compatible.ContainsKey(replaced) ||
                    replacements.TryGetValue(replaced, out string? owner) &&
                    !owner.Equals(package.Id, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Package replacement '{replaced}' has conflicting owners.");
                }

                replacements[replaced] = package.Id;
            }
        }

        void ValidateAssembly(PackageDefinitionDocument package, string kind, PackageAssemblyDocument? assembly)
        {
            if (assembly is null)
            {
                return;
            }

            // The main assembly name is checked after the aliases, so an alias equal to its own
            // assembly name also throws.
            foreach (string name in assembly.Aliases.Append(assembly.Assembly))
            {
                if (assemblies.TryGetValue(name, out (string PackageId, string Kind) owner))
                {
                    throw new InvalidDataException(
                        $"Assembly name or alias '{name}' is already owned by package '{owner.PackageId}' " +
                        $"({owner.Kind}) and cannot also be owned by '{package.Id}' ({kind}).");
                }

                assemblies[name] = (package.Id, kind);
            }
        }
    }

    /// <summary>
    /// Identifies a release by its id alone, so two versions of one package collide as keys.
    /// </summary>
    internal static string ReleaseKey(BPackageDefinition release) => release.Document.Id;
}
