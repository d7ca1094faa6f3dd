using System.Collections.Concurrent;
using Theater.Windows.Licensing;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

public sealed class ProjectorControllerTests
{
    // Never restored or activated, so it stays in demo without touching a device or storage.
    private static readonly ProjectorAccessPolicy Demo = new(new LicenseAccess(null!, null!, new Dictionary<string, byte[]>()));

    /// <summary>
    /// 4352 is the standard PJLink port. Slot numbers run from 1 to count.
    /// </summary>
    private static List<ProjectorConfiguration> Configured(int count, int port = 4352) =>
        Enumerable.Range(1, count).Select(slot => new ProjectorConfiguration { Slot = slot, Host = "127.0.0.1", Port = port }).ToList();

    // A demo refusal is reported to the caller, never published as the projector's state.
    [Fact]
    public async Task DemoBlocksTheThirdConfiguredProjector()
    {
        var configurations = Configured(3);
        using var controller = new ProjectorController(configurations, Demo, () => { });
        var published = 0;
        controller.StateChanged += (_, _) => published++;
        var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A refused delayed action reaches the error callback as a DemoRestrictionException rather
        // than being dropped.
        controller.ScheduleDelayed(Guid.NewGuid(), [new CueAction { Kind = CueActionKind.ProjectorShutter, Value = "Closed", ProjectorSlot = 3, ProjectorDelayTenths = 1 }],
            (_, _) => { }, (_, ex) => error.TrySetResult(ex));
        var blocked = new List<string>();
        // The immediate path reports refusals through its callback with the text key, rather than
        // by throwing.
        await controller.ExecuteImmediateAsync([new CueAction { Kind = CueActionKind.ProjectorShutter, Value = "Open", ProjectorSlot = 3 }],
            (_, ex) => blocked.Add(ex.TextKey));

        Assert.True(controller.CanUse(2));
        Assert.False(controller.CanUse(3));
        Assert.Equal("demoProjectorBlocked", Assert.IsType<DemoRestrictionException>(await error.Task.WaitAsync(TimeSpan.FromSeconds(5))).TextKey);
        Assert.Equal(["demoProjectorBlocked"], blocked);
        // Neither refusal raised StateChanged.
        Assert.Equal(0, published);
        // Testing a candidate configuration is refused for the blocked slot as well.
        await Assert.ThrowsAsync<DemoRestrictionException>(() => controller.TestCandidateAsync(configurations, 3));
    }

    [Fact]
    public async Task ImmediateCloseActionSendsAvMuteOn()
    {
        // Any query ending in '?' reads back as closed, and every other command is acknowledged.
        using var projector = new PjLinkClientTests.Projector("PJLINK 0", line => line.EndsWith('?') ? "%1AVMT=31" : "%1AVMT=OK");
        using var controller = new ProjectorController(Configured(1, projector.Configuration().Port), Demo, () => { });
        var states = new ConcurrentQueue<(int, ProjectorSnapshot)>();
        controller.StateChanged += (slot, snapshot) => states.Enqueue((slot, snapshot));

        // The lower-case "closed" must still parse, and the 10 s bound stops a hung exchange from
        // stalling the run.
        await controller.ExecuteImmediateAsync([new CueAction { Kind = CueActionKind.ProjectorShutter, Value = "closed", ProjectorSlot = 1 }], (_, _) => { }).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains("%1AVMT 31", projector.Commands);
        // The set and its read-back publish one snapshot between them, not two.
        var (reported, state) = Assert.Single(states);
        Assert.Equal((1, ProjectorShutterState.Closed), (reported, state.Shutter));
    }

    [Fact]
    public void SaveConfigurationsCopiesIntoTheListBySlot()
    {
        var configurations = Configured(2);
        var kept = configurations[1];
        var saved = 0;
        using var controller = new ProjectorController(configurations, Demo, () => saved++);
        var edited = new ProjectorConfiguration { Slot = 2, Name = "Rig", Host = "stage-left.local", Port = 4353, Password = "pw" };

        controller.SaveConfigurations([edited]);

        // The existing entry is overwritten in place, matched by slot, so holders of the list see
        // the edit. The object is not replaced.
        Assert.Same(kept, controller.Get(2));
        Assert.Equal(("Rig", "stage-left.local", 4353, "pw"), (kept.Name, kept.Host, kept.Port, kept.Password));
        // One SaveConfigurations call saves exactly once.
        Assert.Equal(1, saved);
    }
}
