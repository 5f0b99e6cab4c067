/*
 * Startup-screen state shared between native presentation code and .NET startup code.
 * HostStartupProgress keeps a progress value and a stage name that many threads may update; the
 * value only ever rises. It decides when startup may continue: preparation must be done, the logo
 * fade must be over, no hold may be active, and a completed progress bar must have been on screen
 * briefly. HostStartupEnvironment stores the configured logo and background color and the latest
 * progress object. HostStartupSession pairs that progress with a HostRuntimeLifetime and allows
 * only one undisposed session at a time.
 */
using System.Diagnostics;

namespace MelreTra.Hosting;

/// <summary>Native startup progress shared with the native shell's presentation.</summary>
public sealed class HostStartupProgress : IHostSplashProgress
{
    public const double LogoFadeSeconds = 0.5;
    public const double CompletedProgressDisplaySeconds = 0.1;

    /// <summary>
    /// Time already spent before this object existed, floored at zero, so the fade and bar timing
    /// continue from that point.
    /// </summary>
    private readonly double _elapsedBeforeStart;
    private float _progress;
    private int _prepared;
    private int _presentationHeld;
    private int _progressVisible;
    /// <summary>
    /// Zero means the completed frame has not been recorded yet.
    /// </summary>
    private long _completedFrameTimestamp;
    /// <summary>
    /// Not readonly, so that RestartPresentation can reset the timing origin.
    /// </summary>
    private long _started = Stopwatch.GetTimestamp();
    private string _stage = "environment";

    public HostStartupProgress(TimeSpan elapsedBeforeStart = default)
    {
        _elapsedBeforeStart = Math.Max(0, elapsedBeforeStart.TotalSeconds);
    }

    public double ElapsedSeconds => _elapsedBeforeStart + Stopwatch.GetElapsedTime(_started).TotalSeconds;
    /// <summary>
    /// Ramps linearly over the fade: 0.25 s elapsed gives 0.5, and the logo is fully opaque from
    /// 0.5 s onward.
    /// </summary>
    public float LogoOpacity => (float)Math.Clamp(ElapsedSeconds / LogoFadeSeconds, 0, 1);
    public float Progress => Volatile.Read(ref _progress);
    public string Stage => Volatile.Read(ref _stage);

    public string StageDescription => Stage switch
    {
        "project" => "正在读取工程信息",
        "settings" => "正在应用设置",
        "resources" => "正在读取资源索引",
        "managedCode" => "正在加载程序",
        "services" => "正在初始化服务",
        "activation" => "正在激活模块",
        "scene" => "正在准备启动场景",
        "ready" => "准备完成",
        _ => "正在准备环境"
    };

    public bool IsPrepared => Volatile.Read(ref _prepared) != 0;

    public bool ShowProgressBar
    {
        get
        {
            // Latches the bar on once the fade ends while preparation is still running. If
            // preparation finishes before the fade ends, the bar never appears.
            if (!IsPrepared && ElapsedSeconds >= LogoFadeSeconds)
            {
                Volatile.Write(ref _progressVisible, 1);
            }

            return Volatile.Read(ref _progressVisible) != 0;
        }
    }

    public bool CanContinue
    {
        get
        {
            if (!IsPrepared || ElapsedSeconds < LogoFadeSeconds || Volatile.Read(ref _presentationHeld) != 0)
            {
                return false;
            }

            // With no bar shown, there is no completed frame to wait for.
            if (!ShowProgressBar)
            {
                return true;
            }

            // If the completed frame was recorded at time t, this returns true from t + 0.1 s
            // onward.
            var completedFrameTimestamp = Volatile.Read(ref _completedFrameTimestamp);
            return completedFrameTimestamp != 0 &&
                   Stopwatch.GetElapsedTime(completedFrameTimestamp).TotalSeconds >= CompletedProgressDisplaySeconds;
        }
    }

    /// <summary>Keeps the startup UI until its opening transition has been presented.</summary>
    public void HoldPresentation()
    {
        Volatile.Write(ref _presentationHeld, 1);
    }

    /// <summary>Permits an already-prepared startup to leave presentation hold.</summary>
    public void ReleasePresentation()
    {
        Volatile.Write(ref _presentationHeld, 0);
    }

    /// <summary>Restarts the timing of the visible startup animation.</summary>
    public void RestartPresentation()
    {
        Volatile.Write(ref _started, Stopwatch.GetTimestamp());
    }

    /// <summary>Records when the completed progress frame was first displayed.</summary>
    public void ConfirmProgressPresented(float displayedProgress)
    {
        if (IsPrepared && ShowProgressBar && displayedProgress >= 1f)
        {
            // Only the first qualifying call stores a timestamp, so the 0.1 s display period
            // counts from the first presented full frame.
            Interlocked.CompareExchange(ref _completedFrameTimestamp, Stopwatch.GetTimestamp(), 0);
        }
    }

    public void Report(float value, string stage)
    {
        // A value lower than the current progress changes neither progress nor stage. A value
        // above 1 still sets the stage and is clamped afterwards.
        if (!float.IsFinite(value) || value < Progress)
        {
            return;
        }

        Volatile.Write(ref _stage, stage);
        Report(value);
    }

    public void Report(float value)
    {
        if (!float.IsFinite(value))
        {
            return;
        }

        value = Math.Clamp(value, 0, 1);
        float current;
        // Compare-and-swap loop that keeps progress monotonic when reporters run concurrently. It
        // retries if another thread changed the value in between.
        do
        {
            current = Volatile.Read(ref _progress);
            if (value <= current)
            {
                return;
            }
        } while (Interlocked.CompareExchange(ref _progress, value, current) != current);
    }

    public void Complete()
    {
        // Applies the same latch as ShowProgressBar, so a completion after the fade still requires
        // the full bar to be shown.
        if (!IsPrepared && ElapsedSeconds >= LogoFadeSeconds)
        {
            Volatile.Write(ref _progressVisible, 1);
        }

        Report(1);
        Volatile.Write(ref _stage, "ready");
        // Written last, after progress reaches 1 and the stage is set to ready.
        Volatile.Write(ref _prepared, 1);
    }
}

/// <summary>Startup context exposed to native startup code.</summary>
public static class HostStartupEnvironment
{
    /// <summary>Configures the startup logo and background color.</summary>
    /// <param name="logoBase64">Base64-encoded startup logo PNG bytes.</param>
    /// <param name="backgroundColor">Startup background color such as #10161A.</param>
    public static void Configure(string logoBase64, string backgroundColor)
    {
        // Invalid Base64 throws before either property changes.
        LogoPng = Convert.FromBase64String(logoBase64);
        BackgroundColor = backgroundColor;
    }

    public static byte[] LogoPng { get; private set; } = Array.Empty<byte>();
    public static string BackgroundColor { get; private set; } = "#10161A";
    public static HostStartupProgress? Current { get; private set; }
    public static HostStartupProgress Begin(TimeSpan elapsedBeforeStart = default)
    {
        var progress = new HostStartupProgress(elapsedBeforeStart);
        // Each call replaces the previous progress object.
        Current = progress;
        return progress;
    }
}

/// <summary>
/// Owns the .NET-side startup presentation lifetime.
/// </summary>
public sealed class HostStartupSession : IDisposable
{
    private readonly HostRuntimeLifetime _runtimeLifetime;
    private readonly bool _hasLogo;
    private bool _closed;
    private bool _disposed;

    private HostStartupSession(HostStartupProgress progress, HostRuntimeLifetime runtimeLifetime)
    {
        Progress = progress;
        _runtimeLifetime = runtimeLifetime;
        // The logo is checked once here, so calling Configure later does not change this session.
        _hasLogo = HostStartupEnvironment.LogoPng.Length != 0;
    }

    public static HostStartupSession? Current { get; private set; }

    public HostStartupProgress Progress { get; }
    public bool IsVisible => !_disposed && !_closed && _hasLogo;
    /// <summary>
    /// Without a logo there is no animation to wait for, so only preparation matters.
    /// </summary>
    public bool CanContinue => _hasLogo ? Progress.CanContinue : Progress.IsPrepared;

    public static HostStartupSession Begin(
        TimeSpan elapsedBeforeStart = default,
        bool holdPresentation = false,
        bool allowRuntimeThreadHandoff = false)
    {
        // Only an undisposed session blocks a new one; a closed but undisposed session still
        // counts as active.
        if (Current is { _disposed: false })
        {
            throw new InvalidOperationException("An engine startup session is already active.");
        }

        var runtimeLifetime = HostRuntimeLifetime.Begin(allowRuntimeThreadHandoff);
        try
        {
            var progress = HostStartupEnvironment.Begin(elapsedBeforeStart);
            if (holdPresentation)
            {
                progress.HoldPresentation();
            }

            var session = new HostStartupSession(progress, runtimeLifetime);
            Current = session;
            return session;
        }
        catch
        {
            // Releases the runtime lifetime if progress or session creation fails, then rethrows.
            runtimeLifetime.Dispose();
            throw;
        }
    }

    /// <summary>Native callbacks own continuous frame-driving.</summary>
    public void Pump()
    {
    }

    public void CompletePreparation()
    {
        Progress.Complete();
    }

    /// <summary>Waits until startup may continue without blocking native frame delivery.</summary>
    public async BValueTask WaitUntilReadyAsync(BCancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Polls roughly every 8 ms and checks the token on each pass. Disposal is checked only
        // once, at entry.
        while (!CanContinue)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Pump();
            await BTask.Delay(8, cancellationToken);
        }
    }

    public async BValueTask CloseWhenReadyAsync(BCancellationToken cancellationToken = default)
    {
        await WaitUntilReadyAsync(cancellationToken);
        Close();
    }

    public void Close()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Close runs, so IsVisible is already false while the session is closing.
        _disposed = true;
        try
        {
            Close();
        }
        finally
        {
            _runtimeLifetime.Dispose();
            // Clears Current only while it still refers to this session, so a newer session is
            // left alone.
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }
    }
}
