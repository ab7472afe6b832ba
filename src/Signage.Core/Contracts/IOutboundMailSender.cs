namespace Signage.Core.Contracts;

/// <summary>
/// Outgoing mail sender.
/// </summary>
public interface IOutboundMailSender
{
    Task SendAsync(OutboundMailJob job, CancellationToken ct);
}
