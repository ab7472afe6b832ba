using Signage.Core.Constants;
using Signage.Core.Models;

namespace Signage.Player;

/// <summary>
/// The single owner of the slide index. The index advances exactly once per completed slide
/// (<see cref="Advance"/>). <see cref="Publish"/> only queues a newer state. At the next boundary a state whose
/// revision id differs from the adopted one restarts its plan at slot 0. A state with the same revision keeps
/// the rotation going.
/// </summary>
public sealed class SlideScheduler
{
    /// <summary>Fallback reason when nothing survives playability.</summary>
    public const string NoUsableMediaReason = "no usable media";

    private PlaybackState _adopted;
    private PlaybackState _pending;
    private IReadOnlyList<SlideDescriptor> _plan;
    private int _index;

    public SlideScheduler(PlaybackState initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _adopted = initial;
        _plan = BuildPlan(initial);
        _index = 0;
    }

    /// <summary>The state whose plan this scheduler is currently playing.</summary>
    public PlaybackState AdoptedState => _adopted;

    /// <summary>True while a newer state is waiting for a slide boundary.</summary>
    public bool HasPendingState => _pending is not null;

    /// <summary>The adopted revision id, or null when the adopted state has no revision.</summary>
    public Guid? AdoptedRevisionId => _adopted.Revision?.RevisionId;

    /// <summary>The on-screen descriptor (valid even while a newer state is pending).</summary>
    public SlideDescriptor Current => _plan[_index];

    /// <summary>Queue a newer state to be adopted at the next slide boundary (latest publish wins).</summary>
    public void Publish(PlaybackState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        _pending = next;
    }

    /// <summary>Slide boundary: adopt the pending state (if any) and move to the next plan entry.</summary>
    public SlideDescriptor Advance()
    {
        var (adopted, plan, index) = Project();
        _adopted = adopted;
        // The pending state is cleared only after it is adopted. A Publish that arrives after this
        // waits for the next boundary.
        _pending = null;
        _plan = plan;
        _index = index;
        return _plan[_index];
    }

    /// <summary>
    /// Peek: what plays after the current slide completes (no mutation).
    /// </summary>
    public SlideDescriptor NextAfter()
    {
        var (_, plan, index) = Project();
        return plan[index];
    }

    /// <summary>
    /// The post-boundary state this scheduler is heading to, without mutating: the pending state's plan from
    /// slot 0 when its revision id differs from the adopted one, otherwise the successor slot in the
    /// (possibly rebuilt) plan.
    /// </summary>
    private (PlaybackState Adopted, IReadOnlyList<SlideDescriptor> Plan, int Index) Project()
    {
        // Project never mutates, so Advance and NextAfter see the same projection as long as
        // nothing is published between them.
        var pending = _pending ?? _adopted;
        if (_pending is null)
        {
            // Without a pending state the plan is reused and the index wraps, so a three-slot plan
            // moves 0, 1, 2, then back to 0.
            return (pending, _plan, (_index + 1) % _plan.Count);
        }

        // Both sides are compared as nullable Guids, so two states with no revision count as the
        // same revision and the rotation carries on.
        var replacedRevision = _pending.Revision?.RevisionId != _adopted.Revision?.RevisionId;
        var plan = BuildPlan(pending);
        // A same-revision rebuild can be shorter than the old plan. The modulo keeps the successor
        // in range: old index 4 on a new plan of 3 becomes (4 + 1) % 3 = 2.
        var index = replacedRevision ? 0 : (_index + 1) % plan.Count;
        return (pending, plan, index);
    }

    /// <summary>
    /// Ordered slot list: images with a resolved local path, in <c>SortOrder</c>, then a weather slot only when
    /// enabled, non-stale, and weather data exists, then the sharing notice when sharing is misconfigured.
    /// When <b>no</b> image can play, the present starter seeds take the front of the rotation. A lineup with
    /// nothing usable keeps a fallback slot visible. An expired, unlicensed trial shows only the activation slide.
    /// </summary>
    private static IReadOnlyList<SlideDescriptor> BuildPlan(PlaybackState state)
    {
        var slots = new List<SlideDescriptor>();
        // An expired, unlicensed trial gets only the activation slide. Images, weather and notices
        // are never added for it.
        if (state.TrialExpired && !state.IsLicensed)
        {
            return [new SlideDescriptor.ActivationRequired(state.TrialRemaining)];
        }

        if (state.Revision is { } revision)
        {
            foreach (var entry in revision.Entries.OrderBy(e => e.SortOrder))
            {
                // Entries whose asset has no local path, or only a blank one, are dropped, so the
                // plan lists only images that can play.
                if (state.AssetPaths.TryGetValue(entry.AssetId, out var path) && !string.IsNullOrWhiteSpace(path))
                {
                    slots.Add(new SlideDescriptor.Image(entry.AssetId, path));
                }
            }
        }

        if (state.WeatherEnabled && state.Weather is { } weather && !state.WeatherState.IsStale)
        {
            slots.Add(new SlideDescriptor.Weather(weather));
        }

        if (state.SharingMisconfigured)
        {
            slots.Add(new SlideDescriptor.SharingMisconfigured());
        }

        // Seeds are added only when no image survived. They go to the front, ahead of any weather
        // or notice slot.
        if (!slots.Any(s => s is SlideDescriptor.Image))
        {
            slots.InsertRange(0, state.Seeds.Where(SeedSlideshow.IsPresent).Select(s => new SlideDescriptor.Seed(s)));
        }

        // This guarantees the plan is never empty, which the modulo arithmetic and Current depend
        // on.
        if (slots.Count == 0)
        {
            slots.Add(new SlideDescriptor.Fallback(NoUsableMediaReason));
        }

        return slots;
    }
}
