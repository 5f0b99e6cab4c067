/*
 * Holds three host-supplied callbacks in static fields, written and read with Volatile so any
 * thread sees the latest registration. A later registration replaces an earlier one. Without
 * registration, IsEngineObject returns false, while DeserializeScalar and AfterDeserialize throw
 * InvalidOperationException. BinaryDataSerializer.Deserialize invokes AfterDeserialize on every
 * root it returns, so the callback must be registered before any compiled data is read.
 */
namespace MelreTra;

/// <summary>
/// Engine serialization policy outside this assembly supplies this small callback bridge.
/// </summary>
internal static class SerializationCallbackBridge
{
    private static Action<object>? _afterDeserialize;
    private static Func<Type, bool>? _isEngineObject;
    private static Func<string, Type, object>? _deserializeScalar;

    internal static void RegisterAfterDeserialize(Action<object> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        Volatile.Write(ref _afterDeserialize, callback);
    }

    internal static void RegisterRuntimeTypes(Func<Type, bool> isEngineObject, Func<string, Type, object> deserializeScalar)
    {
        ArgumentNullException.ThrowIfNull(isEngineObject);
        ArgumentNullException.ThrowIfNull(deserializeScalar);
        Volatile.Write(ref _isEngineObject, isEngineObject);
        Volatile.Write(ref _deserializeScalar, deserializeScalar);
    }

    internal static bool IsEngineObject(Type type) =>
        Volatile.Read(ref _isEngineObject)?.Invoke(type) ?? false;

    internal static object DeserializeScalar(string text, Type type) =>
        (Volatile.Read(ref _deserializeScalar) ?? throw new InvalidOperationException("The engine scalar codec has not been registered.")).Invoke(text, type);

    internal static void AfterDeserialize(object value) =>
        (Volatile.Read(ref _afterDeserialize) ?? throw new InvalidOperationException("The engine serialization callbacks have not been registered.")).Invoke(value);
}
