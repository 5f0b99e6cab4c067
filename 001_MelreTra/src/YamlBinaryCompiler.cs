/*
 * Turns one UTF-8 YAML document into a compact binary image: an eight-byte header, a table of
 * unique strings, and a body of tagged nodes that refer to strings by index. CompileYaml decodes
 * the bytes strictly and hands the text to a single-use Compiler. The Compiler walks parser events
 * recursively in WriteNode, interning every scalar and key through Intern while writing nodes into
 * an in-memory body. Compile then assembles header, string table and body. Parser and decoding
 * failures surface as InvalidDataException, and size, count and depth bounds are enforced during
 * the walk.
 */
using System.Runtime.CompilerServices;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace MelreTra;

/// <summary>Converts text YAML into the immutable MelreTra native compiled format.</summary>
internal static class YamlBinaryCompiler
{
    /// <summary>
    /// Caps both the input length and the assembled output; the same value also bounds the running
    /// total of string bytes in Intern.
    /// </summary>
    public const int MaximumDocumentBytes = 64 * 1024 * 1024;
    private static readonly byte[] Magic = [(byte)'B', (byte)'D', (byte)'A', (byte)'T', 1, 0, 0, 0];
    /// <summary>
    /// Throws on malformed bytes instead of substituting replacement characters, so bad input fails
    /// in CompileYaml rather than compiling silently; it also emits no byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private const int MaximumStringBytes = 1024 * 1024;
    private const int MaximumStrings = 1024 * 256;
    private const int MaximumNodes = 2_000_000;
    private const int MaximumCollectionCount = 1_000_000;
    /// <summary>
    /// The root is depth 0 and the check is depth &gt; 64, so up to 65 nested levels are accepted.
    /// </summary>
    private const int MaximumDepth = 64;

    public static byte[] CompileYaml(ReadOnlySpan<byte> yaml, CancellationToken cancellationToken = default)
    {
        if (yaml.Length is 0 or > MaximumDocumentBytes) throw new InvalidDataException("Compiled YAML input must contain 1 byte to 64 MiB.");
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A Compiler holds per-call state (string table, body stream, counters), so each call
            // gets a fresh one.
            var compiler = new Compiler(Utf8.GetString(yaml), cancellationToken);
            return compiler.Compile();
        }
        catch (Exception exception) when (exception is YamlException or DecoderFallbackException)
        {
            throw new InvalidDataException("The compiled data source is not valid plain UTF-8 YAML.", exception);
        }
    }

    /// <summary>
    /// Stored as the first byte of every body node; Null carries no payload, Scalar is followed by
    /// an int32 string index, and Sequence and Mapping are followed by an int32 element count.
    /// </summary>
    private enum Kind : byte { Null, Scalar, Sequence, Mapping }

    private sealed class Compiler
    {
        private readonly IParser _parser;
        private readonly CancellationToken _cancellation;
        private readonly BinaryWriter _writer;
        /// <summary>
        /// _strings keeps first-seen order, which becomes each string's index in the output table;
        /// _indices maps text back to that index for deduplication.
        /// </summary>
        private readonly List<string> _strings = [];
        private readonly Dictionary<string, int> _indices = new(StringComparer.Ordinal);
        private readonly MemoryStream _body = new();
        private int _nodes;
        /// <summary>
        /// Running UTF-8 byte total of interned strings, used by the size pre-check in Compile.
        /// </summary>
        private int _stringBytes;

        internal Compiler(string yaml, CancellationToken cancellation)
        {
            _parser = new Parser(new StringReader(yaml));
            _cancellation = cancellation;
            // leaveOpen lets Compile dispose _body and _writer independently in its own using
            // block.
            _writer = new(_body, Utf8, leaveOpen: true);
        }

        internal byte[] Compile()
        {
            using (_body)
            using (_writer)
            {
                // Only one document is accepted: after the root node the parser must reach
                // DocumentEnd and then StreamEnd, so a second document makes the Consume fail.
                _parser.Consume<StreamStart>();
                _parser.Consume<DocumentStart>();
                WriteNode(0);
                _parser.Consume<DocumentEnd>();
                _parser.Consume<StreamEnd>();
                _cancellation.ThrowIfCancellationRequested();
                // Pre-checks the final size without building it: the magic, 8 bytes for the string
                // count and body length, 4 length bytes per string, the string bytes, and the
                // body.
                if (Magic.Length + 8L + _strings.Count * 4L + _stringBytes + _body.Length > MaximumDocumentBytes)
                    throw new InvalidDataException("Compiled data exceeds 64 MiB.");
                using MemoryStream final = new();
                using (BinaryWriter writer = new(final, Utf8, leaveOpen: true))
                {
                    // Output order is the magic, an int32 string count, each string as an int32
                    // byte length followed by its bytes, an int32 body length, and then the body
                    // copied verbatim.
                    writer.Write(Magic);
                    writer.Write(_strings.Count);
                    foreach (string value in _strings)
                    {
                        _cancellation.ThrowIfCancellationRequested();
                        byte[] encoded = Utf8.GetBytes(value);
                        writer.Write(encoded.Length);
                        writer.Write(encoded);
                    }
                    // The checked cast throws instead of wrapping if the body length exceeds int
                    // range.
                    writer.Write(checked((int)_body.Length));
                    _body.Position = 0;
                    _body.CopyTo(final);
                    if (final.Length > MaximumDocumentBytes) throw new InvalidDataException("Compiled data exceeds 64 MiB.");
                    return final.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the existing index for a repeated string, so each distinct value is stored once:
        /// if "a" was interned first, every later "a" key or scalar gets index 0. New strings are
        /// checked against the per-string, count and total byte limits before being added.
        /// </summary>
        private int Intern(string value)
        {
            if (_indices.TryGetValue(value, out int index)) return index;
            int bytes = Utf8.GetByteCount(value);
            if (bytes > MaximumStringBytes || _strings.Count >= MaximumStrings || (_stringBytes += bytes) > MaximumDocumentBytes)
                throw new InvalidDataException("Compiled data string limits were exceeded.");
            index = _strings.Count;
            _strings.Add(value);
            _indices.Add(value, index);
            return index;
        }

        private void WriteNode(int depth)
        {
            _cancellation.ThrowIfCancellationRequested();
            // _nodes counts every value node across the whole document; mapping keys are not
            // counted.
            if (depth > MaximumDepth || ++_nodes > MaximumNodes || _body.Length > MaximumDocumentBytes)
                throw new InvalidDataException("Compiled data depth, node or size limits were exceeded.");
            if (_parser.TryConsume<Scalar>(out Scalar scalar))
            {
                ValidateNode(scalar);
                // Only plain (unquoted) scalars become null; a quoted "null" or "" stays a string
                // scalar.
                bool isNull = scalar.Style is ScalarStyle.Plain && scalar.Value is "" or "~" or "null" or "Null" or "NULL";
                _writer.Write((byte)(isNull ? Kind.Null : Kind.Scalar));
                if (!isNull) _writer.Write(Intern(scalar.Value));
            }
            else if (_parser.TryConsume<SequenceStart>(out SequenceStart sequence))
            {
                ValidateNode(sequence);
                _writer.Write((byte)Kind.Sequence);
                // The count is unknown until the end event, so a zero placeholder is written now
                // and overwritten later by PatchCount.
                long countPosition = _body.Position;
                _writer.Write(0);
                int count = 0;
                while (!_parser.TryConsume<SequenceEnd>(out _))
                {
                    if (++count > MaximumCollectionCount) throw new InvalidDataException("Compiled data sequence is too large.");
                    WriteNode(depth + 1);
                }
                PatchCount(countPosition, count);
            }
            else if (_parser.TryConsume<MappingStart>(out MappingStart mapping))
            {
                ValidateNode(mapping);
                // Example: `a: 1` yields the Mapping byte, count 1, key index 0 for "a", then the
                // Scalar byte and index 1 for "1".
                _writer.Write((byte)Kind.Mapping);
                long countPosition = _body.Position;
                _writer.Write(0);
                int count = 0;
                HashSet<string> keys = new(StringComparer.Ordinal);
                while (!_parser.TryConsume<MappingEnd>(out _))
                {
                    if (++count > MaximumCollectionCount) throw new InvalidDataException("Compiled data map is too large.");
                    // Keys must be scalars; a sequence or mapping in key position makes Consume
                    // throw.
                    Scalar key = _parser.Consume<Scalar>();
                    ValidateNode(key);
                    // Keys are compared ordinally within each map, and the merge key << is refused
                    // along with duplicates.
                    if (!keys.Add(key.Value) || key.Value == "<<") throw new InvalidDataException("Compiled data maps require unique literal scalar keys; YAML merges are unsupported.");
                    _writer.Write(Intern(key.Value));
                    WriteNode(depth + 1);
                }
                PatchCount(countPosition, count);
            }
            else
            {
                // Reached for an alias event or any other event that is not a scalar, sequence
                // start or mapping start.
                throw new InvalidDataException("Compiled data supports scalar, sequence and mapping nodes; aliases are unsupported.");
            }
        }

        /// <summary>
        /// Applies alike to keys, scalars and collection starts; since aliases refer to anchors,
        /// refusing anchors keeps the tree free of shared references.
        /// </summary>
        private static void ValidateNode(NodeEvent node)
        {
            if (!node.Anchor.IsEmpty) throw new InvalidDataException("Compiled YAML data cannot contain anchors or aliases.");
            if (!node.Tag.IsEmpty) throw new InvalidDataException("Compiled YAML data cannot contain explicit or custom tags; keep this document as YAML instead.");
        }

        /// <summary>
        /// Rewrites the int32 at position through _writer, then restores the stream position so
        /// appending continues at the end.
        /// </summary>
        private void PatchCount(long position, int count)
        {
            long end = _body.Position;
            _body.Position = position;
            _writer.Write(count);
            _body.Position = end;
        }
    }
}
