/*
 * Loads a managed-code release in stages: the supplied loader fetches the manifest, which is
 * size-checked, parsed and dependency-ordered. Each distinct assembly and symbols address is then
 * loaded through an AsyncLoadBatch limited to maximumConcurrency. After the batch finishes, each
 * module's bytes are looked up by address position and wrapped in ManagedCodeModule, and release
 * is set once all modules are built. Progress runs 0–5% for the manifest, 5–95% from the batch and
 * the rest while modules are built.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelreTra.Player.HotUpdate;

/// <summary>
/// Reads a release manifest and its assembly/PDB payloads through bounded
/// AsyncLoadBatch concurrency.
/// </summary>
public sealed class ManagedCodeReleaseLoadOperation : AsyncOperation, IDisposable
{
    /// <summary>
    /// Created inside the load body and read by the count properties, so both counts report 0 until
    /// the manifest has been parsed.
    /// </summary>
    private AsyncLoadBatch<ManagedCodeResource>? _batch;
    /// <summary>
    /// Links the caller's token to Cancel(); the load body's finally disposes it whether the load
    /// succeeds, fails or is cancelled.
    /// </summary>
    private BCancellationRegistration _externalCancellation;
    private bool _disposed;

    public ManagedCodeRelease? release { get; private set; }
    public int resourceCount => _batch?.count ?? 0;
    public int completedResourceCount => _batch?.completedCount ?? 0;

    public ManagedCodeReleaseLoadOperation(
        Func<string, AsyncLoadContext, BValueTask<ManagedCodeResource>> loader,
        string manifestAddress = "Assets/__MelreTra/HotUpdate/release.yaml",
        int maximumConcurrency = 4,
        Func<string, bool>? resourceExists = null,
        BCancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestAddress);
        // Accepted range is 1 through 32 inclusive, so 0 or 33 throws before any loading starts.
        if (maximumConcurrency is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrency));
        }

        // Registered before Start, so cancelling the caller's token reaches this operation through
        // Cancel().
        _externalCancellation = cancellationToken.Register(() => Cancel());
        Start(async token =>
        {
            try
            {
                using IDisposable? frameBudget = FrameWorkBudget.EnterLoading(token);
                token.ThrowIfCancellationRequested();
                using ManagedCodeResource manifestResource = await loader(
                    manifestAddress,
                    new AsyncLoadContext(token, value => SetProgress(0.05f * value)) { priority = priority });
                // Checked after each await so a cancellation during the manifest load stops the
                // run before parsing.
                token.ThrowIfCancellationRequested();
                // The limit is 2,097,152 bytes and is checked before deserializing, so an
                // oversized manifest is never parsed.
                if (manifestResource.bytes.Length > 2 * 1024 * 1024)
                {
                    throw new InvalidDataException("The managed-code release manifest exceeds 2 MiB.");
                }
                ManagedCodeReleaseManifest manifest =
                    ManagedCodeReleaseManifestSerializer.Deserialize(manifestResource.bytes.Span);
                if (manifest.Modules.Count > 4096)
                {
                    throw new InvalidDataException("The managed-code release contains too many modules.");
                }
                // Replacing the list with the ordered sequence makes the modules array below
                // follow dependency order.
                manifest.Modules = [.. ManagedCodeGraph.Order(manifest.Modules, item => item.Name, item => item.Dependencies)];

                var addresses = new List<string>();
                // Maps each address to its position in addresses, ignoring case, so "A.dll" and
                // "a.dll" share one load slot; add keeps the first position for a repeated
                // address.
                var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                void add(string address)
                {
                    if (index.TryAdd(address, addresses.Count))
                    {
                        addresses.Add(address);
                    }
                }

                foreach (ManagedCodeModuleManifest moduleManifest in manifest.Modules)
                {
                    add(moduleManifest.AssemblyAddress);
                    // Symbols are queued only when the address is non-blank and resourceExists is
                    // null or accepts it; skipped symbols later resolve to empty bytes.
                    if (!string.IsNullOrWhiteSpace(moduleManifest.SymbolsAddress)
                        && (resourceExists is null || resourceExists(moduleManifest.SymbolsAddress)))
                    {
                        add(moduleManifest.SymbolsAddress);
                    }
                }
                // Batch item i loads addresses[i]; the batch is also given a disposer for each
                // loaded resource.
                _batch = new AsyncLoadBatch<ManagedCodeResource>(
                    addresses.Count,
                    (int item, AsyncLoadContext context) => loader(addresses[item], context),
                    maximumConcurrency,
                    resource => resource.Dispose(),
                    token) { priority = priority };
                while (!_batch.isDone)
                {
                    // Maps batch progress onto the 5–95% band, e.g. a batch at 0.5 reports 0.05 +
                    // 0.45 = 0.5.
                    SetProgress(0.05f + 0.9f * _batch.progress);
                    await BTask.Yield();
                }
                // Awaited after polling so that the batch's own completion, not only its isDone
                // flag, ends this stage.
                await _batch;

                var modules = new ManagedCodeModule[manifest.Modules.Count];
                for (int i = 0; i < modules.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    ManagedCodeModuleManifest moduleManifest = manifest.Modules[i];
                    // This lookup cannot miss because every AssemblyAddress was added to index
                    // above.
                    ReadOnlyMemory<byte> image = _batch.GetResult(index[moduleManifest.AssemblyAddress]).bytes;
                    // TryGetValue is used because symbols rejected by resourceExists were never
                    // added to index.
                    ReadOnlyMemory<byte> symbols =
                        !string.IsNullOrWhiteSpace(moduleManifest.SymbolsAddress)
                        && index.TryGetValue(moduleManifest.SymbolsAddress, out int symbolIndex)
                        ? _batch.GetResult(symbolIndex).bytes
                        : ReadOnlyMemory<byte>.Empty;
                    // Each image and each symbols payload is capped at 134,217,728 bytes (128
                    // MiB).
                    if (image.Length > 128 * 1024 * 1024 || symbols.Length > 128 * 1024 * 1024)
                    {
                        throw new InvalidDataException(
                            $"Managed-code module '{moduleManifest.Name}' exceeds the image size limit.");
                    }
                    modules[i] = new ManagedCodeModule(
                        moduleManifest.Name,
                        moduleManifest.BuildId,
                        image.Span,
                        symbols.Span,
                        moduleManifest.Dependencies);
                    // Ends at 0.95 + 0.049 = 0.999; with 4 modules, the first one reports 0.95 +
                    // 0.01225.
                    SetProgress(0.95f + 0.049f * (i + 1) / modules.Length);
                }
                release = new ManagedCodeRelease(manifest.ReleaseId, modules, manifest.ContractVersion);
                // Checked after release is assigned, so a late cancellation still ends the run as
                // cancelled even though release is set.
                token.ThrowIfCancellationRequested();
            }
            finally
            {
                _externalCancellation.Dispose();
                _batch?.Dispose();
            }
        });
    }

    /// <summary>
    /// Calling Dispose again returns early because of _disposed; the first call cancels the load
    /// and disposes the batch, and the external registration is left to the load body's finally.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Cancel();
        _batch?.Dispose();
    }
}
