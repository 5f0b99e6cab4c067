/*
 * Turns a user-entered GitHub URL into a package source (owner, repository, revision, directory
 * inside the repository) plus a tree path, rejecting anything but a plain HTTPS github.com
 * address. The revision comes only from the #fragment and the directory only from a single ?path=
 * parameter; segments after /tree/ are kept apart as the tree path.
 */
using System.IO;

namespace MelreTra.Launcher;

internal sealed record GitHubPackageAddress(
    GitHubPackageSource Source,
    string TreePath)
{
    internal static GitHubPackageAddress Parse(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || uri.UserInfo.Length > 0)
        {
            throw new InvalidDataException(
                "Enter an HTTPS github.com Git repository URL.");
        }

        // Segments are unescaped before they are checked, so an encoded %2F or a .. hidden in one
        // segment is still caught.
        var parts = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString)
            .ToArray();
        if (parts.Length < 2 || parts.Any(part => part is "" or "." or ".."
            || part.Contains('/') || part.Contains('\\') || part.Any(char.IsControl)))
            throw new InvalidDataException("Invalid GitHub repository URL.");

        var repository = parts[1].EndsWith(".git", StringComparison.Ordinal)
            ? parts[1][..^4]
            : parts[1];
        if (repository.Length == 0 || parts.Length > 2
            && (parts[2] != "tree" || parts.Length < 4))
        {
            throw new InvalidDataException(
                "Use a Git repository URL or a GitHub /tree/ URL.");
        }

        var pathInRepository = "";
        if (uri.Query.Length > 0)
        {
            var query = uri.Query[1..].Split('&');
            if (query.Length != 1 || !query[0].StartsWith("path=", StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Use ?path=/package/directory and #branch in the Git URL.");
            pathInRepository = Uri.UnescapeDataString(query[0]["path=".Length..]);
            // A double leading slash is rejected before the Trim, which would otherwise hide it.
            if (pathInRepository.StartsWith("//", StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Invalid package directory in Git URL.");
            pathInRepository = pathInRepository.Trim('/');
            if (pathInRepository.Length > 0)
                LauncherUpdateService.ValidateRelativePath(pathInRepository);
        }

        var revision = uri.Fragment.Length == 0
            ? ""
            : Uri.UnescapeDataString(uri.Fragment[1..]);
        if (revision.Any(char.IsControl) || revision.Any(char.IsWhiteSpace))
            throw new InvalidDataException("Invalid Git revision in URL.");

        // TreePath keeps every segment after "tree", so /o/r/tree/main/src gives "main/src".
        return new GitHubPackageAddress(
            new GitHubPackageSource(parts[0], repository, revision, pathInRepository),
            parts.Length > 2 ? string.Join('/', parts.Skip(3)) : "");
    }
}
