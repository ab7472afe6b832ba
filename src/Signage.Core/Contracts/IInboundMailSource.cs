namespace Signage.Core.Contracts;

/// <summary>
/// Reads new matching messages from the inbox.
/// </summary>
public interface IInboundMailSource
{
    /// <summary>
    /// Returns only messages not seen before; an empty list means nothing new.
    /// </summary>
    Task<IReadOnlyList<InboundMailMessage>> PollNewAsync(CancellationToken ct);
}
