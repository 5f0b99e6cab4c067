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

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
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

namespace System.Runtime.Loader
{
    /// <summary>.NET Framework has one load context, never collectible, so it never unloads.</summary>
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new();
        public static AssemblyLoadContext? GetLoadContext(Assembly assembly) => assembly is null ? throw new ArgumentNullException(nameof(assembly)) : Default;
        public bool IsCollectible => false;
#pragma warning disable CS0067
        public event Action<AssemblyLoadContext>? Unloading;
#pragma warning restore CS0067
    }
}
#endif
