/*
 * Lists the file and directory operations that engine code uses, so each host can back them with
 * its own storage; PlatformRuntime registers DesktopFileSystem by default. Members follow
 * System.IO's File, Directory and Stream calls and take the same SearchOption, FileMode,
 * FileAccess, FileShare and FileOptions values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelreTra.Platform;

/// <summary>
/// File and directory operations behind an interface, so each host supplies its own storage.
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    /// <summary>
    /// SearchOption chooses between the given folder only and all of its subfolders.
    /// </summary>
    IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption);
    IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption);
    IEnumerable<string> EnumerateFileSystemEntries(string path);
    void DeleteFile(string path);
    void DeleteDirectory(string path, bool recursive);
    void MoveFile(string sourcePath, string destinationPath, bool overwrite);
    void CopyFile(string sourcePath, string destinationPath, bool overwrite);
    void MoveDirectory(string sourcePath, string destinationPath);
    /// <summary>
    /// Parameters follow File.Replace: a path for a backup of the destination, and whether to
    /// ignore metadata errors.
    /// </summary>
    void ReplaceFile(string sourcePath, string destinationPath, string destinationBackupPath, bool ignoreMetadataErrors);
    Stream OpenRead(string path);
    Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options);
    long GetFileLength(string path);
    DateTime GetLastWriteTimeUtc(string path);
    void SetLastWriteTimeUtc(string path, DateTime value);
    FileAttributes GetAttributes(string path);
    byte[] ReadAllBytes(string path);
    string ReadAllText(string path);
    void WriteAllBytes(string path, byte[] bytes);
    void WriteAllText(string path, string contents);
    /// <summary>
    /// The flag follows FileStream.Flush(bool), which asks for data to go past the operating
    /// system's buffers.
    /// </summary>
    void Flush(Stream stream, bool flushToDisk);
}
