namespace Signage.Player;

/// <summary>
/// A ready-to-send activation request: a **pre-addressed, pre-filled** email
/// draft the owner clicks once to send.
/// Addressing the recipient inside <see cref="MailtoUri"/> is what removes
/// the old warning that the request "could not be sent automatically" and
/// could come back "not received".
///
/// The request code stays the offline/manual fallback, but the normal path is
/// email: the code is not missed in a dialog that can be lost.
/// </summary>
public sealed record ActivationRequestDraft(
    string RequestCode,
    string Subject,
    string Body,
    string MailtoUri);
