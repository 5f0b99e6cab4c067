using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace MelreTra;

/// <summary>A deterministic engine-owned cooperative work foreground.</summary>
public sealed class CooperativeWorkScheduler
{
	/// <summary>
	/// Weak references let unused schedulers be collected while assembly-unload cleanup can still
	/// reach every live instance.
	/// </summary>
	private static readonly List<WeakReference<CooperativeWorkScheduler>> Instances = new();
	/// <summary>
	/// Seven slots per rotation: priority 2 gets four turns, 1 gets two, 0 gets one, so no tier
	/// starves while higher tiers stay non-empty.
	/// </summary>
	private static readonly int[] PriorityCycle = [2, 1, 2, 0, 2, 1, 2];
	private readonly LinkedList<Registration>[] _queues =
		[new(), new(), new()];
	private readonly HashSet<Registration> _blocked = new();
	private readonly Action<ApplicationTick> _advance;
	/// <summary>
	/// The request whose step is running, so cancellation from inside a step also reaches work that
	/// is out of its queue.
	/// </summary>
	private Registration _current;
	private double _budgetMilliseconds = 2d;
	private int _maximumStepsPerFrame = 16_384;
	private double _maximumStepMilliseconds = .5d;
	private int _cycle;
	/// <summary>
	/// Zero means unclaimed; the first checked call binds the scheduler to that thread.
	/// </summary>
	private int _ownerThread;
	private bool _subscribed;
	private bool _advancing;
	private bool _canceling;
	/// <summary>
	/// Starts at -1 so the first pump of any frame, including frame 0, resets the per-frame
	/// counters.
	/// </summary>
	private long _pumpFrame = -1L;
	private long _overBudgetFrames;
	private int _frameSteps;
	private double _frameMilliseconds;
	private double _frameLongest;
	private bool _frameStopped;
	private bool _frameOverBudgetCounted;

	/// <summary>
	/// The quitting hook cancels all pending main-queue work when the host shuts down.
	/// </summary>
	static CooperativeWorkScheduler()
	{
		Main = new CooperativeWorkScheduler();
		AsyncHostBridge.SubscribeQuitting(Main.CancelPending);
	}

	/// <summary>The queue advanced once per engine frame, immediately after the asynchronous scheduler.</summary>
	public static CooperativeWorkScheduler Main
	{
		get;
	}

	public CooperativeWorkScheduler()
	{
		_advance = Advance;
		lock (Instances)
		{
			// Prune collected schedulers so the registry does not grow with instances that are no longer referenced.
			Instances.RemoveAll(reference => !reference.TryGetTarget(out _));
			Instances.Add(new WeakReference<CooperativeWorkScheduler>(this));
		}
	}

	/// <summary>The metrics from the most recently completed frame foreground.</summary>
	public CooperativeWorkSnapshot Snapshot
	{
		get;
		private set;
	}

	/// <summary>The current number of queued-or-suspended requests.</summary>
	public int PendingCount
		=> _queues[0].Count + _queues[1].Count + _queues[2].Count;

	/// <summary>The target work milliseconds within a frame.</summary>
	public double BudgetMilliseconds
	{
		get => _budgetMilliseconds;
		set
		{
			if (!double.IsFinite(value) || value <= 0d || value > 1_000d) throw new ArgumentOutOfRangeException(nameof(value));
			_budgetMilliseconds = value;
		}
	}

	/// <summary>A secondary count bound for steps whose own clock reads are unusually cheap.</summary>
	public int MaximumStepsPerFrame
	{
		get => _maximumStepsPerFrame;
		set
		{
			if (value is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(value));
			_maximumStepsPerFrame = value;
		}
	}

	/// <summary>The millisecond threshold after which the just-returned step stops this foreground.</summary>
	public double MaximumStepMilliseconds
	{
		get => _maximumStepMilliseconds;
		set
		{
			if (!double.IsFinite(value) || value <= 0d || value > 1_000d) throw new ArgumentOutOfRangeException(nameof(value));
			_maximumStepMilliseconds = value;
		}
	}

	/// <summary>Queues explicit small-step work; call the handle from the owning engine thread to change priority.</summary>
	public IDisposable Schedule(
		Func<CooperativeWorkStatus> step,
		Action<Exception> failure,
		CooperativeWorkPriority priority = CooperativeWorkPriority.Normal)
		=> ScheduleCore(step, failure, priority, null);

	/// <summary>
	/// Queues work owned by an object that may be released while the request is pending. All work of that owner
	/// can be canceled together through <see cref="CancelPending(object)" />, which notifies
	/// <paramref name="failure" /> with a cancellation exception.
	/// </summary>
	public IDisposable Schedule(
		Func<CooperativeWorkStatus> step,
		Action<Exception> failure,
		object owner,
		CooperativeWorkPriority priority = CooperativeWorkPriority.Normal)
	{
		ArgumentNullException.ThrowIfNull(owner);
		return ScheduleCore(step, failure, priority, owner);
	}

	private IDisposable ScheduleCore(
		Func<CooperativeWorkStatus> step,
		Action<Exception> failure,
		CooperativeWorkPriority priority,
		object owner)
	{
		ArgumentNullException.ThrowIfNull(step);
		ArgumentNullException.ThrowIfNull(failure);
		// Checked before the queue is touched, so a call from another thread leaves no
		// registration behind.
		CheckOwner();
		// Refused during cancellation, since new work added while the queues are being drained
		// could be left unnotified.
		if (_canceling) throw new InvalidOperationException("Cooperative work is shutting down.");
		if (!Enum.IsDefined(priority)) throw new ArgumentOutOfRangeException(nameof(priority));
		// Hard cap of 8192 pending requests; at the limit the call throws rather than growing the
		// queues.
		if (PendingCount >= 8_192) throw new InvalidOperationException("The cooperative work queue is full (8192 requests).");
		var registration = new Registration(this, step, failure, owner) { Priority = (int)priority };
		registration.Enqueue(_queues[registration.Priority]);
		// The frame hook is subscribed lazily and dropped again by UnsubscribeIfEmpty, so an idle
		// scheduler costs nothing per frame.
		if (!_subscribed)
		{
			_subscribed = true;
			BTaskScheduler.Main.FrameAdvanced += _advance;
		}
		return registration;
	}

	/// <summary>
	/// Cancels every queued and suspended cooperative step, notifying failure continuations with a cancellation
	/// exception, and removes the scheduler's frame subscription.
	/// </summary>
	public void CancelPending()
	{
		CancelMatching(static _ => true);
	}

	/// <summary>
	/// Cancels work whose explicit owner is <paramref name="owner" />, notifying failure continuations with a
	/// cancellation exception, and returns the number of canceled requests.
	/// </summary>
	public int CancelPending(object owner)
	{
		if (owner is null) throw new ArgumentNullException(nameof(owner));
		return CancelMatching(registration => ReferenceEquals(registration.WorkOwner, owner));
	}

	/// <summary>
	/// Cancels queued and suspended work whose owner or callbacks reference code in the supplied unloading
	/// assemblies, notifying failure continuations with a cancellation exception.
	/// </summary>
	public int RemoveWorkReferencing(IEnumerable<Assembly> assemblies)
	{
		ArgumentNullException.ThrowIfNull(assemblies);
		var selected = assemblies.ToHashSet();
		if (selected.Count == 0) return 0;
		return CancelMatching(registration =>
			BTaskScheduler.ObjectReferencesAnyAssembly(registration.WorkOwner, selected)
			|| registration.Step is { } step && BTaskScheduler.CallbackReferencesAnyAssembly(step, selected)
			|| registration.Failure is { } failure && BTaskScheduler.CallbackReferencesAnyAssembly(failure, selected));
	}

	/// <summary>
	/// Errors from one scheduler are collected so every other instance is still cleaned before an
	/// AggregateException is thrown.
	/// </summary>
	internal static void RemoveAllWorkReferencing(IReadOnlyCollection<Assembly> assemblies)
	{
		CooperativeWorkScheduler[] instances;
		lock (Instances)
		{
			Instances.RemoveAll(reference => !reference.TryGetTarget(out _));
			instances = Instances.Select(reference => reference.TryGetTarget(out var instance) ? instance : null)
				.OfType<CooperativeWorkScheduler>()
				.ToArray();
		}

		List<Exception> failures = null;
		foreach (var instance in instances)
		{
			// With nothing pending and no foreground active there is no work to remove, so the owner check is
			// skipped; otherwise remove only through the owner's ordinary checked path.
			if (instance.PendingCount == 0 && instance._current == null) continue;
			try
			{
				instance.RemoveWorkReferencing(assemblies);
			}
			catch (Exception ex)
			{
				(failures ??= new List<Exception>()).Add(ex);
			}
		}

		if (failures is { Count: > 0 })
			throw new AggregateException("Cooperative work cleanup failed.", failures);
	}

	private int CancelMatching(Predicate<Registration> matches)
	{
		CheckOwner();
		// The previous flag is restored rather than cleared, so a nested cancel from a failure
		// callback does not end the outer one early.
		var previouslyCanceling = _canceling;
		_canceling = true;
		var canceled = 0;
		try
		{
			// Snapshot the queues first; Dispose removes nodes and callbacks may schedule or
			// cancel, which would break a live enumeration.
			var toCancel = _queues.SelectMany(static queue => queue).ToList();
			if (_current is { } current) toCancel.Add(current);
			foreach (var registration in toCancel)
			{
				// Disposed entries are skipped because an earlier failure callback may already
				// have disposed them.
				if (registration.Disposed || !matches(registration)) continue;
				canceled++;
				// Read before Dispose, since Clear nulls Failure.
				var failure = registration.Failure;
				registration.Dispose();
				try
				{
					failure?.Invoke(new BOperationCanceledException(default));
				}
				catch (Exception ex)
				{
					// A throwing failure callback is logged so the remaining matched work is still canceled.
					AsyncHostBridge.LogException(ex);
				}
			}
		}
		finally
		{
			_canceling = previouslyCanceling;
		}
		return canceled;
	}

	/// <summary>Changes a queued or paused request; an in-progress request remains bounded to one step.</summary>
	public void SetPriority(IDisposable handle, CooperativeWorkPriority priority)
	{
		CheckOwner();
		if (!Enum.IsDefined(priority)) throw new ArgumentOutOfRangeException(nameof(priority));
		if (handle is not Registration registration || !ReferenceEquals(registration.Owner, this))
			throw new ArgumentException("The work handle belongs to a different scheduler.", nameof(handle));
		// A running request has Node null, so only its priority changes here; it is re-queued
		// under the new tier after its step returns.
		if (registration.Disposed || registration.Priority == (int)priority) return;
		var node = registration.Node;
		if (node is not null) _queues[registration.Priority].Remove(node);
		registration.Priority = (int)priority;
		if (node is not null) _queues[registration.Priority].AddLast(node);
	}

	private Registration TakeNext()
	{
		// Seven probes check every cycle slot once, so null is returned only when all three queues
		// are empty; _cycle advances even on empty queues.
		for (var i = 0; i < PriorityCycle.Length; i++)
		{
			var queue = _queues[PriorityCycle[_cycle]];
			_cycle = (_cycle + 1) % PriorityCycle.Length;
			if (queue.First is { } node)
			{
				queue.RemoveFirst();
				node.Value.Node = null;
				return node.Value;
			}
		}
		return null;
	}

	private void CheckOwner()
	{
		var thread = Environment.CurrentManagedThreadId;
		if (_ownerThread == 0) _ownerThread = thread;
		else if (_ownerThread != thread) throw new InvalidOperationException("Cooperative work must run on its owning engine thread.");
	}

	private void Advance(ApplicationTick tick)
	{
		CheckOwner();
		if (_advancing) throw new InvalidOperationException("Cooperative work cannot be re-entered.");
		BeginPumpFrame(tick.Frame);
		Pump(allowFirstStep: true);
	}

	internal bool PumpLoadingWork()
	{
		CheckOwner();
		if (_advancing) throw new InvalidOperationException("Cooperative work cannot be re-entered.");
		if (!FrameWorkBudget.IsActive || !FrameWorkBudget.isLoading || FrameWorkBudget.remainingMilliseconds <= 0d ||
			PendingCount == 0)
			return false;
		BeginPumpFrame(BTaskScheduler.Main.FrameCount);
		// Loading pumps stop if this frame already hit the step limit, soft-stopped, or has only
		// blocked work left.
		if (_frameStopped || _frameSteps >= _maximumStepsPerFrame || _blocked.Count >= PendingCount) return false;
		return Pump(allowFirstStep: false);
	}

	internal bool TryRunLoadingFirstStep(IDisposable handle)
	{
		CheckOwner();
		if (handle is not Registration registration || !ReferenceEquals(registration.Owner, this))
			throw new ArgumentException("The work handle belongs to a different scheduler.", nameof(handle));
		// Only Main is pumped by the loading path; the reason ladder below tests the same
		// conditions in the same order.
		if (!ReferenceEquals(this, Main) || registration.Disposed || registration.Node is null ||
			_advancing || _canceling || !FrameWorkBudget.IsActive || !FrameWorkBudget.isLoading ||
			FrameWorkBudget.remainingMilliseconds <= 0d)
		{
			if (CooperativeLoadingDiagnostics.Enabled)
			{
				CooperativeLoadingDiagnostics.Admission(
					handle,
					!ReferenceEquals(this, Main) ? "not-main" :
					registration.Disposed || registration.Node is null ? "not-live" :
					_advancing ? "advancing" :
					_canceling ? "canceling" :
					!FrameWorkBudget.IsActive ? "no-frame" :
					!FrameWorkBudget.isLoading ? "not-loading" : "budget",
					BTaskScheduler.Main.FrameCount,
					PendingCount,
					FrameWorkBudget.remainingMilliseconds);
			}
			return false;
		}
		BeginPumpFrame(BTaskScheduler.Main.FrameCount);
		if (_frameStopped || _frameSteps >= _maximumStepsPerFrame || _blocked.Count >= PendingCount)
		{
			if (CooperativeLoadingDiagnostics.Enabled)
			{
				CooperativeLoadingDiagnostics.Admission(
					handle,
					_frameStopped ? "soft-stop" : _frameSteps >= _maximumStepsPerFrame ? "step-limit" : "blocked",
					BTaskScheduler.Main.FrameCount,
					PendingCount,
					FrameWorkBudget.remainingMilliseconds);
			}
			return false;
		}
		if (CooperativeLoadingDiagnostics.Enabled)
		{
			CooperativeLoadingDiagnostics.Admission(
				handle,
				"admitted",
				BTaskScheduler.Main.FrameCount,
				PendingCount,
				FrameWorkBudget.remainingMilliseconds);
		}
		// The pump runs other work too until the target runs once, is disposed, or 32 steps pass.
		return Pump(allowFirstStep: false, firstStepTarget: registration);
	}

	private void BeginPumpFrame(long frame)
	{
		// Repeated pumps in one frame share the same counters, so the budget and step limit apply
		// to the whole frame.
		if (_pumpFrame == frame) return;
		_pumpFrame = frame;
		_frameSteps = 0;
		_frameMilliseconds = _frameLongest = 0d;
		_frameStopped = _frameOverBudgetCounted = false;
		_blocked.Clear();
	}

	private bool Pump(bool allowFirstStep, Registration firstStepTarget = null)
	{
		_advancing = true;
		var started = Stopwatch.GetTimestamp();
		var ranOrClosed = false;
		// Baseline for the 32-step window; _frameSteps may already be nonzero from an earlier pump
		// this frame.
		var firstStepCount = _frameSteps;
		var budget = FrameWorkBudget.CooperativeBudget(_budgetMilliseconds);
		try
		{
			// One step is always allowed on a normal frame even with no remaining deadline, so
			// work keeps moving when the frame is already late.
			while (!_frameStopped && (allowFirstStep || FrameWorkBudget.isLoading) &&
				(firstStepTarget is null || !firstStepTarget.Disposed && _frameSteps - firstStepCount < 32) &&
				PendingCount > 0 && _frameSteps < _maximumStepsPerFrame &&
				_frameMilliseconds + Stopwatch.GetElapsedTime(started).TotalMilliseconds < budget &&
				(allowFirstStep && _frameSteps == 0 || FrameWorkBudget.remainingMilliseconds > 0d))
			{
				var registration = TakeNext();
				_current = registration;
				var stepStarted = Stopwatch.GetTimestamp();
				var status = CooperativeWorkStatus.Complete;
				var stopAfterReturn = false;
				try
				{
					if (CooperativeLoadingDiagnostics.Enabled)
						CooperativeLoadingDiagnostics.FirstStep(registration, BTaskScheduler.Main.FrameCount);
					// A step that throws counts as Complete: the failure callback is notified and
					// the request is cleared, not re-queued.
					status = registration.Step();
					if (CooperativeLoadingDiagnostics.Enabled)
						CooperativeLoadingDiagnostics.StepReturned(registration, BTaskScheduler.Main.FrameCount, status);
				}
				catch (Exception ex)
				{
					if (CooperativeLoadingDiagnostics.Enabled)
						CooperativeLoadingDiagnostics.End(registration, BTaskScheduler.Main.FrameCount, false);
					try
					{
						registration.Failure?.Invoke(ex);
					}
					catch (Exception notify)
					{
						AsyncHostBridge.LogException(notify);
					}
				}
				finally
				{
					var elapsed = Stopwatch.GetElapsedTime(stepStarted).TotalMilliseconds;
					_frameLongest = Math.Max(_frameLongest, elapsed);
					_frameSteps++;
					// The step limit is checked only after return; a long step cannot be
					// interrupted, it just ends this frame's pumping.
					stopAfterReturn = elapsed >= FrameWorkBudget.CooperativeMaximumStep(_maximumStepMilliseconds) ||
						FrameWorkBudget.IsActive && FrameWorkBudget.remainingMilliseconds <= 0d;
				}
				if (stopAfterReturn) _frameStopped = true;
				// Reported as progress when a step ran unblocked or its request was closed; a pass
				// where everything stayed blocked returns false.
				ranOrClosed |= status != CooperativeWorkStatus.Blocked || registration.Disposed;
				// Disposed inside its own step means no re-queue, even if the step returned
				// Continue or Blocked.
				if (!registration.Disposed && status != CooperativeWorkStatus.Complete)
					registration.Enqueue(_queues[registration.Priority]);
				else
					registration.Clear();

				if (status == CooperativeWorkStatus.Blocked)
				{
					// A request is inserted under its current priority as soon as a step returns. Once every live
					// request has already reported blocked for this pass, taking it again would only rotate the
					// queue order without progress. Fresh event loop input or completed background work remains
					// the only wakeup mechanism.
					if (!registration.Disposed) _blocked.Add(registration);
					if (_blocked.Count >= PendingCount) break;
				}
				else _blocked.Clear();
				if (stopAfterReturn) break;
				if (ReferenceEquals(registration, firstStepTarget)) break;
			}
		}
		finally
		{
			// Elapsed time is added even when a step throws out of the loop, so the frame total
			// stays right.
			var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
			_frameMilliseconds += elapsed;
			// The flag makes a frame count as over budget at most once across several pumps.
			if (!_frameOverBudgetCounted && _frameMilliseconds > budget)
			{
				_overBudgetFrames++;
				_frameOverBudgetCounted = true;
			}
			Snapshot = new CooperativeWorkSnapshot(
				PendingCount, _frameSteps, _frameMilliseconds, _frameLongest, _overBudgetFrames);
			_current = null;
			_advancing = false;
			UnsubscribeIfEmpty();
		}
		return ranOrClosed;
	}

	private void UnsubscribeIfEmpty()
	{
		if (PendingCount != 0 || _current != null || !_subscribed) return;
		_subscribed = false;
		BTaskScheduler.Main.FrameAdvanced -= _advance;
	}

	private sealed class Registration(
		CooperativeWorkScheduler owner,
		Func<CooperativeWorkStatus> step,
		Action<Exception> failure,
		object workOwner) : IDisposable
	{
		internal LinkedListNode<Registration> Node;
		private LinkedListNode<Registration> _queueNode;
		internal Func<CooperativeWorkStatus> Step = step;
		internal Action<Exception> Failure = failure;
		internal object WorkOwner = workOwner;
		internal bool Disposed;
		internal int Priority;

		internal CooperativeWorkScheduler Owner => owner;

		internal void Enqueue(LinkedList<Registration> queue)
		{
			// Reusing one node is safe because a registration is in at most one queue at a time.
			// It avoids a per-step allocation when work is queued again.
			_queueNode ??= new LinkedListNode<Registration>(this);
			queue.AddLast(_queueNode);
			Node = _queueNode;
		}

		internal void Clear()
		{
			// The Disposed flag is set also when work simply completes, so a later handle Dispose
			// does nothing.
			Disposed = true;
			// Release callback roots immediately so finished or canceled work does not keep its owner alive.
			Step = null;
			Failure = null;
			WorkOwner = null;
			owner._blocked.Remove(this);
		}

		public void Dispose()
		{
			owner.CheckOwner();
			if (Disposed) return;
			if (CooperativeLoadingDiagnostics.Enabled)
				CooperativeLoadingDiagnostics.Disposed(this, BTaskScheduler.Main.FrameCount);
			if (Node is { } node)
			{
				owner._queues[Priority].Remove(node);
				Node = null;
			}
			Clear();
			owner.UnsubscribeIfEmpty();
		}
	}
}
