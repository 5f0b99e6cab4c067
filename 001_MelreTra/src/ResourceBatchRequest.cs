/*
 * Loads a batch of assets by path through ResourceLoader under "Resources", wraps each in a handle
 * leased from ResourceLeaseRegistry, and can run a prepare callback on each asset. The base batch
 * is given the path count, a per-index loader, the concurrency cap and a lambda that disposes a
 * handle.
 */
using System;

namespace MelreTra
{
    /// <summary>
    /// Batch-loads referenced resources through the runtime addressable namespace.
    /// </summary>
    public sealed class ResourceBatchRequest<T> : AsyncLoadBatch<ResourceHandle<T>>
        where T : class
    {
        internal ResourceBatchRequest(
            string[] paths,
            int maximumConcurrency,
            Func<T, AsyncLoadContext, BValueTask> prepare,
            BCancellationToken cancellationToken)
            : base(
                paths.Length,
                (index, context) => LoadAsync(paths[index], prepare, context),
                maximumConcurrency,
                static handle => handle.Dispose(),
                cancellationToken)
        {
        }

        public T GetAsset(int index) => GetResult(index).asset;

        private static async BValueTask<ResourceHandle<T>> LoadAsync(
            string path,
            Func<T, AsyncLoadContext, BValueTask> prepare,
            AsyncLoadContext context)
        {
            // Without prepare, loader progress fills the whole range; with it, only the first
            // half, so 0.6 reports 0.3.
            var loadContext = new AsyncLoadContext(
                context.cancellationToken,
                value => context.ReportProgress(prepare == null ? value : 0.5f * value))
            {
                priority = context.priority
            };

            var asset = await ResourceLoader.LoadAsync(path,
                typeof(T), "Resources", loadContext) as T;
            // The as cast also gives null when the loaded object is not a T, so that case throws
            // too.
            if (asset == null)
                throw new FileNotFoundException(
                    $"Resource '{path}' of type {typeof(T).FullName} was not found.");

            // Checked before acquiring, so a cancelled load takes no lease.
            context.cancellationToken.ThrowIfCancellationRequested();
            var handle = ResourceLeaseRegistry.AcquireLoaded<T>(path, "Resources", asset);
            try
            {
                if (prepare != null)
                    await prepare(handle.asset, new AsyncLoadContext(
                        context.cancellationToken,
                        value => context.ReportProgress(0.5f + 0.5f * value))
                    {
                        priority = context.priority
                    });
                context.cancellationToken.ThrowIfCancellationRequested();
                return handle;
            }
            catch
            {
                // Releases the lease when prepare or the cancellation check throws, then rethrows.
                handle.Dispose();
                throw;
            }
        }
    }
}
