/*
 * Diagnostics sink for loading work: every event takes the work's IDisposable handle and a frame
 * number, covering scheduling, admission, first step, each step's returned status, end and
 * disposal, while Capture returns a snapshot.
 */
namespace MelreTra;

public interface ILoadingWorkDiagnostics
{
    bool Enabled { get; }
    void SetEnabled(bool enabled);
    LoadingWorkDiagnosticsSnapshot Capture();
    void Scheduled(IDisposable handle, Delegate step, long frame, int pending);
    void Disposed(IDisposable handle, long frame);
    void Admission(IDisposable handle, string reason, long frame, int pending, double remaining);
    void FirstStep(IDisposable handle, long frame);
    void StepReturned(IDisposable handle, long frame, CooperativeWorkStatus status);
    void End(IDisposable handle, long frame, bool success);
}
