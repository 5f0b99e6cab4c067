using MelreTra.Build;

namespace MelreTra.Rendering.Rhi;

/// <summary>
/// A linked graphics backend that can be tested without initializing a surface or context.
/// </summary>
/// <param name="Backend">The concrete selectable backend.</param>
/// <param name="DisplayName">User-facing backend name.</param>
/// <param name="HasBuiltInProvider">Whether this runtime/host build contains a provider outside a provider package.</param>
/// <param name="ShaderLanguages">Native or bytecode shader contracts accepted by this backend.</param>
/// <param name="Availability">Whether a device can be created now.</param>
/// <param name="Reason">Explains the Availability value, for example why a backend is Unavailable.</param>
public sealed record GraphicsBackendDescriptor(
    GraphicsBackend Backend,
    string DisplayName,
    bool HasBuiltInProvider,
    IReadOnlyList<GraphicsShaderLanguage> ShaderLanguages,
    GraphicsBackendAvailability Availability,
    string Reason);

/// <summary>
/// Result of the cheap, driver-free part of backend selection.
/// </summary>
/// <param name="Selected">Best linked backend supported by the build target descriptor.</param>
/// <param name="Candidates">Ordered backend candidates.</param>
/// <param name="Rejections">Reason a candidate was not selected.</param>
public sealed record GraphicsBackendSelection(
    GraphicsBackend Selected,
    IReadOnlyList<GraphicsBackend> Candidates,
    IReadOnlyDictionary<GraphicsBackend, string> Rejections);

/// <summary>
/// A backend's “can create a device” verdict, with a human-readable
/// explanation of why it can't if <see cref="CanCreateDevice"/> is false.
/// </summary>
public readonly record struct GraphicsBackendSupport(
    GraphicsBackend Backend,
    GraphicsBackendAvailability Availability,
    string Reason)
{
    /// <summary>
    /// Only Available counts as usable; every other availability value means no device, and Reason
    /// explains why.
    /// </summary>
    public bool CanCreateDevice => Availability == GraphicsBackendAvailability.Available;
}

/// <summary>
/// Global graphics generation, independent of a window or surface being open.
/// </summary>
/// <remarks>
/// Every member forwards to the <see cref="IGraphicsPlatformService"/> it was constructed around.
/// </remarks>
public sealed class GraphicsUtility
{
	private readonly IGraphicsPlatformService _implementation;

	/// <summary>Construct around an already-constructed implementation; prefer <see cref="Current"/> for everyday use.</summary>
	public GraphicsUtility(IGraphicsPlatformService implementation)
	{
		// The null check makes every forwarding member below safe to call without checks.
		_implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
	}

	/// <summary>
	/// Current process graphics generation, resolved from the runtime services.
	/// </summary>
	public static GraphicsUtility Current => RuntimeServices.GetRequiredService<GraphicsUtility>();

	/// <summary>Default backend when no user preference applies.</summary>
	public GraphicsBackend DefaultBackend => _implementation.DefaultBackend;

	/// <summary>The backend the user asked for (<see cref="GraphicsBackend.Auto"/> meaning no preference).</summary>
	public GraphicsBackend PreferredBackend
	{
		get => _implementation.PreferredBackend;
		// The value is forwarded as is. Any check on it, such as rejecting undeclared backends,
		// belongs to the implementation.
		set => _implementation.PreferredBackend = value;
	}

	/// <summary>The capabilities of the backend currently in use (<c>null</c> until something reports in via <see cref="ReportActive"/>).</summary>
	public GraphicsDeviceCapabilities? ActiveCapabilities => _implementation.ActiveCapabilities;

	/// <summary>Every backend this host build could target.</summary>
	public IReadOnlyList<GraphicsBackendDescriptor> Backends => _implementation.Backends;

	/// <summary>
	/// Report that the running app is now using the given device/backend.
	/// </summary>
	public void ReportActive(GraphicsDeviceCapabilities capabilities)
	{
		_implementation.ReportActive(capabilities);
	}

	/// <summary>Resolve a capability-keyed shader-variant stem to the backend-specific shader pair.</summary>
	public GraphicsShaderPair ResolveShaderVariant(GraphicsDeviceCapabilities capabilities, string resourceStem)
	{
		return _implementation.ResolveShaderVariant(capabilities, resourceStem);
	}

	/// <summary>Map a normalized viewport rect to a target's absolute pixel rect.</summary>
	public GraphicsRect ResolveViewport(GraphicsRect target, Rect normalizedViewport, GraphicsBackend backend)
	{
		return _implementation.ResolveViewport(target, normalizedViewport, backend);
	}
}

/// <summary>
/// Ordered, driver-free candidate selection for one build target descriptor.
/// </summary>
public static class GraphicsBackendSelector
{
    internal static bool IsAutoBackend(GraphicsBackend backend) => backend == GraphicsBackend.Auto;

    /// <summary>
    /// Candidate order before device creation. The optional preference is honored
    /// first, but only when the target declares that exact backend.
    /// </summary>
    public static IReadOnlyList<GraphicsBackend> GetCandidates(BuildTargetDescriptor target, GraphicsBackend preferred)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An empty list or one containing Auto is rejected, so every candidate returned is a
        // concrete backend and at least one exists.
        if (target.GraphicsBackends.Count == 0 || target.GraphicsBackends.Any(IsAutoBackend))
            throw new ArgumentException("A presentation target requires concrete graphics backends.", nameof(target));

        IEnumerable<GraphicsBackend> candidates = target.GraphicsBackends;
        // A preference that is Auto or not declared by this target is ignored, and the declared
        // order is used unchanged.
        if (preferred != GraphicsBackend.Auto && target.GraphicsBackends.Contains(preferred))
            candidates = new[] { preferred }.Concat(candidates);

        // When the preference is declared it appears twice in the sequence, e.g. declared [Vulkan,
        // Metal] with preferred Metal gives Metal, Vulkan, Metal before the set keeps one copy of
        // each.
        return candidates.Where(backend => backend != GraphicsBackend.Auto).ToHashSet().ToArray().AsReadOnly();
    }

    /// <summary>
    /// Select the first declared candidate whose supplied cheap support query
    /// proves it can create a device in the current host.
    /// </summary>
    /// <remarks>
    /// This never calls a driver or linked-library probe itself; that is left to
    /// <paramref name="querySupport"/>.
    /// </remarks>
    public static GraphicsBackendSelection Select(
        BuildTargetDescriptor target,
        GraphicsBackend preferred,
        Func<GraphicsBackend, GraphicsBackendSupport> querySupport)
    {
        // The target itself is null-checked inside GetCandidates.
        ArgumentNullException.ThrowIfNull(querySupport);
        var candidates = GetCandidates(target, preferred);
        var rejections = new Dictionary<GraphicsBackend, string>();
        foreach (var backend in candidates)
        {
            var support = querySupport(backend);
            // The first usable candidate wins and later candidates are never queried, so
            // Rejections only holds backends tried before the selected one.
            if (support.CanCreateDevice)
                return new GraphicsBackendSelection(backend, candidates, rejections);

            // Candidates are distinct, so each backend gets exactly one rejection entry.
            rejections[backend] = support.Reason;
        }

        // Reached only when every candidate was rejected. Because the candidate list is never
        // empty, the message always names at least one backend and its reason.
        throw new PlatformNotSupportedException(
            $"No graphics backend can create a device for build target '{target.TargetId}': " +
            string.Join("; ", rejections.Select(item => $"{item.Key}: {item.Value}")));
    }
}

/// <summary>
/// The backends this host build could target.
/// </summary>
public static class GraphicsBackendCatalog
{
    /// <summary>
    /// Current is resolved from runtime services on every access, so there is no cached copy.
    /// </summary>
    public static IReadOnlyList<GraphicsBackendDescriptor> All => GraphicsUtility.Current.Backends;

    public static GraphicsBackendDescriptor Get(GraphicsBackend backend)
    {
        if (backend == GraphicsBackend.Auto)
            throw new ArgumentException("Auto is a selection policy, not a graphics backend.", nameof(backend));

        // First throws InvalidOperationException when this host build does not list the requested
        // backend.
        return All.First(item => item.Backend == backend);
    }
}

/// <summary>
/// The default backend and parsing of backend names, falling back to the default.
/// </summary>
public static class GraphicsBackendDefaults
{
    public static GraphicsBackend Default => GraphicsUtility.Current.DefaultBackend;

    public static GraphicsBackend Parse(string value)
    {
        // Matching ignores case. Null or unknown names fall back to Default instead of throwing.
        // The text "Auto" parses to Auto rather than to the default backend.
        return Enum.TryParse<GraphicsBackend>(value, true, out var backend) && Enum.IsDefined(backend) ? backend : Default;
    }
}

/// <summary>
/// Global graphics preferences. Read through <see cref="GraphicsUtility"/>.
/// </summary>
public static class GraphicsBackendSettings
{
	/// <summary>
	/// What the user actually asked for — not necessarily what backend is running right now:
	/// <see cref="GraphicsBackend.Auto"/> means "no explicit preference".
	/// </summary>
	public static GraphicsBackend PreferredBackend
	{
		get => GraphicsUtility.Current.PreferredBackend;
		set => GraphicsUtility.Current.PreferredBackend = value;
	}

	/// <summary>
	/// What backend is currently in use; the default backend until something has reported in.
	/// </summary>
	public static GraphicsBackend ActiveBackend => GraphicsUtility.Current.ActiveCapabilities?.Backend ?? GraphicsBackendDefaults.Default;

	/// <summary>
	/// Records what backend is actually in use.
	/// </summary>
	internal static void ReportActive(GraphicsDeviceCapabilities capabilities)
	{
		GraphicsUtility.Current.ReportActive(capabilities);
	}
}

/// <summary>
/// Comparison/cache counters for the backend-neutral shader binding path, as a plain snapshot.
/// </summary>
public readonly record struct GraphicsBindingStatistics(
	long ProgramBinds,
	long UniformWrites,
	long TextureBinds,
	long VertexArrayBinds,
	long CacheHits);
