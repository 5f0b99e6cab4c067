/*
 * Describes a launcher update as data: a manifest naming a commit, an engine tree and the target
 * files, and a plan that pairs those files with the detected changes, local originals and
 * parent-process identity. The plan derives its staging folder and plan file from the workspace
 * root. It estimates download cost by grouping changed files that share a hash and size, so each
 * distinct blob counts once.
 */
using System.Buffers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace MelreTra.Launcher
{
    internal sealed record LauncherUpdateManifest
    {
        internal const string FileName = ".melretra-update-manifest.json";

        public string CommitSha { get; init; } = string.Empty;
        public string EngineTreeSha { get; init; } = string.Empty;
        public IReadOnlyList<LauncherUpdateFile> Files { get; init; } = Array.Empty<LauncherUpdateFile>();
    }

    internal sealed record LauncherUpdatePlan
    {
        public string InstallationRoot { get; init; } = string.Empty;
        public string WorkspaceRoot { get; init; } = string.Empty;
        public string CommitSha { get; init; } = string.Empty;
        public string EngineTreeSha { get; init; } = string.Empty;
        public string CommitMessage { get; init; } = string.Empty;
        public string CommitUrl { get; init; } = string.Empty;
        public IReadOnlyList<LauncherUpdateFile> Files { get; init; } = Array.Empty<LauncherUpdateFile>();
        public IReadOnlyList<LauncherUpdateChange> Changes { get; init; } = Array.Empty<LauncherUpdateChange>();
        public IReadOnlyList<LauncherUpdateLocalFile> OriginalFiles { get; init; } = Array.Empty<LauncherUpdateLocalFile>();
        public IReadOnlyList<string> PreviousManagedFiles { get; init; } = Array.Empty<string>();
        public DateTimeOffset CheckedAtUtc { get; init; }
        public int ParentProcessId { get; init; }
        public long ParentProcessStartTimeUtcTicks { get; init; }

        public string StagingRoot => Path.Combine(WorkspaceRoot, "staging");
        public string PlanPath => Path.Combine(WorkspaceRoot, "update-plan.json");
        public bool HasUpdates => Changes.Count != 0;

        /// <summary>
        /// A negative size in a group's first entry marks an unknown size; because groups are keyed
        /// by size, every file in that group has it.
        /// </summary>
        public bool HasUnknownDownloadSize => GetChangedBlobGroups().Any(static group => group[0].Size < 0);

        /// <summary>
        /// Unknown sizes add zero, so the total never goes below zero. Example: two changed files
        /// with the same hash and size 100, plus one of size 50, give 150.
        /// </summary>
        public long DownloadBytes => GetChangedBlobGroups().Sum(static group => Math.Max(0, group[0].Size));

        internal LauncherUpdateFile[][] GetChangedBlobGroups()
        {
            // Deleted paths are left out because nothing is downloaded for them, and paths match
            // regardless of letter case.
            var changedPaths = Changes
                .Where(static change => change.Kind != LauncherUpdateChangeKind.Deleted)
                .Select(static change => change.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return Files
                .Where(file => changedPaths.Contains(file.Path))
                .GroupBy(file => (file.Sha.ToUpperInvariant(), file.Size))
                .Select(static group => group.ToArray())
                .ToArray();
        }
    }
}
