/*
 * Checks project and settings documents and pushes valid settings into global runtime state. Each
 * Validate overload first lets any registered default IRuntimeConfigurationExtension check the
 * document, then applies its own rules. For settings, those rules cover company and product names,
 * tags and sorting layers. Apply validates the workspace settings before it writes anything, so an
 * invalid document throws and leaves Application, TagManager and LayerRegistry unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTra.Build;
using MelreTra.DependencyInjection;
using MelreTra.Platform;

namespace MelreTra.ProjectSystem;

/// <summary>Editor-neutral typed project and settings interpretation.</summary>
public static class RuntimeConfiguration
{
    public static void ApplyIdentity(string companyName, string productName)
    {
        ArgumentNullException.ThrowIfNull(companyName);
        ArgumentNullException.ThrowIfNull(productName);
        Application.companyName = companyName; Application.productName = productName;
    }

    public static void Validate(RuntimeProjectData document)
    {
        ArgumentNullException.ThrowIfNull(document);
        RuntimeServiceContributions.GetDefault<IRuntimeConfigurationExtension>()?.Validate(document);
        // The parse serves only as a check; its result is discarded, and a malformed
        // FixedDeltaTime surfaces as whatever Fix64.Parse throws.
        _ = Fix64.Parse(document.FixedDeltaTime);
    }

    public static void Validate(RuntimeSettingsData document)
    {
        ArgumentNullException.ThrowIfNull(document);
        RuntimeServiceContributions.GetDefault<IRuntimeConfigurationExtension>()?.Validate(document);
        if (string.IsNullOrWhiteSpace(document.CompanyName) || string.IsNullOrWhiteSpace(document.ProductName))
            throw new InvalidDataException("Company and product names cannot be empty.");
        if (document.Tags is null || document.Tags.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("Project tags cannot contain empty values.");
        // Tags are trimmed, then deduplicated with a case-sensitive comparison, so " a" and "a"
        // collide but "A" and "a" do not; [a, b, a] leaves 2 distinct against a count of 3 and
        // fails.
        string[] normalizedTags = document.Tags.Select(static tag => tag.Trim()).ToHashSet(StringComparer.Ordinal).ToArray();
        if (normalizedTags.Length != document.Tags.Count)
            throw new InvalidDataException("Project tags must be unique.");
        if (document.SortingLayers is null || document.SortingLayers.Count is < 5 or > 63)
            throw new InvalidDataException("Project settings must define between 5 and 63 layers.");
        for (int index = 0; index < document.SortingLayers.Count; index++)
        {
            SortingLayerData layer = document.SortingLayers[index] ?? throw new InvalidDataException("Project sorting layers cannot contain null values.");
            SortingLayer.Validate(layer.Value, false);
            // Value must equal the layer's position plus one, so five layers must carry exactly 1,
            // 2, 3, 4, 5 in list order.
            if (layer.Value != (ulong)index + 1UL)
                throw new InvalidDataException("Project layer values must be contiguous one-based indices.");
        }
        // The default built-in ids are sorted and compared with the sorted ids of layers marked
        // BuiltIn, so a missing, extra or repeated built-in id makes the sequences differ. A layer
        // not marked BuiltIn that still carries an id is rejected separately.
        string[] requiredBuiltIns = [.. LayerRegistry.CreateDefaults().Select(static layer => layer.BuiltInId).Order(StringComparer.Ordinal)];
        if (!document.SortingLayers.Where(static layer => layer.BuiltIn)
            .Select(static layer => layer.BuiltInId).Order(StringComparer.Ordinal).ToArray()
            .SequenceEqual(requiredBuiltIns, StringComparer.Ordinal) || HasCustomLayerWithBuiltInId(document))
            throw new InvalidDataException("The five built-in Layer identities cannot be removed or duplicated.");
        if (document.SortingLayers.Select(static item => item.Value).ToHashSet().Count != document.SortingLayers.Count)
            throw new InvalidDataException("Project layer values must be unique.");
        // The blank check runs first, and || short-circuits, so Trim never sees a null name.
        // Uniqueness is then tested without case after trimming, so "Ui" and " ui" collide.
        if (HasInvalidSortingLayerName(document.SortingLayers) || document.SortingLayers.Select(static item => item.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase).Count != document.SortingLayers.Count)
            throw new InvalidDataException("Project sorting layer names must be non-empty and unique.");
    }

    /// <summary>Applies platform identity, lifetime, derived tags, and layer catalogue together.</summary>
    public static RuntimeSettingsData Apply(RuntimeWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        RuntimeSettingsData settings = workspace.Settings; Validate(settings);
        ApplyIdentity(settings.CompanyName, settings.ProductName);
        Application.runInBackground = settings.RunInBackground;
        TagManager.Configure(settings.Tags);
        LayerRegistry.Configure(settings.SortingLayers.Select(static item => item.ToDefinition()));
        return settings;
    }

    [SkipLoopGuard]
    private static bool HasCustomLayerWithBuiltInId(RuntimeSettingsData document)
    {
        ArgumentNullException.ThrowIfNull(document.SortingLayers);
        for (int i = 0; i < document.SortingLayers.Count; i++)
        {
            SortingLayerData item = document.SortingLayers[i];
            // A layer not marked BuiltIn must have a null or empty BuiltInId; any other value
            // invalidates the whole document.
            if (!item.BuiltIn && !string.IsNullOrEmpty(item.BuiltInId)) return true;
        }

        return false;
    }

    [SkipLoopGuard]
    internal static bool HasInvalidSortingLayerName(IEnumerable<SortingLayerData> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Exact type tests give arrays and List<SortingLayerData> loops without an enumerator
        // allocation, the list through a span over its backing storage. Subclasses and other
        // sequences use the general foreach, and all three paths apply the same IsUnnamed test.
        if (source.GetType() == typeof(SortingLayerData[]))
        {
            foreach (SortingLayerData item in (SortingLayerData[])source)
            {
                if (IsUnnamed(item)) return true;
            }
        }
        else if (source.GetType() == typeof(List<SortingLayerData>))
        {
            foreach (SortingLayerData item in System.Runtime.InteropServices.CollectionsMarshal.AsSpan((List<SortingLayerData>)source))
            {
                if (IsUnnamed(item)) return true;
            }
        }
        else
        {
            foreach (SortingLayerData item in source)
            {
                if (IsUnnamed(item)) return true;
            }
        }

        return false;
    }

    internal static bool IsUnnamed(SortingLayerData item) => string.IsNullOrWhiteSpace(item.Name);
}
