/*
 * Combines typed tasks: WhenAll gathers every result in input order or reports the combined
 * failure, and WhenAny reports the first task to finish, using the same counting and snapshot
 * scheme as the untyped BTask combinators.
 */
namespace MelreTra;

internal static class BTaskCombinators
{
    public static BTask<TResult[]> WhenAll<TResult>(params BTask<TResult>[] tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        Validate(tasks);
        return WhenAllCore(tasks, ownsSnapshot: false);
    }
    public static BTask<TResult[]> WhenAll<TResult>(IEnumerable<BTask<TResult>> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        var values = tasks.ToArray(); Validate(values);
        return WhenAllCore(values, ownsSnapshot: true);
    }
    private static BTask<TResult[]> WhenAllCore<TResult>(BTask<TResult>[] values, bool ownsSnapshot)
    {
        if (values.Length == 0) return BTask<TResult[]>.FromResult([]);
        // results is sized up front and filled by position, so values arrive in input order
        // whatever order the tasks finish in; on fault or cancellation the partly filled array is
        // dropped.
        BTaskCompletionSource<TResult[]>? source = new(); TResult[]? results = new TResult[values.Length]; int remaining = values.Length;
        List<Exception>? failures = null; bool canceled = false; BCancellationToken cancellationToken = default;
        bool ownsArray = ownsSnapshot;
        for (int index = 0; index < values.Length; index++)
        {
            BTask<TResult> task = values[index];
            if (task.IsCompleted)
            {
                CompleteIndependent(task, index);
                continue;
            }
            if (!ownsArray)
            {
                values = values.ToArray();
                ownsArray = true;
                task = values[index];
            }
            // index is the single for-loop variable shared by all iterations, so it is copied;
            // otherwise every lambda would read its final value, values.Length.
            int taskIndex = index;
            task.RegisterContinuation(() => CompleteIndependent(task, taskIndex));
        }
        return source.Task;

        void CompleteIndependent(BTask<TResult> task, int index)
        {
            try { results[index] = task.GetResultValue(); }
            catch (BOperationCanceledException ex) { canceled = true; cancellationToken = ex.CancellationToken; }
            catch (Exception ex) { (failures ??= []).Add(ex); }
            if (--remaining > 0) return;
            // As in BTask.WhenAll, one fault is passed unwrapped, several become an
            // AggregateException, and cancellation applies only when nothing faulted.
            if (failures is { Count: > 0 }) source.TrySetException(failures.Count == 1 ? failures[0] : new AggregateException(failures));
            else if (canceled) source.TrySetCanceled(cancellationToken);
            else source.TrySetResult(results);
        }
    }
    public static BTask<BTask<TResult>> WhenAny<TResult>(params BTask<TResult>[] tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        Validate(tasks);
        return WhenAnyCore(tasks, nameof(tasks), ownsSnapshot: false);
    }
    public static BTask<BTask<TResult>> WhenAny<TResult>(IEnumerable<BTask<TResult>> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        var values = tasks.ToArray(); Validate(values);
        return WhenAnyCore(values, nameof(tasks), ownsSnapshot: true);
    }
    private static BTask<BTask<TResult>> WhenAnyCore<TResult>(BTask<TResult>[] values, string parameterName, bool ownsSnapshot)
    {
        if (values.Length == 0) throw new ArgumentException("At least one task is required.", parameterName);
        // An input that is already complete wins immediately, without registering any
        // continuation.
        foreach (BTask<TResult> task in values) if (task.IsCompleted) return BTask<BTask<TResult>>.FromResult(task);
        if (!ownsSnapshot) values = [.. values];
        BTaskCompletionSource<BTask<TResult>> source = new();
        bool won = false;
        // won is shared by all lambdas, so only the first posted continuation sets the result;
        // later ones return.
        foreach (BTask<TResult> task in values) task.RegisterContinuation(() => { if (won) return; won = true; source.TrySetResult(task); });
        return source.Task;
    }
    private static void Validate<TResult>(BTask<TResult>[] tasks) { foreach (BTask<TResult> task in tasks) if (task == null!) throw new ArgumentException("The task collection contains a null task.", nameof(tasks)); }
}
