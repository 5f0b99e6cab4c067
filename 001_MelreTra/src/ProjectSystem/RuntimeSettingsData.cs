namespace MelreTra.ProjectSystem;

/// <summary>
/// Editor-neutral project settings. The defaults pass RuntimeConfiguration.Validate: the five
/// built-in sorting layers and no extra tags.
/// </summary>
public class RuntimeSettingsData
{
    public string CompanyName { get; set; } = "DefaultCompany";
    public string ProductName { get; set; } = "MelreTra Game";
    public bool RunInBackground { get; set; }
    public List<string> Tags { get; set; } = [];
    public List<SortingLayerData> SortingLayers { get; set; } = [.. LayerRegistry.CreateDefaults().Select(static layer => new SortingLayerData
    {
        Value = layer.Value,
        Name = layer.Name,
        BuiltIn = layer.IsBuiltIn,
        BuiltInId = layer.BuiltInId,
        IsUi = layer.IsUi,
    })];
    public int DefaultScreenWidth { get; set; } = 1280;
    public int DefaultScreenHeight { get; set; } = 720;
    /// <summary>The preferred graphics backend by name; "Auto" lets the target choose.</summary>
    public string GraphicsBackend { get; set; } = "Auto";
}
