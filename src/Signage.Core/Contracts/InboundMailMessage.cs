/*
 * Immutable record of one received mail message, whose optional header lines default to null when
 * not supplied.
 */
using System;
using System.Collections.Generic;

namespace Signage.Core.Contracts;

public sealed record InboundMailMessage(
    string ProviderMessageId,
    string FromAddress,
    string Subject,
    string BodyText,
    DateTimeOffset ReceivedUtc,
    IReadOnlyList<MailHeaderLine>? Headers = null);
