/*
 * Span helpers that cut text at a separator and scan path segments for traversal, invalid or
 * matching entries; PathLexicalRules checks its arguments and forwards its path calls here.
 */
using System;

namespace MelreTra;

internal static class TextSpanExtensions
{
    internal static ReadOnlySpan<char> Before(this ReadOnlySpan<char> text, char separator)
    {
        int index = text.IndexOf(separator);
        return index < 0 ? text : text[..index];
    }

    internal static ReadOnlySpan<char> AfterLast(this ReadOnlySpan<char> text, char separator)
    {
        // A missing separator gives -1, so the slice starts at 0 and returns the whole text;
        // "a/b/c" with '/' yields "c".
        int index = text.LastIndexOf(separator);
        return text[(index + 1)..];
    }

    internal static bool HasPathTraversal(
        this ReadOnlySpan<char> text,
        bool includeCurrent = true,
        string separators = "/\\")
    {
        int position = 0;
        while (position < text.Length)
        {
            int dot = text[position..].IndexOf('.');
            if (dot < 0) break;
            int absolute = position + dot;
            position = absolute + 1;
            // Only a dot at the start or right after a separator can begin a segment, so "a.b" is
            // skipped.
            if (absolute > 0 && !separators.Contains(text[absolute - 1])) continue;
            int end = position;
            // For "a/../b", the dot is at 2, end becomes 4, and text[4] is '/', so traversal is
            // reported.
            if (end < text.Length && text[end] == '.') end++;
            if (end - absolute != 2 && !includeCurrent) continue;
            if (end == text.Length || separators.Contains(text[end])) return true;
        }
        return false;
    }

    internal static bool HasInvalidPathSegment(
        this ReadOnlySpan<char> text,
        bool whitespace = false,
        bool colon = false,
        string separators = "/\\")
    {
        foreach (Range range in text.SplitAny(separators))
        {
            ReadOnlySpan<char> value = text[range];
            // Leading, trailing or doubled separators make empty segments, so "/a" and "a//b"
            // count as invalid.
            if (value.IsEmpty || value.SequenceEqual(".") || value.SequenceEqual("..")
                || whitespace && value.IsWhiteSpace() || colon && value.Contains(':'))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool ContainsPathSegment(
        this ReadOnlySpan<char> text,
        ReadOnlySpan<char> value,
        StringComparison comparison = StringComparison.Ordinal,
        bool skipFirst = false)
    {
        // The substring search rejects early; the split still demands an exact segment, so
        // "Assets/Foobar" does not match "Foo".
        if (text.IndexOf(value, comparison) < 0) return false;
        const string separators = "/\\";
        foreach (Range range in text.SplitAny(separators))
        {
            if (skipFirst)
            {
                skipFirst = false;
                continue;
            }
            if (text[range].Equals(value, comparison)) return true;
        }
        return false;
    }
}
