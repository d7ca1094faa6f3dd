using Theater.Windows.Licensing;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// The desk's projectors: shutter commands and state reads over PJLink within the licence limits,
/// cue actions now and delayed. Results and failures are published through StateChanged, raised on
/// the context that awaited the PJLink call (the UI thread when called from it).
/// </summary>
public sealed class ProjectorController : IDisposable
{
    private readonly List<ProjectorConfiguration> configurations;
    private readonly Action save;
    private readonly CueActionScheduler scheduler = new();
    private readonly CancellationTokenSource lifetime = new();

    public ProjectorController(List<ProjectorConfiguration> configurations, ProjectorAccessPolicy access, Action save)
    {
        this.configurations = configurations;
        Access = access;
        this.save = save;
    }

    public ProjectorAccessPolicy Access { get; }

    public event Action<int, ProjectorSnapshot>? StateChanged;

    public bool CanUse(int slot) => Access.CanUse(configurations, slot);

    public ProjectorConfiguration? Get(int slot) => configurations.FirstOrDefault(item => item.Slot == slot);

    public Task<ProjectorSnapshot> ReadAsync(int slot) => ReportAsync(slot, PjLinkClient.QueryAsync);

    public async Task<ProjectorSnapshot> SetShutterAsync(int slot, bool closed)
    {
        if (!CanUse(slot)) throw Blocked();
        return await ReportAsync(slot, (projector, token) => PjLinkClient.SetShutterAsync(projector, closed, token));
    }

    /// <summary>All immediate shutter actions go out together; GO awaits them, so none may throw. A
    /// slot the licence blocks changes no state: its refusal goes to blocked.</summary>
    public Task ExecuteImmediateAsync(IEnumerable<CueAction> actions, Action<CueAction, DemoRestrictionException> blocked)
    {
        var immediate = actions.Where(action => IsShutter(action) && action.EffectiveDelayTenths == 0).ToList();
        foreach (var action in immediate.Where(action => !CanUse(action.ProjectorSlot!.Value))) blocked(action, Blocked());
        return Task.WhenAll(immediate.Where(action => CanUse(action.ProjectorSlot!.Value))
            .Select(action => ReportAsync(action.ProjectorSlot!.Value,
                (projector, token) => PjLinkClient.SetShutterAsync(projector, Closes(action), token))));
    }

    /// <summary>Access is checked when an action fires, not when it is scheduled: the licence or the
    /// configuration may change during the delay.</summary>
    public void ScheduleDelayed(Guid cueId, IReadOnlyList<CueAction> actions, Action<CueAction, int> progress,
        Action<CueAction, Exception> error) =>
        scheduler.Schedule(cueId, actions.Where(action => IsShutter(action) && action.EffectiveDelayTenths > 0).ToList(),
            (action, token) => SendAsync(action.ProjectorSlot!.Value,
                (projector, sendToken) => PjLinkClient.SetShutterAsync(projector, Closes(action), sendToken), token),
            progress, error);

    public void CancelDelayed() => scheduler.CancelAll();

    /// <summary>Tests an unsaved configuration against the limits the edited list would have.</summary>
    public async Task<ProjectorSnapshot> TestCandidateAsync(IReadOnlyList<ProjectorConfiguration> candidates, int slot)
    {
        if (!Access.CanUse(candidates, slot)) throw Blocked();
        return await PjLinkClient.QueryAsync(candidates.First(item => item.Slot == slot), lifetime.Token);
    }

    /// <summary>Copies into the existing objects, so everything holding the settings list sees the change.</summary>
    public void SaveConfigurations(IEnumerable<ProjectorConfiguration> updated)
    {
        foreach (var item in updated)
        {
            var target = Get(item.Slot);
            if (target is null) configurations.Add(target = new ProjectorConfiguration { Slot = item.Slot });
            target.Name = item.Name;
            target.Host = item.Host;
            target.Port = item.Port;
            target.Password = item.Password;
        }
        save();
    }

    public void Dispose()
    {
        scheduler.Dispose();
        lifetime.Cancel();
    }

    private static bool IsShutter(CueAction action) =>
        action.Kind == CueActionKind.ProjectorShutter && action.ProjectorSlot is not null;

    private static bool Closes(CueAction action) => action.Value.Trim().ToLowerInvariant() switch
    {
        "closed" => true,
        "open" => false,
        _ => throw new FormatException($"Projector shutter value \"{action.Value}\" is neither Open nor Closed.")
    };

    private static DemoRestrictionException Blocked() => new("demoProjectorBlocked");

    /// <summary>Publishes the result, or Unknown with the reason, and lets a failure propagate. A demo
    /// refusal is no device state, so it publishes nothing.</summary>
    private async Task<ProjectorSnapshot> SendAsync(int slot,
        Func<ProjectorConfiguration, CancellationToken, Task<ProjectorSnapshot>> send, CancellationToken token)
    {
        if (!CanUse(slot)) throw Blocked();
        try
        {
            var snapshot = await send(Get(slot)!, token);
            StateChanged?.Invoke(slot, snapshot);
            return snapshot;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            DiagnosticLog.Write($"Projector {slot:000}", ex);
            StateChanged?.Invoke(slot, Failed(ex));
            throw;
        }
    }

    private async Task<ProjectorSnapshot> ReportAsync(int slot,
        Func<ProjectorConfiguration, CancellationToken, Task<ProjectorSnapshot>> send)
    {
        try
        {
            return await SendAsync(slot, send, lifetime.Token);
        }
        catch (Exception ex)
        {
            return Failed(ex);
        }
    }

    private static ProjectorSnapshot Failed(Exception ex) =>
        new() { Shutter = ProjectorShutterState.Unknown, DeviceIssue = ex.Message };
}
