/*
 * Exposes a wall-clock UTC reading and a separate elapsed-time reading.
 */
namespace Signage.Core.Contracts;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
    TimeSpan MonotonicElapsed { get; }
}
