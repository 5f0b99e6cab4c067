/*
 * Hooks a type implements for the steps before serialization and after deserialization.
 */
namespace MelreTra;

public interface ISerializationCallbackReceiver
{
    void OnBeforeSerialize();
    void OnAfterDeserialize();
}
