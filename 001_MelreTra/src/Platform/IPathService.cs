/*
 * Puts path operations behind an interface: separator characters plus the usual combine, split,
 * full-path, relative-path and rooting queries as instance members.
 */
using System;

namespace MelreTra.Platform;

public interface IPathService
{
    char DirectorySeparatorChar { get; }

    char AltDirectorySeparatorChar { get; }

    char PathSeparator { get; }

    /// <summary>
    /// Combine takes a params array, so any number of segments can be passed in one call.
    /// </summary>
    string Combine(params string[] paths);

    string GetFullPath(string path);

    string GetFullPath(string path, string basePath);

    string GetDirectoryName(string path);

    string GetFileName(string path);

    string GetFileNameWithoutExtension(string path);

    string GetExtension(string path);

    string GetRelativePath(string relativeTo, string path);

    char[] GetInvalidFileNameChars();

    string TrimEndingDirectorySeparator(string path);

    bool IsPathRooted(string path);

    bool IsPathFullyQualified(string path);
}
