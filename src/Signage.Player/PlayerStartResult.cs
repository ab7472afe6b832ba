/*
 * Immutable record bundling an initial slide, player settings and a licensing trial status.
 */
using Signage.Core.Licensing;

namespace Signage.Player;

public sealed record PlayerStartResult(
    SlideDescriptor InitialSlide,
    PlayerSettings Settings,
    TrialStatus Trial);
