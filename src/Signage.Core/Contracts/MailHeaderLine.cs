namespace Signage.Core.Contracts;

/// <summary>Describes a mail header line.</summary>
/// <param name="Name">The name.</param>
/// <param name="Value">The value.</param>
public sealed record MailHeaderLine(string Name, string Value);
