/*
 * One sorting layer entry from settings; ToDefinition copies all five fields into a
 * LayerDefinition for LayerRegistry.
 */
namespace MelreTra.ProjectSystem;

public sealed class SortingLayerData
{
    public ulong Value { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool BuiltIn { get; set; }
    public string BuiltInId { get; set; } = string.Empty;
    public bool IsUi { get; set; }

    public LayerDefinition ToDefinition() => new(Value, Name, BuiltIn, IsUi, BuiltInId);
}
