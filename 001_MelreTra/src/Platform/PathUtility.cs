namespace MelreTra.Platform;

/// <summary>Normalizes and inspects paths without accessing storage or assuming a filesystem implementation.</summary>
public sealed class PathUtility
{
    /// <summary>
    /// Path syntax comes from this service instead of System.IO.Path, so separators and rooting
    /// rules follow the installed host.
    /// </summary>
    private readonly IPathService _implementation;

    /// <summary>Initializes the utility with an explicit path seam for tests or unsupported host runtimes.</summary>
    public PathUtility(IPathService implementation)
    {
        // A null seam is refused at construction so every forwarding member can rely on it without
        // checks.
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>Gets the syntax provider installed for the calling runtime.</summary>
    public static PathUtility Current => RuntimeServices.GetRequiredService<PathUtility>();

    /// <summary>Gets the canonical name separator; consumers must not assume Unix or Windows syntax.</summary>
    public char DirectorySeparatorChar => _implementation.DirectorySeparatorChar;

    /// <summary>Gets the runtime-derived alternate directory separator.</summary>
    public char AltDirectorySeparatorChar => _implementation.AltDirectorySeparatorChar;

    /// <summary>Gets the runtime-derived multi-path list separator.</summary>
    public char PathSeparator => _implementation.PathSeparator;

    /// <summary>Combines non-null directory and file names with the runtime syntax.</summary>
    public string Combine(params string[] paths) => _implementation.Combine(paths);

    /// <summary>Gets a normalized path rooted at the process's current directory.</summary>
    public string GetFullPath(string path) => _implementation.GetFullPath(path);

    /// <summary>Gets a normalized path rooted at the given base directory when the path is relative.</summary>
    public string GetFullPath(string path, string basePath) => _implementation.GetFullPath(path, basePath);

    /// <summary>
    /// Combines a root directory with an untrusted relative path, normalizes both, and rejects any result that
    /// escapes the root. This helper performs no filesystem access and leaves existence checks to callers.
    /// </summary>
    public string ResolveChildPath(string root, string relative)
    {
        // A blank root would resolve to the current directory and silently widen the boundary, so
        // it is rejected before any normalization.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Rooted, empty and invalid-segment inputs are refused before combining, because Combine
        // would let a rooted child replace the root entirely.
        if (string.IsNullOrWhiteSpace(relative)
            || IsPathRooted(relative)
            || relative.AsSpan().HasInvalidPathSegment(false, true, "/\\"))
            throw new InvalidDataException("Child path must remain relative: " + relative);

        // The trailing separator is trimmed first so the boundary below gets exactly one
        // separator, e.g. "C:\data\" and "C:\data" both give "C:\data\".
        root = TrimEndingDirectorySeparator(GetFullPath(root));
        // Both separator styles are mapped to the active one before normalization, so "a/../b" and
        // "a\..\b" resolve the same way on every host.
        string candidate = GetFullPath(Combine(root, relative.Replace('\\', DirectorySeparatorChar).Replace('/', DirectorySeparatorChar)));
        // The boundary ends in a separator so a sibling such as "/data2/x" cannot pass a prefix
        // test against "/data"; a root that already ends in one, such as a drive root, is kept as
        // is.
        string boundary = root.EndsWith(DirectorySeparatorChar) ? root : root + DirectorySeparatorChar;
        // The comparison ignores case on every host, so on case-sensitive filesystems a candidate
        // differing from root only in case is still accepted.
        if (!candidate.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Child path escapes its root: " + relative);

        // The root itself never passes, because the candidate must extend past the trailing
        // separator.
        return candidate;
    }

    /// <summary>Gets the lexical parent of a path without checking filesystem existence.</summary>
    public string GetDirectoryName(string path) => _implementation.GetDirectoryName(path);

    /// <summary>Gets the final path name segment without checking filesystem existence.</summary>
    public string GetFileName(string path) => _implementation.GetFileName(path);

    /// <summary>Gets the final path name segment without its last extension.</summary>
    public string GetFileNameWithoutExtension(string path) => _implementation.GetFileNameWithoutExtension(path);

    /// <summary>Gets the final suffix beginning with the last dot, or an empty string.</summary>
    public string GetExtension(string path) => _implementation.GetExtension(path);

    /// <summary>Gets whether the path's final name segment has a non-empty extension.</summary>
    public bool HasExtension(string path) => GetExtension(path).Length > 0;

    /// <summary>
    /// Replaces a path's final extension. A leading dot on the supplied extension is not duplicated.
    /// </summary>
    public string ChangeExtension(string path, string? @extension)
    {
        // Both arguments are required; a null extension is rejected here, so it cannot be used to
        // strip the extension. Pass an empty string for that.
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(@extension);
        // The dot is added only when missing, e.g. "png" and ".png" both turn "a.txt" into
        // "a.png".
        if (@extension.Length > 0 && @extension[0] != '.') @extension = '.' + @extension;

        // Only the last extension is replaced, so "a.tar.gz" with ".zip" becomes "a.tar.zip".
        string currentExtension = GetExtension(path);
        // When GetExtension returns empty, the whole path is kept and the extension is appended,
        // e.g. "readme" with "md" gives "readme.md".
        return path[..(path.Length - currentExtension.Length)] + @extension;
    }

    /// <summary>Gets a path relative to another without requiring either path to exist or resolving symbolic links.</summary>
    public string GetRelativePath(string relativeTo, string path) => _implementation.GetRelativePath(relativeTo, path);

    /// <summary>Gets the conservative set of characters to remove or reject from a single name.</summary>
    public char[] GetInvalidFileNameChars() => _implementation.GetInvalidFileNameChars();

    /// <summary>Removes active directory separators from the end of a path without changing its root semantics.</summary>
    public string TrimEndingDirectorySeparator(string path) => _implementation.TrimEndingDirectorySeparator(path);

    /// <summary>Gets whether the path is absolute in the runtime syntax, including absolute paths without a volume.</summary>
    public bool IsPathRooted(string path) => _implementation.IsPathRooted(path);

    /// <summary>Gets whether the path has an explicit root and volume or device designator.</summary>
    public bool IsPathFullyQualified(string path) => _implementation.IsPathFullyQualified(path);
}
