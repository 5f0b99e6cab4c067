/*
 * Derives a content-addressed output path for a compiled shader. It SHA-256 hashes a versioned
 * binary record of the backend, stage, language, entry point and source, so identical inputs map
 * to the same file under a per-backend folder.
 */
using System.Security.Cryptography;
using System.Text;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Build;

public static class BuildArtifactKey
{
    public static string Shader(
        GraphicsBackend backend,
        int stage,
        int language,
        string code,
        string entryPoint)
    {
        if (!Enum.IsDefined(backend) ||
            stage is < 0 or > 1 ||
            language is < 0 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(backend));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(entryPoint);

        var buffer = new MemoryStream();
        try
        {
            // The writer must be disposed, which flushes it, before the buffer is hashed;
            // leaveOpen keeps the stream readable afterwards. Strings are length-prefixed, so
            // moving text between the entry point and the code changes the hash.
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write("MelreTra.ShaderArtifact.1");
                writer.Write((int)backend);
                writer.Write(stage);
                writer.Write(language);
                writer.Write(entryPoint);
                writer.Write(code);
            }

            var hash = Convert.ToHexStringLower(
                SHA256.HashData(buffer.GetBuffer().AsSpan(0, (int)buffer.Length)));
            return $"Shaders/Compiled/{backend.ToString().ToLowerInvariant()}/{hash}.bytes";
        }
        finally
        {
            buffer.Dispose();
        }
    }
}
