namespace MelreTra;

/// <summary>
/// Provides path-boundary checks for callers that own their own separators and
/// segment normalization rules.
/// </summary>
public static class PathLexicalRules
{
    /// <summary>
    /// Gets whether a path contains an exact segment.
    /// </summary>
    /// <param name="path">The path to inspect.</param>
    /// <param name="segment">The segment to find.</param>
    /// <param name="comparison">The textual comparison rules.</param>
    /// <param name="skipFirst">True when the first segment belongs to a caller namespace.</param>
    /// <returns>True when a matching segment exists.</returns>
    public static bool ContainsSegment(
        ReadOnlySpan<char> path,
        ReadOnlySpan<char> segment,
        StringComparison comparison = StringComparison.Ordinal,
        bool skipFirst = false)
    {
        // Only '/' and '\\' are boundaries here; with skipFirst, the first segment is ignored even
        // if it matches.
        return path.ContainsPathSegment(segment, comparison, skipFirst);
    }

    /// <summary>
    /// Gets whether a slash/backslash path contains a traversal segment.
    /// </summary>
    /// <param name="path">The path to inspect.</param>
    /// <param name="includeCurrent">True to reject <c>.</c> as well as <c>..</c>.</param>
    /// <param name="separators">The accepted path boundary characters.</param>
    /// <returns>True when a traversal segment exists.</returns>
    public static bool HasTraversal(ReadOnlySpan<char> path, bool includeCurrent = true, string separators = "/\\")
    {
        // Separators are matched one character at a time, so "/\\" treats both slashes as
        // boundaries.
        ArgumentNullException.ThrowIfNull(separators);
        return path.HasPathTraversal(includeCurrent, separators);
    }

    /// <summary>
    /// Gets whether a slash/backslash path escapes its container or has an otherwise invalid segment.
    /// </summary>
    /// <param name="path">The path to inspect.</param>
    /// <param name="whitespace">True to reject whitespace-only segments.</param>
    /// <param name="colon">True to reject colon-bearing segments.</param>
    /// <param name="separators">The accepted path boundary characters.</param>
    /// <returns>True when an invalid segment exists.</returns>
    public static bool HasInvalidSegments(
        ReadOnlySpan<char> path,
        bool whitespace = false,
        bool colon = false,
        string separators = "/\\")
    {
        ArgumentNullException.ThrowIfNull(separators);
        // Empty, "." and ".." segments are always invalid; whitespace-only and colon segments are
        // invalid only when their flags are set.
        return path.HasInvalidPathSegment(whitespace, colon, separators);
    }
}
