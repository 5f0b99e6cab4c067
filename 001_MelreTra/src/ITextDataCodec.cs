/*
 * Declares a text codec that serializes objects, deserializes text into a given type, compiles
 * text bytes under a cancellation token, and registers or removes converters.
 */
using System;
using System.Reflection;

namespace MelreTra;

public interface ITextDataCodec
{
    string Serialize(object value);

    object Deserialize(string text, Type type, bool strict);

    byte[] Compile(ReadOnlySpan<byte> text, CancellationToken cancellationToken);

    void RegisterConverter(object converter);

    void UnregisterConverters(Assembly assembly);

    bool TryGetConverterVersion(object exclusiveConverter, out int version);
}
