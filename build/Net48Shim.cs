// net48 only (compiled into every net48 project by Net48.targets): the few newer base-library
// members the code uses that neither .NET Framework 4.8 nor the Polyfill package provides. Each mirrors what the net10.0 build gets from
// the runtime, as far as .NET Framework can honour it (no collectible load contexts).
#if NETFRAMEWORK
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace System.Collections.Generic
{
    [Microsoft.CodeAnalysis.Embedded]
    internal interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
    }
}

namespace System.Collections.Generic
{
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
    }
}

namespace MelreTra
{
    [Microsoft.CodeAnalysis.Embedded]
    internal readonly struct GCMemoryInfo(long totalAvailableMemoryBytes)
    {
        public long TotalAvailableMemoryBytes => totalAvailableMemoryBytes;
    }

    [Microsoft.CodeAnalysis.Embedded]
    internal static class Net48Members
    {
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(RuntimeFeature)
        {
            public static bool IsDynamicCodeSupported => true;
            public static bool IsDynamicCodeCompiled => true;
        }

        extension(System.IO.Path)
        {
            public static string GetFullPath(string path, string basePath) => System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, path));

            public static bool IsPathFullyQualified(string path) => System.IO.Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        extension(GC)
        {
            /// <summary>Physical memory from /proc/meminfo where Mono runs on Linux; 0 where it cannot be read.</summary>
            public static GCMemoryInfo GetGCMemoryInfo()
            {
                const string meminfo = "/proc/meminfo";
                var total = System.IO.File.Exists(meminfo)
                    ? System.IO.File.ReadLines(meminfo).FirstOrDefault(line => line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    : null;
                return new(total is null ? 0 : long.Parse(total.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024);
            }
        }

        extension(Assembly assembly)
        {
            public bool IsCollectible => false;
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item)
            => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);

        public static bool TryWriteBytes(this Guid guid, Span<byte> destination)
        {
            if (destination.Length < 16) return false;
            guid.ToByteArray().CopyTo(destination);
            return true;
        }

        public static int Count(this ReadOnlySpan<char> span, char value)
        {
            int count = 0;
            foreach (char item in span) if (item == value) count++;
            return count;
        }
    }

    /// <summary>A HashSet that is also the read-only set the net10.0 HashSet implements.</summary>
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class ReadOnlyHashSet<T> : HashSet<T>, IReadOnlySet<T>
    {
        internal ReadOnlyHashSet(IEnumerable<T> items, IEqualityComparer<T>? comparer) : base(items, comparer) { }
    }

    [Microsoft.CodeAnalysis.Embedded]
    internal static class Net48Enumerable
    {
        public static ReadOnlyHashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T>? comparer = null) => new(source, comparer);
    }
}

namespace System
{
    [Microsoft.CodeAnalysis.Embedded]
    internal static class MathF
    {
        public static float Ceiling(float x) => (float)Math.Ceiling(x);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    }
}

namespace System.Runtime.Loader
{
    /// <summary>
    /// .NET Framework has one load context and never unloads: every assembly is in Default, a new
    /// context only names the assemblies loaded through it, and nothing is collectible.
    /// </summary>
    [Microsoft.CodeAnalysis.Embedded]
    internal class AssemblyLoadContext
    {
        private AssemblyLoadContext() : this("Default", false) { }
        protected AssemblyLoadContext(string? name, bool isCollectible = false) => Name = name;
        public static AssemblyLoadContext Default { get; } = new();
        public static AssemblyLoadContext? GetLoadContext(Assembly assembly) => assembly is null ? throw new ArgumentNullException(nameof(assembly)) : Default;
        public string? Name { get; }
        public bool IsCollectible => false;
#pragma warning disable CS0067
        public event Action<AssemblyLoadContext>? Unloading;
#pragma warning restore CS0067
        public event Func<AssemblyLoadContext, AssemblyName, Assembly?>? Resolving
        {
            add => AppDomain.CurrentDomain.AssemblyResolve += Adapt(value);
            remove => AppDomain.CurrentDomain.AssemblyResolve -= Adapt(value);
        }
        public Assembly LoadFromAssemblyName(AssemblyName name) => Load(name) ?? Assembly.Load(name);
        public Assembly LoadFromStream(System.IO.Stream assembly, System.IO.Stream? symbols = null) => Assembly.Load(ReadAll(assembly), symbols is null ? null : ReadAll(symbols));
        public void Unload() { }
        protected virtual Assembly? Load(AssemblyName assemblyName) => null;

        private static readonly System.Collections.Generic.Dictionary<Delegate, ResolveEventHandler> Handlers = new();

        private static ResolveEventHandler Adapt(Func<AssemblyLoadContext, AssemblyName, Assembly?>? resolver)
        {
            lock (Handlers)
            {
                if (resolver is null) return (_, _) => null;
                if (!Handlers.TryGetValue(resolver, out var handler))
                    Handlers[resolver] = handler = (_, args) => resolver(Default, new AssemblyName(args.Name));
                return handler;
            }
        }

        private static byte[] ReadAll(System.IO.Stream stream)
        {
            using var copy = new System.IO.MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
#endif
