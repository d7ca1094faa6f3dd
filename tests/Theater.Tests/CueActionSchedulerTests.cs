using System.Collections.Concurrent;
using System.Diagnostics;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

// No SynchronizationContext here: the scheduler must run its continuations on the thread pool.
public sealed class CueActionSchedulerTests
{
    /// <summary>
    /// Delayed sets only ProjectorDelayTenths, and the tests read that delay back through
    /// EffectiveDelayTenths, so Delayed(3) waits three tenths.
    /// </summary>
    private static CueAction Delayed(int tenths) => new() { Kind = CueActionKind.ProjectorShutter, ProjectorDelayTenths = tenths };

    [Fact]
    public async Task CountsDownInTenthsThenExecutes()
    {
        using var scheduler = new CueActionScheduler();
        var progress = new ConcurrentQueue<int>();
        // Continuations run asynchronously so that SetResult inside the execute callback does not
        // resume the test on the scheduler's own thread.
        var executed = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = Stopwatch.GetTimestamp();
        scheduler.Schedule(Guid.NewGuid(), [Delayed(3)], (_, _) => { executed.SetResult(Stopwatch.GetTimestamp()); return Task.CompletedTask; },
            (_, left) => progress.Enqueue(left), (_, ex) => executed.SetException(ex));

        var at = await executed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Three tenths is 300 ms. The floor of 280 leaves room for timer granularity, and the 2000
        // ceiling leaves room for a loaded machine.
        Assert.InRange(Stopwatch.GetElapsedTime(started, at).TotalMilliseconds, 280, 2000);
        Assert.Equal(3, progress.First());
        Assert.Equal(0, progress.Last());
        // The count may never rise. The queue must equal its own descending sort, for example 3,
        // 2, 1, 0.
        Assert.Equal(progress.OrderByDescending(left => left), progress);
    }

    [Fact]
    public async Task RescheduledCueReplacesItsEarlierSchedule()
    {
        using var scheduler = new CueActionScheduler();
        var cue = Guid.NewGuid();
        var executed = new ConcurrentQueue<CueAction>();
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Func<CueAction, CancellationToken, Task> execute = (action, _) =>
        {
            executed.Enqueue(action);
            if (action.EffectiveDelayTenths == 3) second.SetResult();
            return Task.CompletedTask;
        };
        var first = Delayed(2);
        scheduler.Schedule(cue, [first], execute, (_, _) => { }, (_, _) => { });
        scheduler.Schedule(cue, [Delayed(3)], execute, (_, _) => { }, (_, _) => { });

        await second.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The replaced two-tenth schedule would have fired before this one, so this pause gives
        // any late run time to appear in the queue.
        await Task.Delay(100);
        Assert.DoesNotContain(first, executed);
        Assert.Single(executed);
    }

    [Fact]
    public async Task CancelAllStopsPendingActionsSilently()
    {
        using var scheduler = new CueActionScheduler();
        var calls = 0;
        scheduler.Schedule(Guid.NewGuid(), [Delayed(2)], (_, _) => { Interlocked.Increment(ref calls); return Task.CompletedTask; },
            (_, left) => { if (left == 0) Interlocked.Increment(ref calls); }, (_, _) => Interlocked.Increment(ref calls));
        scheduler.CancelAll();

        // This waits twice the 200 ms delay. A schedule that survived CancelAll would have
        // executed, reported zero or failed by now.
        await Task.Delay(400);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task ExecuteFailureGoesToError()
    {
        using var scheduler = new CueActionScheduler();
        var action = Delayed(1);
        var failure = new TaskCompletionSource<(CueAction, Exception)>(TaskCreationOptions.RunContinuationsAsynchronously);
        scheduler.Schedule(Guid.NewGuid(), [action], (_, _) => throw new IOException("offline"), (_, _) => { },
            (failed, ex) => failure.SetResult((failed, ex)));

        var (reported, error) = await failure.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Same(action, reported);
        Assert.Equal("offline", Assert.IsType<IOException>(error).Message);
    }
}
