/*
 * Immutable record of one outgoing mail job, holding a Guid id, recipient, subject, body text and
 * an attempt count.
 */
using System;

namespace Signage.Core.Contracts;

public sealed record OutboundMailJob(
    Guid JobId,
    string ToAddress,
    string Subject,
    string BodyText,
    int AttemptCount);
