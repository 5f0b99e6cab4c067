using System.Reflection;
using System.Runtime.CompilerServices;
using MelreTra.Serialization;

namespace MelreTra;

/// <summary>
/// Runs the serialization hooks of objects that implement <see cref="ISerializationCallbackReceiver"/>,
/// and installs the engine's side of the serialization bridges when the core library loads.
/// </summary>
internal static class SerializationCallbackUtility
{
    [ModuleInitializer]
    internal static void Register()
    {
        SerializationCallbackBridge.RegisterAfterDeserialize(static value => AfterDeserialize(value, notifyUnityObjectLifecycle: true));
        SerializationCallbackBridge.RegisterRuntimeTypes(
            static type => typeof(BObject).IsAssignableFrom(type),
            static (text, type) => RuntimeObjectCodecs.ReadReference(type, text)!);
        SerializationMetadata.RegisterObjectMembers(ComponentObjectGraphSerializer.DeclaredMembers);
    }

    internal static void BeforeSerialize(object value) => (value as ISerializationCallbackReceiver)?.OnBeforeSerialize();

    /// <summary>
    /// Tells a deserialized object it is complete. Engine objects have no lifecycle hooks beyond
    /// the receiver's, so <paramref name="notifyUnityObjectLifecycle"/> adds nothing to it.
    /// </summary>
    internal static void AfterDeserialize(object value, bool notifyUnityObjectLifecycle)
    {
        ArgumentNullException.ThrowIfNull(value);
        (value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
    }
}
