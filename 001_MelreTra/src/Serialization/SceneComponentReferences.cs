using System;
using System.Diagnostics.CodeAnalysis;

namespace MelreTra.Serialization;

/// <summary>
/// Provides exact scene document references for an already-created component.
/// </summary>
public readonly struct SceneComponentReferences
{
    readonly IReadOnlyDictionary<string, string> _fields;

    internal SceneComponentReferences(IReadOnlyDictionary<string, string> fields) => _fields = fields;

    /// <summary>
    /// Attempts to read one exact serialized reference field value.
    /// </summary>
    public bool TryGetValue(string name, [NotNullWhen(true)] out string? value)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A default struct has no dictionary, so reads throw a clear error rather than a null
        // dereference.
        if (_fields == null)
        {
            throw new InvalidOperationException("Component references are uninitialized.");
        }

        return _fields.TryGetValue(name, out value);
    }
}
