using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelreTra.Serialization;

/// <summary>
/// Resolves scene references on loaded components.
/// </summary>
public abstract class SceneReferenceRestorer
{
    /// <summary>Gets the component type that this restorer supports.</summary>
    public abstract Type ComponentType { get; }

    /// <summary>
    /// Restores exact runtime references on a fully loaded component.
    /// </summary>
    public abstract void Restore(
        Component component,
        SceneComponentReferences references,
        IResourceObjectProvider resources);
}

/// <summary>
/// Registry for scene-local reference restorers.
/// </summary>
public static class SceneReferenceRestorers
{
    static readonly List<Entry> Entries = new();
    static readonly Dictionary<Type, SceneReferenceRestorer[]> Cache = new();

    /// <summary>
    /// The static constructor runs before any registration or restore, so UnregisterAssembly is
    /// hooked into RuntimeAssemblyCleanup from the start.
    /// </summary>
    static SceneReferenceRestorers() => RuntimeAssemblyCleanup.Register(UnregisterAssembly);

    /// <summary>
    /// Registers or replaces a restorer. Registration and scene loading must not overlap.
    /// </summary>
    public static void Register(SceneReferenceRestorer restorer)
    {
        ArgumentNullException.ThrowIfNull(restorer);
        var componentType = restorer.ComponentType;
        // Restore matches entries against concrete runtime types with IsAssignableFrom, so open
        // generics and non-component types could never match.
        if (componentType == null || componentType.ContainsGenericParameters || !typeof(Component).IsAssignableFrom(componentType))
        {
            throw new ArgumentException("A closed component type is required.", nameof(restorer));
        }

        // Replacement is keyed by the restorer's own class, so two restorer classes for one
        // component type both stay registered.
        Entries.RemoveAll(entry => entry.Restorer.GetType() == restorer.GetType());
        Entries.Add(new Entry(componentType, restorer, restorer.GetType().Assembly));
        // Cached arrays are built from Entries, so any change to Entries makes them stale.
        Cache.Clear();
    }

    /// <summary>
    /// Removes all restorers exported by an unloading assembly.
    /// </summary>
    public static void UnregisterAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Entries are also dropped when only the component type comes from the unloading assembly.
        Entries.RemoveAll(entry => entry.Owner == assembly || entry.ComponentType.Assembly == assembly);
        Cache.Clear();
    }

    internal static void Restore(
        Component component,
        IReadOnlyDictionary<string, string> fields,
        IResourceObjectProvider resources)
    {
        var type = component.GetType();
        // Arrays are cached per concrete type and include restorers for base types, in
        // registration order; a replaced restorer moves to the end.
        if (!Cache.TryGetValue(type, out var restorers))
        {
            restorers = Entries
                .Where(entry => entry.ComponentType.IsAssignableFrom(type))
                .Select(entry => entry.Restorer)
                .ToArray();
            Cache.Add(type, restorers);
        }

        foreach (var restorer in restorers)
        {
            restorer.Restore(component, new SceneComponentReferences(fields), resources);
        }
    }

    sealed record Entry(Type ComponentType, SceneReferenceRestorer Restorer, Assembly Owner);
}
