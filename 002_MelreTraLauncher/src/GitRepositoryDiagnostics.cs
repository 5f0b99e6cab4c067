using System.Text.RegularExpressions;

namespace MelreTra.Launcher;

/// <summary>Durable, credential-free diagnostics for the launcher's delegated Git owner.</summary>
internal static partial class GitRepositoryDiagnostics
{
    private static readonly object Gate = new();

    internal static string Redact(string value)
        => Regex.Replace(value, @"(https?://)[^/\s@]+@", "$1<redacted>@", RegexOptions.IgnoreCase);
}
