using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MelreTra.Editor.Documents;

namespace MelreTra.Editor.Documents
{
    /// <summary>A package.yaml document: one release of a package or a project template.</summary>
    public sealed record PackageDefinitionDocument
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>"package", or "project" for a template a new project is made from.</summary>
        public string Type { get; set; } = "package";
        public string DisplayName { get; set; } = string.Empty;
        public string PackageVersion { get; set; } = string.Empty;
        public string MinimumEngineVersion { get; set; } = "0.0.0";
        public string Description { get; set; } = string.Empty;
        /// <summary>The folder a project package's content comes from, inside the package.</summary>
        public string? ProjectDirectory { get; set; }
        public bool Required { get; set; }
        public PackageAssemblyDocument? Runtime { get; set; }
        public PackageAssemblyDocument? Editor { get; set; }
        /// <summary>Ids of packages this one takes the place of.</summary>
        public List<string> Replaces { get; set; } = [];
    }

    public sealed record PackageAssemblyDocument
    {
        public string Assembly { get; set; } = string.Empty;
        public List<string> Aliases { get; set; } = [];
        public List<PackageDependencyDocument> Dependencies { get; set; } = [];
    }

    public sealed record PackageDependencyDocument
    {
        public string PackageId { get; set; } = string.Empty;
        /// <summary>"runtime" or "editor": which assembly of the package this one needs.</summary>
        public string Target { get; set; } = "runtime";
        public bool Optional { get; set; }
        /// <summary>Where the package is published on GitHub, for installing it.</summary>
        public string? GitUrl { get; set; }
    }
}

namespace MelreTra.ProjectSystem
{
    /// <summary>A package release: its package.yaml path and document.</summary>
    public sealed class BPackageDefinition(string path, PackageDefinitionDocument document)
    {
        public string Path { get; } = path ?? throw new ArgumentNullException(nameof(path));
        public PackageDefinitionDocument Document { get; } = document ?? throw new ArgumentNullException(nameof(document));
    }

    /// <summary>Semantic versions, "major.minor.patch" with an optional "-prerelease" and "+build".</summary>
    public static class BPackageVersion
    {
        /// <summary>Orders versions by precedence; a prerelease comes before its release.</summary>
        public static IComparer<string> Comparer { get; } = Comparer<string>.Create(Compare);

        public static void Validate(string version) => _ = Parse(version);

        private static (long[] Numbers, string[] Prerelease) Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) throw new InvalidDataException("A package version is required.");
            var core = version.Split('+')[0];
            var dash = core.IndexOf('-');
            var numbers = (dash < 0 ? core : core[..dash]).Split('.');
            var prerelease = dash < 0 ? [] : core[(dash + 1)..].Split('.');
            if (numbers.Length != 3 || numbers.Any(static part => !IsNumber(part)) || prerelease.Any(static part => part.Length == 0))
                throw new InvalidDataException($"'{version}' is not a semantic version (major.minor.patch).");
            return ([.. numbers.Select(static part => long.Parse(part, CultureInfo.InvariantCulture))], prerelease);
        }

        private static bool IsNumber(string part) => part.Length > 0 && part.All(char.IsAsciiDigit) && (part.Length == 1 || part[0] != '0');

        private static int Compare(string? left, string? right)
        {
            var (leftNumbers, leftPre) = Parse(left!);
            var (rightNumbers, rightPre) = Parse(right!);
            for (int index = 0; index < 3; index++)
                if (leftNumbers[index] != rightNumbers[index]) return leftNumbers[index].CompareTo(rightNumbers[index]);
            if (leftPre.Length == 0 || rightPre.Length == 0) return rightPre.Length.CompareTo(leftPre.Length);
            for (int index = 0; index < Math.Min(leftPre.Length, rightPre.Length); index++)
            {
                bool leftNumeric = long.TryParse(leftPre[index], NumberStyles.None, CultureInfo.InvariantCulture, out var a);
                bool rightNumeric = long.TryParse(rightPre[index], NumberStyles.None, CultureInfo.InvariantCulture, out var b);
                int order = leftNumeric && rightNumeric ? a.CompareTo(b)
                    : leftNumeric != rightNumeric ? (leftNumeric ? -1 : 1)
                    : string.CompareOrdinal(leftPre[index], rightPre[index]);
                if (order != 0) return order;
            }
            return leftPre.Length.CompareTo(rightPre.Length);
        }
    }

    public static class BPackageCompatibility
    {
        /// <summary>True when the engine is at least the package's minimum engine version.</summary>
        public static bool SupportsEngine(PackageDefinitionDocument document, string engineVersion)
            => BPackageVersion.Comparer.Compare(engineVersion, document.MinimumEngineVersion) >= 0;
    }

    public static class BPackageReleaseResolver
    {
        /// <summary>The newest release of each package id (ids compare ignoring case), in id order.</summary>
        public static IReadOnlyList<BPackageDefinition> Resolve(IEnumerable<BPackageDefinition> definitions)
            => [.. definitions.GroupBy(static release => release.Document.Id, StringComparer.OrdinalIgnoreCase)
                .Select(static group => group.OrderByDescending(static release => release.Document.PackageVersion, BPackageVersion.Comparer).First())
                .OrderBy(static release => release.Document.Id, StringComparer.OrdinalIgnoreCase)];
    }

    public static class PackageDefinitionLoader
    {
        /// <summary>
        /// Checks a document read from <paramref name="path"/> and fills what may be left out: the
        /// display name defaults to the id.
        /// </summary>
        public static PackageDefinitionDocument Normalize(PackageDefinitionDocument document, string path)
        {
            ArgumentNullException.ThrowIfNull(document);
            string Fail(string problem) => throw new InvalidDataException($"Invalid package definition '{path}': {problem}");
            if (string.IsNullOrWhiteSpace(document.Id)) Fail("the id is missing.");
            if (document.Type is not ("package" or "project")) Fail($"unknown type '{document.Type}'.");
            if (document.Type == "project" && string.IsNullOrWhiteSpace(document.ProjectDirectory)) Fail("a project package needs a project directory.");
            BPackageVersion.Validate(document.PackageVersion);
            BPackageVersion.Validate(document.MinimumEngineVersion);
            foreach (var assembly in new[] { document.Runtime, document.Editor })
            {
                if (assembly is null) continue;
                if (string.IsNullOrWhiteSpace(assembly.Assembly)) Fail("an assembly name is missing.");
                foreach (var dependency in assembly.Dependencies)
                    if (string.IsNullOrWhiteSpace(dependency.PackageId) || dependency.Target is not ("runtime" or "editor"))
                        Fail($"the dependency '{dependency.PackageId}' needs a package id and a runtime or editor target.");
            }
            if (string.IsNullOrWhiteSpace(document.DisplayName)) document.DisplayName = document.Id;
            return document;
        }
    }

    public enum PackageDistributionKind
    {
        /// <summary>A package in the packages folder with no engine distribution manifest to compare it with.</summary>
        Source,
        /// <summary>Shipped with the engine, exactly as its manifest lists it.</summary>
        Bundled,
        /// <summary>In the bundled folder but no longer what the engine's manifest lists.</summary>
        Stale,
        /// <summary>Installed from outside the engine, such as from GitHub.</summary>
        External,
    }

    /// <summary>The packages compatible with one engine version, as the Hub serves them to the editor.</summary>
    public sealed class PackageCatalogSnapshot
    {
        public string PackagesRoot { get; set; } = string.Empty;
        public string EngineVersion { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public List<PackageCatalogEntry> Packages { get; set; } = [];
    }

    public sealed class PackageCatalogEntry
    {
        public string Path { get; set; } = string.Empty;
        public PackageDefinitionDocument Document { get; set; } = new();
        public PackageDistributionKind Distribution { get; set; }
    }
}

namespace MelreTra.Tooling
{
    public sealed class PackageCatalogRequest
    {
        public int ProtocolVersion { get; set; } = 1;
        public string EngineVersion { get; set; } = string.Empty;
        /// <summary>The revision the client has; an unchanged catalog is answered with NotModified.</summary>
        public string Revision { get; set; } = string.Empty;
    }

    public sealed class PackageCatalogResponse
    {
        public bool NotModified { get; set; }
        public ProjectSystem.PackageCatalogSnapshot? Snapshot { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// The package catalog pipe: its name comes from the packages folder, and each message is a
    /// 4-byte little-endian length and that many bytes of UTF-8 text.
    /// </summary>
    public static class PackageCatalogTransport
    {
        private const int MaximumMessageBytes = 16 * 1024 * 1024;

        public static string PipeName(string packagesRoot)
        {
            var root = Path.GetFullPath(packagesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(OperatingSystem.IsWindows() ? root.ToUpperInvariant() : root));
            return "MelreTra.Packages." + Convert.ToHexStringLower(hash)[..32];
        }

        public static async Task<string> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            var header = await ReadExactlyAsync(stream, 4, cancellationToken).ConfigureAwait(false);
            var length = BitConverter.ToInt32(header, 0);
            if (!BitConverter.IsLittleEndian) length = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(length);
            if (length is < 0 or > MaximumMessageBytes) throw new InvalidDataException("The package catalog message has an invalid length.");
            return Encoding.UTF8.GetString(await ReadExactlyAsync(stream, length, cancellationToken).ConfigureAwait(false));
        }

        public static async Task WriteAsync(Stream stream, string text, CancellationToken cancellationToken)
        {
            var body = Encoding.UTF8.GetBytes(text);
            if (body.Length > MaximumMessageBytes) throw new InvalidDataException("The package catalog message is too large.");
            var header = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
            await stream.WriteAsync(header, 0, 4, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int chunk = await stream.ReadAsync(buffer, read, count - read, cancellationToken).ConfigureAwait(false);
                if (chunk == 0) throw new EndOfStreamException("The package catalog connection closed early.");
                read += chunk;
            }
            return buffer;
        }
    }
}
