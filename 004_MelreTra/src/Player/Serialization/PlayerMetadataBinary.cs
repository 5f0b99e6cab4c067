using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MelreTra.Player.Serialization;

/// <summary>Centralises UTF-8 and count validation used by player executable metadata sections.</summary>
public static class PlayerMetadataBinary
{
    /// <summary>Maximum encoded string length accepted before allocating a metadata buffer.</summary>
    public const int MaximumStringBytes = 64 * 1024;
    /// <summary>Maximum collection item count accepted before preallocating lists or dictionaries.</summary>
    public const int MaximumCollectionItems = 4096;

    /// <summary>
    /// This throws on invalid bytes instead of substituting replacement characters, and ReadString
    /// turns that error into InvalidDataException.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>Creates a binary reader without copying array-backed metadata sections.</summary>
    public static BinaryReader CreateReader(ReadOnlyMemory<byte> data)
    {
        // Array-backed memory is wrapped as it is; any other memory is copied once into a new
        // array.
        if (!MemoryMarshal.TryGetArray(data, out ArraySegment<byte> segment)) segment = new ArraySegment<byte>(data.ToArray());
        // The stream is read-only and publicly visible so that ReadString can decode straight from
        // its backing array.
        return new BinaryReader(new MemoryStream(segment.Array!, segment.Offset, segment.Count, false, true), Encoding.UTF8, false);
    }

    /// <summary>Writes a length-prefixed collection of UTF-8 strings.</summary>
    public static void WriteStrings(BinaryWriter writer, IReadOnlyCollection<string> values)
    {
        WriteCount(writer, values.Count, "string");
        foreach (string value in values) WriteString(writer, value);
    }

    /// <summary>Reads a length-prefixed collection of UTF-8 strings.</summary>
    public static List<string> ReadStrings(BinaryReader reader)
    {
        int count = ReadCount(reader, "string");
        var result = new List<string>(count);
        for (int i = 0; i < count; i++) result.Add(ReadString(reader));
        return result;
    }

    /// <summary>Writes one length-prefixed UTF-8 string.</summary>
    public static void WriteString(BinaryWriter writer, string value)
    {
        if (value is null) throw new InvalidDataException("Runtime metadata strings cannot be null.");

        int byteCount = Encoding.UTF8.GetByteCount(value);
        if (byteCount > MaximumStringBytes) throw new InvalidDataException("Runtime metadata string exceeds the maximum supported length.");

        // For example, a 6-byte string is stored as a 4-byte Int32 prefix of 6 followed by the 6
        // bytes.
        writer.Write(byteCount);
        if (byteCount is 0) return;

        byte[]? rented = null;
        // Up to 512 bytes go on the stack. Pooled arrays can be longer than requested, so only the
        // first byteCount bytes are written.
        Span<byte> buffer = byteCount <= 512 ? stackalloc byte[byteCount] : (rented = ArrayPool<byte>.Shared.Rent(byteCount));
        try
        {
            Encoding.UTF8.GetBytes(value.AsSpan(), buffer);
            writer.Write(buffer[..byteCount]);
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>Reads one length-prefixed UTF-8 string and rejects malformed or truncated data.</summary>
    public static string ReadString(BinaryReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        int length = reader.ReadInt32();
        // The length is checked against the remaining bytes before any buffer is rented, so
        // truncated input fails without allocating anything.
        if (length < 0 || length > MaximumStringBytes || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Runtime metadata string length is invalid.");
        if (length is 0) return string.Empty;

        Stream stream = reader.BaseStream;
        byte[]? rented = null;
        try
        {
            // TryGetBuffer succeeds here because CreateReader makes the stream publicly visible.
            // Position counts from the start of that segment, so slicing from it reads without
            // copying.
            if (stream is MemoryStream memory && memory.TryGetBuffer(out ArraySegment<byte> buffer))
            {
                Span<byte> bytes = buffer.AsSpan(checked((int)stream.Position), length);
                // The bytes were taken straight from the buffer and not read through the stream,
                // so the position has to be moved past them by hand.
                stream.Position += length;
                return StrictUtf8.GetString(bytes);
            }

            rented = ArrayPool<byte>.Shared.Rent(length);
            stream.ReadExactly(rented.AsSpan(0, length));
            return StrictUtf8.GetString(rented.AsSpan(0, length));
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Runtime metadata contains invalid UTF-8.", exception);
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>Writes a boolean using a strict zero or one byte representation.</summary>
    public static void WriteBoolean(BinaryWriter writer, bool value)
    {
        writer.Write(value ? (byte)1 : (byte)0);
    }

    /// <summary>Reads a strict boolean representation and rejects ambiguous byte values.</summary>
    public static bool ReadBoolean(BinaryReader reader)
    {
        return reader.ReadByte() switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("Runtime metadata boolean value is invalid."),
        };
    }

    /// <summary>Writes a bounded non-negative collection count.</summary>
    public static void WriteCount(BinaryWriter writer, int count, string description)
    {
        if (count < 0 || count > MaximumCollectionItems) throw new InvalidDataException($"Runtime metadata {description} count exceeds the supported range.");
        writer.Write(count);
    }

    /// <summary>Reads and validates a non-negative collection count before any collection is allocated.</summary>
    public static int ReadCount(BinaryReader reader, string description, int maximum = MaximumCollectionItems)
    {
        int count = reader.ReadInt32();
        // Callers can pass a smaller maximum. The count is rejected before ReadStrings
        // preallocates its list.
        if (count < 0 || count > maximum) throw new InvalidDataException($"Runtime metadata {description} count is invalid.");
        return count;
    }
}

/// <summary>
/// One optional container section consisting of a stable numeric id, a section schema version, and raw binary data.
/// </summary>
public readonly record struct PlayerMetadataSection(ushort Id, ushort Version, ReadOnlyMemory<byte> Data);
