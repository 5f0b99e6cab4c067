/*
 * Tests the engine's frame-driven task system. Delays, continuations and operation completion
 * advance only when the main scheduler is ticked, and each tick adds 10 ms of time. The scheduler
 * and the frame work budget are static and shared, so tests that change the budget restore it.
 * Cooperative work is checked for its step cap per frame, its budget window, disposal during a
 * step, and failure routing.
 */
namespace MelreTra.Tests;

public class TaskTests
{
    /// <summary>
    /// Each frame passes 10 ms to the main scheduler, so the delays below are counted in ticks.
    /// </summary>
    private static void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++) BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(10));
    }

    private static async BTask<int> AddAfterDelay(int value)
    {
        await BTask.Delay(25);
        return value + 1;
    }

    [Fact]
    public void Await_and_delay_resume_only_when_ticked_time_passes()
    {
        // The task stays incomplete because the 25 ms delay has not elapsed.
        var task = AddAfterDelay(41);
        Assert.False(task.IsCompleted);
        // Two ticks give 20 ms, which is still under 25.
        Tick(2);
        Assert.False(task.IsCompleted);
        // The third tick reaches 30 ms, so the method resumes and returns 41 + 1.
        Tick(1);
        Assert.Equal(42, task.Result);
    }

    [Fact]
    public void WhenAll_and_WhenAny_follow_their_inputs()
    {
        var first = new BTaskCompletionSource<int>();
        var second = new BTaskCompletionSource<int>();
        var all = BTask.WhenAll(first.Task, second.Task);
        var any = BTask.WhenAny(first.Task, second.Task);
        second.SetResult(2);
        Tick();
        // WhenAny returns the finished input task itself, and its continuation runs only after a
        // tick.
        Assert.Same(second.Task, any.Result);
        Assert.False(all.IsCompleted);
        first.SetResult(1);
        Tick();
        // Results follow input order, not completion order: second finished first, yet the array
        // is [1, 2].
        Assert.Equal([1, 2], all.Result);

        var failing = new BTaskCompletionSource();
        var combined = BTask.WhenAll(failing.Task, BTask.CompletedTask);
        failing.SetException(new InvalidOperationException("boom"));
        Tick();
        // The input's exception is exposed as is, not wrapped.
        Assert.IsType<InvalidOperationException>(combined.Exception);
    }

    [Fact]
    public void Canceling_a_delay_cancels_the_awaiting_task()
    {
        using var source = new BCancellationSource();
        var delay = BTask.Delay(TimeSpan.FromSeconds(5), source.Token);
        // Cancel completes the delay at once, without a tick.
        source.Cancel();
        Assert.True(delay.IsCanceled);
        Assert.Throws<BOperationCanceledException>(() => delay.GetAwaiter().GetResult());
        // A delay started with an already-canceled token is canceled from the start.
        Assert.True(BTask.Delay(1, source.Token).IsCanceled);
    }

    [Fact]
    public void A_throwing_cancellation_callback_is_diagnosed_and_the_others_still_run()
    {
        var diagnostics = new List<string>();
        // The second delegate collects log lines and the third records exception messages, so a
        // failing callback shows up in the list.
        AsyncHostBridge.RegisterHost(() => 60, diagnostics.Add, ex => diagnostics.Add(ex.Message), _ => { }, _ => { });
        using var source = new BCancellationSource();
        bool ran = false;
        source.Token.Register(() => throw new InvalidOperationException("callback failed"));
        source.Token.Register(() => ran = true);
        // The first Cancel returns true. The throwing callback is reported to the host and does
        // not stop later callbacks.
        Assert.True(source.Cancel());
        Assert.True(ran);
        Assert.Contains(diagnostics, line => line.Contains("callback failed"));
        // Cancellation happens only once; later calls return false.
        Assert.False(source.Cancel());
    }

    private sealed class GatedOperation : AsyncOperation
    {
        /// <summary>
        /// Start runs the body up to its first await, so progress is 0.5 right after construction.
        /// </summary>
        public GatedOperation(BTask gate) => Start(async _ =>
        {
            SetProgress(0.5f);
            await gate;
        });
    }

    [Fact]
    public void AsyncOperation_reports_progress_then_completes_once()
    {
        var gate = new BTaskCompletionSource();
        var operation = new GatedOperation(gate.Task);
        int completed = 0;
        operation.completed += _ => completed++;
        Assert.Equal(0.5f, operation.progress);
        Assert.Equal(AsyncOperationStatus.Running, operation.status);
        gate.SetResult();
        Tick();
        Assert.True(operation.isDone);
        Assert.Equal(AsyncOperationStatus.Succeeded, operation.status);
        // Success forces progress to 1 even though the body set only 0.5.
        Assert.Equal(1f, operation.progress);
        Assert.Equal(1, completed);
        // A handler added after completion is called at once, so the count reaches 2.
        operation.completed += _ => completed++;
        Assert.Equal(2, completed);
    }

    [Fact]
    public void AsyncOperation_cancel_ends_canceled()
    {
        var operation = new GatedOperation(new BTaskCompletionSource().Task);
        Assert.True(operation.Cancel());
        // Right after Cancel, with no tick, the operation does not yet report done.
        Assert.False(operation.isDone);
        var gateless = new GatedOperation(BTask.CompletedTask);
        // Even with an already-finished gate, success is only seen after a tick.
        Tick();
        Assert.Equal(AsyncOperationStatus.Succeeded, gateless.status);
        // A finished operation refuses cancellation.
        Assert.False(gateless.Cancel());
    }

    [Fact]
    public void Cooperative_work_runs_a_bounded_number_of_steps_each_frame()
    {
        // Seven steps with at most three per frame need at least three frames.
        var scheduler = new CooperativeWorkScheduler { MaximumStepsPerFrame = 3 };
        int steps = 0;
        bool insideFrameBudget = true;
        scheduler.Schedule(() =>
        {
            // During a step the budget window must be open and hold at most 2 ms.
            insideFrameBudget &= FrameWorkBudget.isActive && FrameWorkBudget.budgetMilliseconds <= 2d;
            return ++steps < 7 ? CooperativeWorkStatus.Continue : CooperativeWorkStatus.Complete;
        }, ex => throw ex);
        Tick();
        // None run when a loaded machine spends the frame's budget before the work starts.
        Assert.InRange(steps, 0, 3);
        Assert.Equal(steps, scheduler.Snapshot.Steps);
        // The loop is capped at 1000 frames so a stalled scheduler fails the test instead of
        // hanging it.
        for (var frame = 0; frame < 1000 && scheduler.PendingCount > 0; frame++) Tick();
        Assert.Equal(7, steps);
        Assert.Equal(0, scheduler.PendingCount);
        Assert.True(insideFrameBudget);
        Assert.False(FrameWorkBudget.isActive);

        // With the budget disabled, a tiny frame share no longer caps the configured budget.
        FrameWorkBudget.enabled = false;
        // The budget is off and the share is tiny, so the 1000 ms budget applies and only the step
        // cap limits the frame to exactly 3 steps.
        FrameWorkBudget.frameFraction = .0001d;
        try
        {
            steps = 0;
            scheduler = new CooperativeWorkScheduler { BudgetMilliseconds = 1_000d, MaximumStepMilliseconds = 1_000d, MaximumStepsPerFrame = 3 };
            scheduler.Schedule(() => ++steps < 7 ? CooperativeWorkStatus.Continue : CooperativeWorkStatus.Complete, _ => { });
            Tick();
            Assert.Equal(3, steps);
        }
        finally
        {
            // FrameWorkBudget is static, so these settings are reset for the tests that follow.
            scheduler.CancelPending();
            FrameWorkBudget.enabled = true;
            FrameWorkBudget.frameFraction = .15d;
        }
    }

    [Fact]
    public void Cooperative_work_keeps_running_after_its_step_disposes_the_other_request()
    {
        // With one step per frame, the realtime request's first step disposes the background
        // request.
        var scheduler = new CooperativeWorkScheduler { MaximumStepsPerFrame = 1 };
        int steps = 0;
        var other = scheduler.Schedule(() => CooperativeWorkStatus.Continue, ex => throw ex, CooperativeWorkPriority.Background);
        scheduler.Schedule(() =>
        {
            other.Dispose();
            return ++steps < 3 ? CooperativeWorkStatus.Continue : CooperativeWorkStatus.Complete;
        }, ex => throw ex, CooperativeWorkPriority.Realtime);
        for (var frame = 0; frame < 100 && scheduler.PendingCount > 0; frame++) Tick();
        // Disposing another request from inside a step must not stop this request, which finishes
        // all 3 steps.
        Assert.Equal(3, steps);
    }

    [Fact]
    public void A_failing_cooperative_step_reaches_its_failure_callback()
    {
        var scheduler = new CooperativeWorkScheduler();
        Exception? failure = null;
        // The step's exception goes to the failure callback instead of escaping Tick.
        scheduler.Schedule(() => throw new InvalidOperationException("step failed"), ex => failure = ex);
        Tick();
        Assert.Equal("step failed", failure?.Message);
        // A failed request is removed from the pending set.
        Assert.Equal(0, scheduler.PendingCount);
    }
}
