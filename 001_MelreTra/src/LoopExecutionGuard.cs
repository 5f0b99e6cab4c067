/*
 * Limits how many times generated loops may run inside a callback. BeginScope pushes a per-thread
 * scope holding an iteration limit, and disposing the returned struct pops it. Each loop owns a
 * Counter that Checkpoint bumps before every pass, restarting at zero whenever the active scope
 * changes. Once a count passes the limit, subscribers are told and a LoopExecutionLimitException
 * is thrown. AllowIterations can only raise the limit, by nesting a scope with the same entry
 * point.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
namespace MelreTra;

/// <summary>
/// Bounds an editor callback that contains a while or do loop.
/// </summary>
public static class LoopExecutionGuard
{
    public const int DefaultIterationLimit = 1000;

    /// <summary>
    /// Each thread keeps its own chain of scopes, so a scope on one thread never limits loops on
    /// another.
    /// </summary>
    [ThreadStatic]
    private static ExecutionScopeState? _current;
    /// <summary>
    /// Incremented atomically, so scope ids stay unique across threads; the first id is 1, which a
    /// fresh Counter's ScopeId of 0 never matches.
    /// </summary>
    private static long _nextScopeId;

    internal static event Action<LoopExecutionLimitException>? LimitExceeded;

    /// <summary>
    /// Allows this method to iterate a generated loop up to the requested count before a
    /// final checkpoint reports the same exception used by the compiler's default guard.
    /// </summary>
    public static ExecutionScope AllowIterations(int iterationCount)
    {
        if (iterationCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(iterationCount));
        }

        // Only a raise opens a scope: with limit 1000, asking for 5000 nests a 5000 scope, while
        // asking for 500, or calling outside any scope, returns default, whose Dispose does
        // nothing.
        var current = _current;
        return current != null && iterationCount > current.IterationLimit
            ? BeginScope(current.EntryPoint, iterationCount)
            : default;
    }

    /// <summary>
    /// Begins a checked callback scope for compiler-generated script callback code.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static ExecutionScope BeginScope(string entryPoint, int iterationLimit = DefaultIterationLimit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryPoint);
        if (iterationLimit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(iterationLimit), iterationLimit, "The loop iteration limit must be positive.");
        }

        // The previous scope is kept so Dispose can restore it.
        var previous = _current;
        var scope = new ExecutionScopeState(Interlocked.Increment(ref _nextScopeId),
            entryPoint, iterationLimit, previous);
        _current = scope;
        return new ExecutionScope(scope);
    }

    /// <summary>
    /// Compiler-generated checkpoint executed before each loop body.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void Checkpoint(ref Counter counter, string sourcePath, int line)
    {
        var scope = _current;
        if (scope == null)
        {
            return;
        }

        // A counter that last ran under another scope, or never ran, starts again from zero here.
        if (counter.ScopeId != scope.Id)
        {
            counter.ScopeId = scope.Id;
            counter.Iterations = 0;
        }

        // With limit 1000, passes 1 through 1000 return and pass 1001 throws.
        counter.Iterations++;
        if (counter.Iterations <= scope.IterationLimit)
        {
            return;
        }

        // A blank path becomes "<unknown>" and the line is raised to at least 1.
        var exception = new LoopExecutionLimitException(scope.EntryPoint,
            string.IsNullOrWhiteSpace(sourcePath) ? "<unknown>" : sourcePath,
            Math.Max(1, line), scope.IterationLimit);
        // Subscribers see the exception before it is thrown.
        LimitExceeded?.Invoke(exception);
        throw exception;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public readonly struct ExecutionScope : IDisposable
    {
        private readonly ExecutionScopeState? _state;

        internal ExecutionScope(ExecutionScopeState state)
        {
            _state = state;
        }

        public void Dispose()
        {
            // The scope is popped only while it is the current one, so a default scope or one
            // disposed out of order leaves the chain as it is.
            if (_state != null && ReferenceEquals(_current, _state))
            {
                _current = _state.Previous;
            }
        }
    }

    internal sealed class ExecutionScopeState(long id, string entryPoint, int iterationLimit,
        ExecutionScopeState? previous)
    {
        internal long Id { get; } = id;
        internal string EntryPoint { get; } = entryPoint;
        internal int IterationLimit { get; } = iterationLimit;
        internal ExecutionScopeState? Previous { get; } = previous;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public struct Counter
    {
        internal long ScopeId;
        internal int Iterations;
    }
}

/// <summary>
/// Stops an editor callback when a loop exceeds its configured iteration budget.
/// </summary>
public sealed class LoopExecutionLimitException : Exception
{
    public LoopExecutionLimitException(string entryPoint, string sourcePath, int line, int iterationLimit)
        : base($"Loop execution in '{entryPoint}' exceeded {iterationLimit} iterations at " +
            $"'{sourcePath}:{line}'. The editor stopped this callback to remain responsive.")
    {
        EntryPoint = entryPoint;
        SourcePath = sourcePath;
        Line = line;
        IterationLimit = iterationLimit;
    }

    public string EntryPoint { get; }
    public string SourcePath { get; }
    public int Line { get; }
    public int IterationLimit { get; }
}
