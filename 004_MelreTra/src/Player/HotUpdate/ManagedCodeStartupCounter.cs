using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MelreTra.Player.HotUpdate;

/// <summary>
/// Calls and Bytes are running totals; MaximumMilliseconds is the slowest single call.
/// </summary>
public readonly record struct ManagedCodeStartupCounter(
    string Name,
    long Calls,
    long Bytes,
    double TotalMilliseconds,
    double MaximumMilliseconds);
