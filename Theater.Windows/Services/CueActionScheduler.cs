using System.Diagnostics;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// Counts delayed cue actions down and runs them when due. Continuations stay on the scheduling
/// caller's context (the UI thread when started from it, the thread pool without one), so the
/// callbacks can touch what the caller owns. Cancellation is silent: no callback follows it.
/// </summary>
public sealed class CueActionScheduler : IDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, CancellationTokenSource> schedules = [];
    private bool disposed;

    public void Schedule(Guid cueId, IReadOnlyList<CueAction> actions, Func<CueAction, CancellationToken, Task> execute,
        Action<CueAction, int> progress, Action<CueAction, Exception> error, long? startTimestamp = null)
    {
        var cancellation = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (gate)
        {
            if (disposed) return;
            schedules.Remove(cueId, out previous);
            if (actions.Count > 0) schedules[cueId] = cancellation;
        }
        // Cancelled outside the lock: without a context, cancelled continuations may run inline.
        previous?.Cancel();
        if (actions.Count > 0) _ = RunAsync(cueId, actions, execute, progress, error, cancellation, startTimestamp ?? Stopwatch.GetTimestamp());
    }

    public void CancelAll()
    {
        List<CancellationTokenSource> pending;
        lock (gate)
        {
            pending = [.. schedules.Values];
            schedules.Clear();
        }
        foreach (var cancellation in pending) cancellation.Cancel();
    }

    public void Dispose()
    {
        lock (gate) disposed = true;
        CancelAll();
    }

    // The sources are never disposed: one may still be cancelled by a replacing schedule while its
    // run ends, and a source without timers holds nothing that needs releasing.
    private async Task RunAsync(Guid cueId, IReadOnlyList<CueAction> actions, Func<CueAction, CancellationToken, Task> execute,
        Action<CueAction, int> progress, Action<CueAction, Exception> error, CancellationTokenSource cancellation, long startedAt)
    {
        // Every action counts from one start (the cue's fire when the caller gives it), so sibling
        // delays do not add up.
        try
        {
            await Task.WhenAll(actions.Select(action => RunActionAsync(action, startedAt, execute, progress, error, cancellation.Token)));
        }
        finally
        {
            // A replaced run must not remove the schedule that replaced it.
            lock (gate)
                if (schedules.TryGetValue(cueId, out var active) && active == cancellation) schedules.Remove(cueId);
        }
    }

    private static async Task RunActionAsync(CueAction action, long startedAt, Func<CueAction, CancellationToken, Task> execute,
        Action<CueAction, int> progress, Action<CueAction, Exception> error, CancellationToken token)
    {
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var left = action.EffectiveDelayTenths * 100.0 - Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
                if (left <= 0) break;
                // Tenths rounded up: 1.01 s left shows as 11 and 0 only once due.
                progress(action, (int)Math.Ceiling(left / 100));
                // The last wait is shortened so the action fires on time rather than on the next tick.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(left, 1, 100)), token);
            }
            progress(action, 0);
            await execute(action, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            error(action, ex);
        }
    }
}
