/*
 * Two thin adapters pass file and path operations straight to System.IO on the desktop.
 * DesktopFileSystem forwards calls to File, Directory, FileInfo or FileStream, adding behavior in
 * only a few places: overwriting moves, UTF-8 text writes without a byte order mark, and flushes
 * that can reach the disk. DesktopPathService forwards each member to System.IO.Path, so
 * separators and validity rules are those of the running operating system.
 */
using System.IO;
using System.Text;

namespace MelreTra.Platform;

/// <summary>The desktop file system, through System.IO.</summary>
internal sealed class DesktopFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) => Directory.EnumerateFiles(path, searchPattern, searchOption);
    public IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption) => Directory.EnumerateDirectories(path, searchPattern, searchOption);
    public IEnumerable<string> EnumerateFileSystemEntries(string path) => Directory.EnumerateFileSystemEntries(path);
    public void DeleteFile(string path) => File.Delete(path);
    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

    public void MoveFile(string sourcePath, string destinationPath, bool overwrite)
    {
        // With overwrite true an existing destination is deleted first; with overwrite false an
        // existing destination makes File.Move throw IOException.
        if (overwrite && File.Exists(destinationPath)) File.Delete(destinationPath);
        File.Move(sourcePath, destinationPath);
    }

    public void CopyFile(string sourcePath, string destinationPath, bool overwrite) => File.Copy(sourcePath, destinationPath, overwrite);
    public void MoveDirectory(string sourcePath, string destinationPath) => Directory.Move(sourcePath, destinationPath);
    /// <summary>
    /// File.Replace puts the source file in place of the destination, removing the source, and
    /// keeps the old destination at the backup path.
    /// </summary>
    public void ReplaceFile(string sourcePath, string destinationPath, string destinationBackupPath, bool ignoreMetadataErrors)
        => File.Replace(sourcePath, destinationPath, destinationBackupPath, ignoreMetadataErrors);
    public Stream OpenRead(string path) => File.OpenRead(path);
    /// <summary>
    /// Every FileStream argument is passed through unchanged, so callers choose sharing, buffer
    /// size and options such as write-through or asynchronous access.
    /// </summary>
    public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        => new FileStream(path, mode, access, share, bufferSize, options);
    /// <summary>
    /// FileInfo.Length throws FileNotFoundException for a missing file rather than returning zero.
    /// </summary>
    public long GetFileLength(string path) => new FileInfo(path).Length;
    public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);
    public void SetLastWriteTimeUtc(string path, DateTime value) => File.SetLastWriteTimeUtc(path, value);
    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);
    /// <summary>
    /// new UTF8Encoding(false) writes UTF-8 with no byte order mark.
    /// </summary>
    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents, new UTF8Encoding(false));

    public void Flush(Stream stream, bool flushToDisk)
    {
        // Flush(true) on a FileStream also asks the operating system to write its buffers to the
        // storage device. Other streams, or flushToDisk false, get an ordinary Flush that only
        // empties the stream's own buffer.
        if (flushToDisk && stream is FileStream file) file.Flush(true);
        else stream.Flush();
    }
}

/// <summary>Desktop paths, through System.IO.Path.</summary>
internal sealed class DesktopPathService : IPathService
{
    public char DirectorySeparatorChar => Path.DirectorySeparatorChar;
    public char AltDirectorySeparatorChar => Path.AltDirectorySeparatorChar;
    public char PathSeparator => Path.PathSeparator;
    /// <summary>
    /// Path.Combine restarts at any later rooted argument: on Unix, Combine("a", "/b") gives "/b".
    /// </summary>
    public string Combine(params string[] paths) => Path.Combine(paths);
    public string GetFullPath(string path) => Path.GetFullPath(path);
    /// <summary>
    /// The relative path is resolved against basePath, which must be fully qualified or
    /// ArgumentException is thrown.
    /// </summary>
    public string GetFullPath(string path, string basePath) => Path.GetFullPath(path, basePath);
    /// <summary>
    /// Path.GetDirectoryName returns null for a root path, and that null is passed on to callers
    /// despite the non-null return type.
    /// </summary>
    public string GetDirectoryName(string path) => Path.GetDirectoryName(path)!;
    public string GetFileName(string path) => Path.GetFileName(path);
    public string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
    public string GetExtension(string path) => Path.GetExtension(path);
    public string GetRelativePath(string relativeTo, string path) => Path.GetRelativePath(relativeTo, path);
    public char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();
    public string TrimEndingDirectorySeparator(string path) => Path.TrimEndingDirectorySeparator(path);
    public bool IsPathRooted(string path) => Path.IsPathRooted(path);
    public bool IsPathFullyQualified(string path) => Path.IsPathFullyQualified(path);
}
