using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using MelreTra.Platform;

namespace MelreTra;

/// <summary>
/// Service locator used by native modules to acquire their cross-platform
/// implementations.
/// </summary>
public static class RuntimeServices
{
    /// <summary>
    /// Newest attachment and head of the chain. GetService queries only this record, so older
    /// attachments resolve again only once every newer one is disposed.
    /// </summary>
    private static Attachment? _lastAttachment;

    internal static FileUtility FileSystem
    {
        get { return GetRequiredService<FileUtility>(); }
    }

    internal static PathUtility PathService
    {
        get { return GetRequiredService<PathUtility>(); }
    }

    internal static PlatformUtility PlatformService
    {
        get { return GetRequiredService<PlatformUtility>(); }
    }

    internal static ApplicationPathUtility ApplicationPaths
    {
        get { return GetRequiredService<ApplicationPathUtility>(); }
    }

    /// <summary>
    /// Attaches an editor-owned service provider to the current process. Runtime
    /// code resolves against the current scene first, then the newest attached
    /// provider, then the platform registrations.
    /// </summary>
    internal static IDisposable Attach(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The new record links back to the current newest so that disposing it hands the head back
        // to that one.
        Attachment attachment = new(services, _lastAttachment);
        if (_lastAttachment != null)
        {
            _lastAttachment.Next = attachment;
        }

        _lastAttachment = attachment;
        AsyncHostBridge.RegisterHost(
            static () => GetService<RenderSettingsUtility>()?.targetFrameRate ?? 60,
            static message => Debug.LogWarning(message),
            static exception => Debug.LogError(exception),
            static callback => Application.quitting += callback,
            static callback => Application.quitting -= callback);
        return attachment;
    }

    /// <summary>
    /// Resolves an optional service. Returns null when nothing is registered.
    /// </summary>
    public static T? GetService<T>()
        where T : class
    {
        Scene? scene = SceneRuntime.currentScene;
        // A scene is consulted only once created; a created scene lacking the service falls
        // through to the attachment, then to the platform.
        if (scene != null && scene.isCreated && scene.Services.GetService(typeof(T)) is T sceneValue)
        {
            return sceneValue;
        }

        // Only the newest attachment is asked; older records in the chain are not searched.
        if (_lastAttachment?.Services.GetService(typeof(T)) is T value)
        {
            return value;
        }

        return PlatformRuntime.GetService<T>();
    }

    /// <summary>
    /// Resolves a required service. Throws if nothing is registered.
    /// </summary>
    public static T GetRequiredService<T>()
        where T : class
    {
        var service = GetService<T>();
        if (service == null)
        {
            // Reached only when scene, newest attachment and platform all returned null.
            throw new PlatformNotSupportedException(
                $"The platform host has not registered {typeof(T).Name}.");
        }

        return service;
    }

    /// <summary>
    /// Returns the implementation installed for the host, or the provided
    /// runtime-owned fallback.
    /// </summary>
    internal static T Resolve<T>(T fallback)
        where T : class
    {
        // The fallback is used only when all three sources return null.
        return GetService<T>() ?? fallback;
    }

    /// <summary>
    /// One live attachment. Attachments form a doubly-linked chain (<see
    /// cref="Next"/>/<see cref="Previous"/>); disposing an attachment unlinks exactly its record,
    /// whether it is the newest one or sits in the middle of the chain.
    /// </summary>
    private sealed class Attachment(IServiceProvider services, Attachment? previous) : IDisposable
    {
        private bool _disposed;

        internal IServiceProvider Services { get; } = services;

        internal Attachment? Previous { get; set; } = previous;
        internal Attachment? Next { get; set; }

        public void Dispose()
        {
            // Disposal is idempotent; later calls change nothing.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Unlink from the chain: this record's services stop resolving the instant it is gone,
            // and the other records are unaffected.
            if (Previous != null)
            {
                Previous.Next = Next;
            }

            if (Next != null)
            {
                Next.Previous = Previous;
            }

            // The head moves back only when the newest record is disposed; unlinking a middle
            // record leaves it in place.
            if (ReferenceEquals(_lastAttachment, this))
            {
                _lastAttachment = Previous;
            }

            // Drops this record's neighbour references so it holds no part of the chain.
            Previous = null;
            Next = null;
        }
    }
}
