/*
 * Forwards cooperative loading diagnostics to whichever ILoadingWorkDiagnostics is registered as a
 * default runtime service, looking it up on every call. With none registered, calls do nothing,
 * Enabled is false and Snapshot is null.
 */
using System;

namespace MelreTra;

/// <summary>
/// Diagnostics for the cooperative frame actions currently owned by the loader.
/// </summary>
public readonly record struct CooperativeWorkSnapshot(
    int Pending,
    int Steps,
    double Milliseconds,
    double LongestStepMilliseconds,
    long OverBudgetFrames);

/// <summary>
/// Each member is a null-conditional pass-through, so callers never need to check for a sink
/// themselves.
/// </summary>
internal static class CooperativeLoadingDiagnostics
{
    /// <summary>
    /// Not cached, so a sink registered or replaced later is picked up on the next call.
    /// </summary>
    private static ILoadingWorkDiagnostics Sink =>
        MelreTra.DependencyInjection.RuntimeServiceContributions.GetDefault<ILoadingWorkDiagnostics>();

    internal static bool Enabled => Sink?.Enabled ?? false;
    internal static void SetEnabled(bool value) => Sink?.SetEnabled(value);
    /// <summary>
    /// Null when no sink is registered.
    /// </summary>
    internal static LoadingWorkDiagnosticsSnapshot Snapshot => Sink?.Capture();
    internal static void Scheduled(IDisposable handle, Delegate step, long frame, int pending) => Sink?.Scheduled(handle, step, frame, pending);
    internal static void Disposed(IDisposable handle, long frame) => Sink?.Disposed(handle, frame);
    internal static void Admission(IDisposable handle, string reason, long frame, int pending, double remaining) => Sink?.Admission(handle, reason, frame, pending, remaining);
    internal static void FirstStep(IDisposable handle, long frame) => Sink?.FirstStep(handle, frame);
    internal static void StepReturned(IDisposable handle, long frame, CooperativeWorkStatus status) => Sink?.StepReturned(handle, frame, status);
    internal static void End(IDisposable handle, long frame, bool success) => Sink?.End(handle, frame, success);
}

/// <summary>A capture of loading work taken by the registered <see cref="ILoadingWorkDiagnostics"/>.</summary>
public class LoadingWorkDiagnosticsSnapshot
{
}
