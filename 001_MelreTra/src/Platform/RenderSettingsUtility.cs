namespace MelreTra.Platform;

/// <summary>Applies platform render settings while preserving existing setter side effects.</summary>
public sealed class RenderSettingsUtility
{
    /// <summary>
    /// Quality changes go through this service so setter side effects stay in the platform
    /// implementation.
    /// </summary>
    private readonly IRenderSettingsService _implementation;

    /// <summary>Initializes the utility with an explicit render-settings seam for tests or alternate hosts.</summary>
    public RenderSettingsUtility(IRenderSettingsService implementation)
    {
        // Null is refused here so every forwarded property can rely on the seam.
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>Gets the render-settings implementation installed for the calling runtime.</summary>
    public static RenderSettingsUtility Current => RuntimeServices.GetRequiredService<RenderSettingsUtility>();

    /// <summary>Obtains the active render settings if the platform has been initialized.</summary>
    public static bool TryGetCurrent(out RenderSettingsUtility settings)
    {
        // GetService yields null before the platform is registered; the null-forgiving operator
        // only silences the compiler, so callers must trust the return value rather than the out
        // argument.
        settings = RuntimeServices.GetService<RenderSettingsUtility>()!;
        // A false result means no render settings are registered, unlike Current, which throws.
        return settings is not null;
    }

    /// <summary>Gets or sets the platform frame-rate target.</summary>
    public int targetFrameRate { get => _implementation.targetFrameRate; set => _implementation.targetFrameRate = value; }

    /// <summary>Gets or sets future render-scale requests for a renderer owned outside this utility.</summary>
    public Fix64 renderScale { get => _implementation.renderScale; set => _implementation.renderScale = value; }

    /// <summary>Gets the selected platform quality index.</summary>
    public int qualityLevel => _implementation.qualityLevel;

    /// <summary>Gets the platform's known quality labels.</summary>
    public string[] names => _implementation.names;

    /// <summary>Gets or sets the platform present interval.</summary>
    public int vSyncCount { get => _implementation.vSyncCount; set => _implementation.vSyncCount = value; }

    /// <summary>Gets or sets subsequent-frame multisample samples.</summary>
    public int antiAliasing { get => _implementation.antiAliasing; set => _implementation.antiAliasing = value; }

    /// <summary>Gets or sets whether reflection-probe settings are requested.</summary>
    public bool realtimeReflectionProbes { get => _implementation.realtimeReflectionProbes; set => _implementation.realtimeReflectionProbes = value; }

    /// <summary>Gets or sets the maximum platform shadow distance in world units.</summary>
    public Fix64 shadowDistance { get => _implementation.shadowDistance; set => _implementation.shadowDistance = value; }

    /// <summary>Selects a zero-based platform quality index and optionally applies expensive known changes immediately.</summary>
    public void SetQualityLevel(int index, bool applyExpensiveChanges = true) => _implementation.SetQualityLevel(index, applyExpensiveChanges);
    /// <summary>Increments quality, saturates at the highest known index, and optionally applies expensive known changes immediately.</summary>
    public void IncreaseLevel(bool applyExpensiveChanges = false) => _implementation.IncreaseLevel(applyExpensiveChanges);
    /// <summary>Decrements quality, saturates at zero, and optionally applies expensive known changes immediately.</summary>
    public void DecreaseLevel(bool applyExpensiveChanges = false) => _implementation.DecreaseLevel(applyExpensiveChanges);
}
