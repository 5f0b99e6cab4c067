using System;

namespace MelreTra.Platform;

/// <summary>
/// Path operations behind an interface so hosts can supply their own separators and rules.
/// </summary>
public interface IPathService
{
    global::System.Char DirectorySeparatorChar { get; }

    global::System.Char AltDirectorySeparatorChar { get; }

    global::System.Char PathSeparator { get; }

    global::System.String Combine(
        params global::System.String[] paths);

    global::System.String GetFullPath(
        global::System.String path);

    global::System.String GetFullPath(
        global::System.String path,
        global::System.String basePath);

    global::System.String GetDirectoryName(
        global::System.String path);

    global::System.String GetFileName(
        global::System.String path);

    global::System.String GetFileNameWithoutExtension(
        global::System.String path);

    global::System.String GetExtension(
        global::System.String path);

    /// <summary>
    /// The result is relative to relativeTo, which is taken as a directory.
    /// </summary>
    global::System.String GetRelativePath(
        global::System.String relativeTo,
        global::System.String path);

    global::System.Char[] GetInvalidFileNameChars();

    global::System.String TrimEndingDirectorySeparator(
        global::System.String path);

    global::System.Boolean IsPathRooted(
        global::System.String path);

    global::System.Boolean IsPathFullyQualified(
        global::System.String path);
}
