using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MelreTra;

/// <summary>Global frame-time budget for cooperative engine work.</summary>
/// <remarks>
/// Outside loading, the budget is a share of the frame capped at 2 ms. BPhys drives the tick;
/// disabling <see cref="enabled"/> removes the per-frame deadline.
/// </remarks>
public static class FrameWorkBudget
{
	/// <summary>
	/// The default is 15% of the frame; at 60 fps that is 2.5 ms, so the 2 ms cap applies.
	/// </summary>
	private static double _frameFraction = .15d;
	private static long _started;
	private static double _milliseconds;
	private static double _periodMilliseconds;
	private static double _targetPeriodMilliseconds = 1000d / 60d;
	private static double _observedPeriodMilliseconds = 1000d / 60d;

	// Cooperative loading applies explicit, temporary limits. The bounded active-scope set uses the tightest
	// limits of all active scopes and recomputes them whenever a scope ends.
	private static readonly object LoadingGate = new();
	private static readonly HashSet<LoadingScope> LoadingScopes = new();
	private static double _loadingFrameFraction = .75d;
	private static double _loadingMaximumBudget = 12d;
	private static double _loadingMaximumStep = 2d;
	/// <summary>
	/// Read lock-free through Volatile by isLoading; written only under LoadingGate.
	/// </summary>
	private static int _loadingScopeCount;

	/// <summary>Whether cooperative work has a bounded per-frame allowance. Default: true.</summary>
	public static bool enabled { get; set; } = true;

	/// <summary>Portion of the frame for deferred work, in (0, .5]. Default: 15%.</summary>
	public static double frameFraction
	{
		get => _frameFraction;
		set
		{
			if (!double.IsFinite(value) || value is <= 0d or > .5d) throw new ArgumentOutOfRangeException(nameof(value));
			_frameFraction = value;
		}
	}

	/// <summary>The frame period used for the share; while loading, never less than the target period.</summary>
	public static double framePeriodMilliseconds => _periodMilliseconds;

	/// <summary>The effective cooperative budget for the current frame, outside loading subject to the 2 ms cap.</summary>
	public static double budgetMilliseconds => _milliseconds;

	/// <summary>Whether at least one explicit loading scope currently owns the cooperative budget.</summary>
	public static bool isLoading => Volatile.Read(ref _loadingScopeCount) != 0;

	/// <summary>Whether the budget stopwatch currently represents an in-progress BPhys frame.</summary>
	internal static bool IsActive { get; private set; }

	/// <summary>Whether a frame budget is currently in progress.</summary>
	public static bool isActive => IsActive;

	/// <summary>The time remaining under the current frame's hard cooperative deadline, rooted at Begin.</summary>
	public static double remainingMilliseconds
		=> IsActive && enabled
			? Math.Max(0d, _milliseconds - Stopwatch.GetElapsedTime(_started).TotalMilliseconds)
			: double.PositiveInfinity;

	/// <summary>
	/// Marks the current cooperative foreground as a loading-screen operation. A frame share up to 75% and
	/// limits up to 16 ms per frame and 4 ms per queued step may be requested; the defaults are 75%, 12 ms and 2 ms.
	/// Dispose promptly when no longer loading; cancellation of the token also disposes the scope.
	/// </summary>
	public static IDisposable EnterLoading(
		BCancellationToken cancellationToken = default,
		double frameFraction = .75d,
		double maximumBudgetMilliseconds = 12d,
		double maximumStepMilliseconds = 2d)
	{
		if (!double.IsFinite(frameFraction) || frameFraction is <= 0d or > .75d)
			throw new ArgumentOutOfRangeException(nameof(frameFraction));
		if (!double.IsFinite(maximumBudgetMilliseconds) || maximumBudgetMilliseconds is <= 0d or > 16d)
			throw new ArgumentOutOfRangeException(nameof(maximumBudgetMilliseconds));
		if (!double.IsFinite(maximumStepMilliseconds) || maximumStepMilliseconds is <= 0d or > 4d)
			throw new ArgumentOutOfRangeException(nameof(maximumStepMilliseconds));

		var scope = new LoadingScope(frameFraction, maximumBudgetMilliseconds, maximumStepMilliseconds);
		lock (LoadingGate)
		{
			if (LoadingScopes.Count >= 1_024) throw new InvalidOperationException("The loading work budget already has 1024 active scopes.");
			LoadingScopes.Add(scope);
			RefreshLoadingLimits();
		}

		try
		{
			// If the token is already canceled, Register may run Dispose right away; Attach then
			// releases the registration itself.
			scope.Attach(cancellationToken.Register(scope.Dispose));
		}
		catch
		{
			// Registration failure removes the scope again so the loading limits do not stay
			// raised.
			scope.Dispose();
			throw;
		}
		return scope;
	}

	internal static double CooperativeBudget(double configuredBudget)
	{
		// With no frame in progress, or the budget disabled, the configured budget is used unchanged.
		if (!IsActive || !enabled) return configuredBudget;
		// Outside loading the configured budget is capped by the frame share; a loading scope uses its own
		// frame budget instead.
		return isLoading ? _milliseconds : Math.Min(configuredBudget, _milliseconds);
	}

	internal static double CooperativeMaximumStep(double configuredMaximum)
		=> isLoading ? Math.Min(_loadingMaximumStep, _loadingMaximumBudget) : configuredMaximum;

	/// <summary>The current cooperative step bound, including an active loading scope's wall-clock limit.</summary>
	public static double GetCooperativeMaximumStep(double configuredMaximumMilliseconds)
	{
		if (!double.IsFinite(configuredMaximumMilliseconds) || configuredMaximumMilliseconds <= 0d)
			throw new ArgumentOutOfRangeException(nameof(configuredMaximumMilliseconds));
		return CooperativeMaximumStep(configuredMaximumMilliseconds);
	}

	internal static void Begin(TimeSpan delta)
	{
		// BPhys decides the cadence. Use its announced target frame rate when present; otherwise use the
		// observed delta of this frame.
		var target = AsyncHostBridge.TargetFrameRate() is var fps and > 0
			? 1000d / fps
			: Math.Clamp(delta.TotalMilliseconds, 1d, 1000d / 60d);
		lock (LoadingGate)
		{
			_targetPeriodMilliseconds = target;
			// Non-finite or non-positive deltas fall back to the target; others clamp to 1..100
			// ms.
			_observedPeriodMilliseconds = double.IsFinite(delta.TotalMilliseconds) && delta.TotalMilliseconds > 0
				? Math.Clamp(delta.TotalMilliseconds, 1d, 100d)
				: target;
			RefreshFrameBudget();
		}
		_started = Stopwatch.GetTimestamp();
		IsActive = true;
	}

	internal static void End() => IsActive = false;

	private sealed class LoadingScope(double fraction, double maximumBudget, double maximumStep) : IDisposable
	{
		internal readonly double Fraction = fraction;
		internal readonly double MaximumBudget = maximumBudget;
		internal readonly double MaximumStep = maximumStep;
		private BCancellationRegistration _cancellation;
		private bool _disposed;

		/// <summary>
		/// Dispose may run before Attach; then the new registration is released here rather than
		/// stored.
		/// </summary>
		internal void Attach(BCancellationRegistration cancellation)
		{
			lock (LoadingGate)
			{
				if (!_disposed)
				{
					_cancellation = cancellation;
					return;
				}
			}
			cancellation.Dispose();
		}

		public void Dispose()
		{
			BCancellationRegistration cancellation;
			lock (LoadingGate)
			{
				if (_disposed) return;
				_disposed = true;
				cancellation = _cancellation;
				_cancellation = default;
				LoadingScopes.Remove(this);
				RefreshLoadingLimits();
			}
			// The registration is released outside the lock, so a cancellation callback taking
			// LoadingGate cannot deadlock.
			cancellation.Dispose();
		}
	}

	private static void RefreshLoadingLimits()
	{
		// Starting values are the allowed maxima; each scope can only tighten them, so the
		// tightest request wins.
		var fraction = .75d;
		var maximumBudget = 16d;
		var maximumStep = 4d;
		foreach (var scope in LoadingScopes)
		{
			fraction = Math.Min(fraction, scope.Fraction);
			maximumBudget = Math.Min(maximumBudget, scope.MaximumBudget);
			maximumStep = Math.Min(maximumStep, scope.MaximumStep);
		}
		_loadingFrameFraction = fraction;
		_loadingMaximumBudget = maximumBudget;
		_loadingMaximumStep = maximumStep;
		Volatile.Write(ref _loadingScopeCount, LoadingScopes.Count);
		RefreshFrameBudget();
	}

	private static void RefreshFrameBudget()
	{
		// While loading, a slow frame widens the period: at 30 ms observed against a 16.67 ms
		// target, 75% of 30 = 22.5 ms, capped to 12 ms.
		_periodMilliseconds = isLoading
			? Math.Max(_targetPeriodMilliseconds, _observedPeriodMilliseconds)
			: _targetPeriodMilliseconds;
		_milliseconds = isLoading
			? Math.Min(_loadingMaximumBudget, _periodMilliseconds * _loadingFrameFraction)
			: Math.Min(2d, _periodMilliseconds * _frameFraction);
	}
}
