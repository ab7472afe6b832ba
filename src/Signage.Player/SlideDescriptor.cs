using Signage.Core.Models;

namespace Signage.Player;

/// <summary>
/// Pure-value descriptor of what the rotation should present next. The view layer turns each
/// descriptor into the matching widget; <see cref="SlideScheduler"/> stays testable without a UI.
/// </summary>
public abstract record SlideDescriptor
{
    /// <summary>A real cached image from the user's folder.</summary>
    public sealed record Image(Guid AssetId, string AssetPath) : SlideDescriptor;

    /// <summary>A synthetic or cached seed-picture slide.</summary>
    public sealed record Seed(SeedImage Picture) : SlideDescriptor;

    /// <summary>Weather card. The snapshot may be stale.</summary>
    public sealed record Weather(WeatherSnapshot Snapshot) : SlideDescriptor;

    /// <summary>Generic "no media available" slide; <paramref name="Reason"/> explains why.</summary>
    public sealed record Fallback(string Reason) : SlideDescriptor;

    /// <summary>Trial expired and no cached media: the player asks for activation. Distinct from <see cref="Fallback"/>.</summary>
    public sealed record ActivationRequired(TimeSpan TrialRemaining) : SlideDescriptor;

    /// <summary>Shared media yielded nothing usable for this machine: the share needs fixing. Deliberately carries no content.</summary>
    public sealed record SharingMisconfigured : SlideDescriptor;
}
