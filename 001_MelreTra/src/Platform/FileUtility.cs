/*
 * Routes file and directory work through an injected IFileSystem. This covers existence checks,
 * enumeration, creating, deleting, moving, copying and replacing, opening streams, timestamps and
 * attributes, and whole-file reads and writes. Almost every member forwards its arguments
 * unchanged. The exception is AppendAllText, which builds an append out of OpenFile and a
 * StreamWriter here instead of asking the service for one. Current fetches the registered instance
 * from RuntimeServices on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelreTra.Platform;

public sealed class FileUtility
{
    private readonly IFileSystem _implementation;

    public FileUtility(IFileSystem implementation)
    {
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    public static FileUtility Current => RuntimeServices.GetRequiredService<FileUtility>();

    public bool FileExists(string path) => _implementation.FileExists(path);

    public bool DirectoryExists(string path) => _implementation.DirectoryExists(path);

    public void CreateDirectory(string path) => _implementation.CreateDirectory(path);

    /// <summary>
    /// Called with only a path, this asks for every file directly under it, since the defaults are
    /// the "*" pattern and TopDirectoryOnly.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly) => _implementation.EnumerateFiles(path, searchPattern, searchOption);

    public IEnumerable<string> EnumerateDirectories(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly) => _implementation.EnumerateDirectories(path, searchPattern, searchOption);

    public IEnumerable<string> EnumerateFileSystemEntries(string path) => _implementation.EnumerateFileSystemEntries(path);

    public void DeleteFile(string path) => _implementation.DeleteFile(path);

    public void DeleteDirectory(string path, bool recursive = false) => _implementation.DeleteDirectory(path, recursive);

    public void MoveFile(string sourcePath, string destinationPath, bool overwrite = false) => _implementation.MoveFile(sourcePath, destinationPath, overwrite);

    public void CopyFile(string sourcePath, string destinationPath, bool overwrite = false)
        => _implementation.CopyFile(sourcePath, destinationPath, overwrite);

    public void MoveDirectory(string sourcePath, string destinationPath) => _implementation.MoveDirectory(sourcePath, destinationPath);

    public void ReplaceFile(string sourcePath, string destinationPath, string destinationBackupPath = null,
        bool ignoreMetadataErrors = false) => _implementation.ReplaceFile(sourcePath, destinationPath,
            destinationBackupPath, ignoreMetadataErrors);

    public Stream OpenRead(string path) => _implementation.OpenRead(path);

    public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize,
        FileOptions options) => _implementation.OpenFile(path, mode, access, share, bufferSize, options);

    public long GetFileLength(string path) => _implementation.GetFileLength(path);

    public DateTime GetLastWriteTimeUtc(string path) => _implementation.GetLastWriteTimeUtc(path);

    public void SetLastWriteTimeUtc(string path, DateTime value) => _implementation.SetLastWriteTimeUtc(path, value);

    public FileAttributes GetAttributes(string path) => _implementation.GetAttributes(path);

    public byte[] ReadAllBytes(string path) => _implementation.ReadAllBytes(path);

    public string ReadAllText(string path) => _implementation.ReadAllText(path);

    public void WriteAllBytes(string path, byte[] bytes) => _implementation.WriteAllBytes(path, bytes);

    public void WriteAllText(string path, string contents) => _implementation.WriteAllText(path, contents);

    /// <summary>Appends one text segment through the installed stream contract.</summary>
    public void AppendAllText(string path, string contents)
    {
        using Stream stream = OpenFile(path, System.IO.FileMode.Append, System.IO.FileAccess.Write,
            FileShare.Read, 4096, FileOptions.SequentialScan);
        // UTF8Encoding(false) emits no byte-order mark, so repeated appends never insert one into
        // the file. The final false lets the writer close the stream, and disposing a Stream a
        // second time through the outer using is harmless.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, false);
        // The writer is declared after the stream, so it is disposed first and flushes its
        // 4096-character buffer before the stream closes.
        writer.Write(contents);
    }

    /// <summary>
    /// flushToDisk is passed on unchanged; the wrapper never flushes the stream itself.
    /// </summary>
    public void Flush(Stream stream, bool flushToDisk = false) => _implementation.Flush(stream, flushToDisk);
}
