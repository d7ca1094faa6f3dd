/*
 * Decides from the license state which projector slots may be used or edited, and rejects draft
 * changes that break the unlicensed limit. Without a license, only the first two configured slots
 * in slot order are usable. ValidateChanges checks the slot set, then replays removals and then
 * edits in slot order against a running effective list, so each step sees the slots freed or taken
 * by earlier ones.
 */
using Theater.Windows.Models;

namespace Theater.Windows.Licensing;

public sealed class ProjectorAccessPolicy
{
    private readonly LicenseAccess license;

    public ProjectorAccessPolicy(LicenseAccess license)
    {
        this.license = license;
    }

    public bool CanUse(IEnumerable<ProjectorConfiguration> configurations, int slot)
    {
        var configured = configurations.Where(p => p.IsConfigured).OrderBy(p => p.Slot);
        IEnumerable<ProjectorConfiguration> usable = license.State == AccessState.Licensed
            ? configured
            : configured.Take(2);
        // Example: unlicensed with slots 1, 3 and 4 configured, only 1 and 3 are usable.
        return usable.Any(p => p.Slot == slot);
    }

    public bool CanEdit(IEnumerable<ProjectorConfiguration> configurations, int slot)
    {
        if (license.State == AccessState.Licensed)
        {
            return true;
        }

        var current = configurations.ToList();
        if (CanUse(current, slot))
        {
            return true;
        }

        // An unusable slot can still be edited if it is unconfigured and fewer than two slots are
        // configured, so with two configured any new slot is refused.
        return current.All(p => p.Slot != slot || !p.IsConfigured) &&
               current.Count(p => p.IsConfigured) < 2;
    }

    public void ValidateChanges(IReadOnlyList<ProjectorConfiguration> original, IReadOnlyList<ProjectorConfiguration> draft)
    {
        // Draft slots must be distinct and match the original set, so Single below finds exactly
        // one draft per original slot.
        if (draft.Select(p => p.Slot).Distinct().Count() != draft.Count ||
            !original.Select(p => p.Slot).Order().SequenceEqual(draft.Select(p => p.Slot).Order()))
        {
            throw new InvalidOperationException("Projector slots cannot be added or removed.");
        }

        if (license.State == AccessState.Licensed)
        {
            return;
        }

        var effective = original.ToList();
        foreach (var next in original.OrderBy(p => p.Slot))
        {
            var nextDraft = draft.Single(p => p.Slot == next.Slot);
            if (!next.IsConfigured || nextDraft.IsConfigured)
            {
                continue;
            }

            if (!CanUse(effective, next.Slot))
            {
                throw new DemoRestrictionException("demoProjectorBlocked");
            }

            // Dropping a removed slot can move a later slot into the first two, which lets a
            // following removal of that slot pass.
            effective.Remove(next);
        }

        foreach (var next in original.OrderBy(p => p.Slot))
        {
            var nextDraft = draft.Single(p => p.Slot == next.Slot);
            if (Same(next, nextDraft) || (next.IsConfigured && !nextDraft.IsConfigured))
            {
                continue;
            }

            if (!CanEdit(effective, next.Slot))
            {
                throw new DemoRestrictionException("demoProjectorBlocked");
            }

            // Newly configured slots join the effective list, so later additions count them toward
            // the limit of two.
            if (!next.IsConfigured && nextDraft.IsConfigured)
            {
                effective.Remove(next);
                effective.Add(nextDraft);
            }
        }
    }

    private static bool Same(ProjectorConfiguration a, ProjectorConfiguration b) =>
        a.Slot == b.Slot &&
        a.Name == b.Name &&
        a.Host == b.Host &&
        a.Port == b.Port &&
        a.Password == b.Password;
}
