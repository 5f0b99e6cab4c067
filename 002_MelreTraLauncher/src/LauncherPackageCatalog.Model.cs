/*
 * Builds lookup dictionaries for the package catalog: one maps each package definition to its
 * document Id, and the other copies per-package requirement lists into arrays. Both builders
 * follow the same steps. They return an empty dictionary when the source is known to be empty,
 * read arrays and lists through a span, and otherwise enumerate the source once into a presized
 * dictionary. A duplicate key under the given comparer makes Dictionary.Add throw.
 */
using System.Runtime.InteropServices;

namespace MelreTra.Launcher;

internal sealed partial class LauncherPackageCatalog
{
  [SkipLoopGuard]
  internal static Dictionary<string, ProjectSystem.BPackageDefinition> CreatePackageIndex(
    IEnumerable<ProjectSystem.BPackageDefinition> source,
    IEqualityComparer<string> comparer)
  {
    ArgumentNullException.ThrowIfNull(source);

    // TryGetNonEnumeratedCount reports a count only when it is cheap to get and leaves indexCount
    // at 0 otherwise, so the fallback branch still has a valid capacity.
    bool indexIsCountable = source.TryGetNonEnumeratedCount(
      out int indexCount);
    // A source known to be empty skips the type tests and the loop, but the empty dictionary still
    // keeps the caller's comparer so later lookups match.
    if (indexIsCountable && indexCount is 0)
      return new(comparer);

    scoped ReadOnlySpan<ProjectSystem.BPackageDefinition> sourceSpan;
    if (indexIsCountable
      && source is ProjectSystem.BPackageDefinition[] sourceArray)
    {
      sourceSpan = sourceArray;
    }
    else if (indexIsCountable
      && source is List<ProjectSystem.BPackageDefinition>
        sourceList)
    {
      // The span views the list's backing storage directly, so the list must not gain or lose
      // items while the loop below reads it.
      sourceSpan = CollectionsMarshal.AsSpan(sourceList);
    }
    else
    {
      // Any other source, such as a lazy query or a dictionary, is enumerated once; its capacity
      // is the reported count, or 0 when the count is unknown.
      Dictionary<string, ProjectSystem.BPackageDefinition>
        packageIndex = new(
          indexCount,
          comparer);

      foreach (ProjectSystem.BPackageDefinition release
        in source)
      {
        // Add is used rather than the indexer, so two definitions with the same Id under the
        // comparer throw ArgumentException instead of one silently replacing the other.
        packageIndex.Add(GetPackageKey(release), release);
      }
      return packageIndex;
    }
    Dictionary<string, ProjectSystem.BPackageDefinition>
      packageSpanIndex = new(
        sourceSpan.Length,
        comparer);
    foreach (ProjectSystem.BPackageDefinition release in
      sourceSpan)
    {
      packageSpanIndex.Add(GetPackageKey(release), release);
    }
    return packageSpanIndex;
  }

  /// <summary>
  /// Keys come from the document Id, so with a case-insensitive comparer 'Core' and 'core' collide.
  /// </summary>
  internal static string GetPackageKey(
    ProjectSystem.BPackageDefinition release) => release.Document.Id;

  [SkipLoopGuard]
  internal static Dictionary<string, string[]> CreateRequirementIndex(
    IEnumerable<KeyValuePair<string, List<string>>> source,
    IEqualityComparer<string> comparer)
  {
    ArgumentNullException.ThrowIfNull(source);

    bool indexIsCountable = source.TryGetNonEnumeratedCount(
      out int indexCount);
    if (indexIsCountable && indexCount is 0)
      return new(comparer);

    scoped ReadOnlySpan<
      KeyValuePair<string, List<string>>> sourceSpan;
    if (indexIsCountable
      && source is KeyValuePair<string, List<string>>[] sourceArray)
    {
      sourceSpan = sourceArray;
    }
    else if (indexIsCountable
      && source is List<KeyValuePair<string, List<string>>>
        sourceList)
    {
      sourceSpan = CollectionsMarshal.AsSpan(sourceList);
    }
    else
    {
      Dictionary<string, string[]> requirementIndex = new(
          indexCount,
          comparer);

      foreach (KeyValuePair<string, List<string>>
        packageRequirement in source)
      {
        requirementIndex.Add(
          GetRequirementKey(packageRequirement),
          GetRequirementValues(packageRequirement));
      }
      return requirementIndex;
    }
    Dictionary<string, string[]> requirementSpanIndex = new(
        sourceSpan.Length,
        comparer);
    foreach (KeyValuePair<string, List<string>>
      packageRequirement in sourceSpan)
    {
      requirementSpanIndex.Add(
        GetRequirementKey(packageRequirement),
        GetRequirementValues(packageRequirement));
    }
    return requirementSpanIndex;
  }

  internal static string GetRequirementKey(
    KeyValuePair<string, List<string>> item) => item.Key;

  /// <summary>
  /// ToArray gives each entry its own array, so later changes to the source list do not show in the
  /// index.
  /// </summary>
  internal static string[] GetRequirementValues(
    KeyValuePair<string, List<string>> item) => item.Value.ToArray();
}
