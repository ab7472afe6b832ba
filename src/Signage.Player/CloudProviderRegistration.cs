using Signage.Core.Contracts;

namespace Signage.Player;

/// <summary>
/// One cloud provider as wired into the runtime, with the tiny seam the
/// status presenter needs to put a last-failure line under this provider's
/// own heading. Each entry is self-describing, so the status window labels
/// itself rather than carrying a parallel token-to-name table that only a
/// maintainer could update.
/// <para>
/// <see cref="LastFailureMessage"/> is a function and not a captured string
/// because the value it returns is a <b>snapshot of live state</b>: it is
/// re-read on every status refresh, so the dated warning a provider already
/// composes on each poll corrects itself without the wiring having to be
/// rebuilt. Handing the presenter a string would pin whatever was true at
/// start-up. A host that answers nothing simply reports the last outcome.
/// </para>
/// </summary>
public sealed record CloudProviderRegistration(
    ICloudFolderProvider Provider,
    Func<string?> LastFailureMessage);
