/*
 * Describes packages fetched from a GitHub repository: a source (owner, repository, reference,
 * subdirectory) that builds its URLs, a resolved release with its commit, definition and file
 * list, a receipt that is stored with an installed package directory, and progress records passed
 * to a delegate-backed reporter.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelreTra.Editor.Documents;

namespace MelreTra.Launcher;

internal sealed record GitHubPackageSource(string Owner, string Repository, string Reference, string Directory)
{
    internal string RepositoryUrl => "https://github.com/" + Owner + "/" + Repository;
    internal string Url => RepositoryUrl + ".git" +
        (Directory.Length == 0 ? "" : "?path=/" + string.Join('/', Directory.Split('/').Select(Uri.EscapeDataString))) +
        (Reference.Length == 0 ? "" : "#" + Uri.EscapeDataString(Reference));
}

internal sealed record GitHubPackageFile(string Path, string Sha, long Size);
internal sealed record GitHubPackageRelease(
    GitHubPackageSource Source,
    string Commit,
    string Directory,
    PackageDefinitionDocument Document,
    IReadOnlyList<GitHubPackageFile> Files);

internal sealed class GitHubPackageReceipt
{
    public string Format { get; set; } = "MelreTra.GitHubPackage";
    public int Version { get; set; } = 1;
    public string Id { get; set; } = "";
    public string PackageVersion { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public GitHubPackageSource Source { get; set; } = new("", "", "", "");
    public string Commit { get; set; } = "";
    public string PackageDirectory { get; set; } = "";
    public List<GitHubPackageFile> Files { get; set; } = new();
}
internal sealed record InstalledGitHubPackage(string Directory, GitHubPackageReceipt Receipt);

internal sealed record GitHubPackageProgress(
    string Stage,
    string Detail = "",
    long CompletedBytes = 0,
    long TotalBytes = 0,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    double? Percent = null);

/// <summary>
/// Calls the delegate straight away on the reporting thread, unlike Progress&lt;T&gt;, which posts
/// to a captured synchronization context.
/// </summary>
internal sealed class GitHubProgressSink<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
