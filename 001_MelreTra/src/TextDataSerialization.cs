/*
 * Holds the single process-wide text codec, replaced on each registration and published with
 * Volatile so any thread sees the latest. RequireCodec, which BinaryDataSerializer.CompileYaml
 * uses, throws NotSupportedException until a codec is registered, while Codec simply returns null.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeTypeResolvers;
using YamlDotNet.Serialization.TypeResolvers;

namespace MelreTra;

/// <summary>
/// Process-wide adapter between the runtime-neutral serializer graph and text readers/writers.
/// </summary>
public static class TextDataSerialization
{
    private static ITextDataCodec? _codec;
    public static ITextDataCodec? Codec => Volatile.Read(ref _codec);
    public static void RegisterCodec(ITextDataCodec codec)
    {
        ArgumentNullException.ThrowIfNull(codec);
        Volatile.Write(ref _codec, codec);
    }
    internal static ITextDataCodec RequireCodec() => Codec ?? throw new NotSupportedException("No text data codec is registered. Initialize the host's serialization support before reading text documents.");
}
