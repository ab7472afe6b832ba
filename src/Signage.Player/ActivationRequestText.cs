namespace Signage.Player;

/// <summary>UI text, mailto builder, and async request-code builder for activation requests.</summary>
public static class ActivationRequestText
{
    public const string DefaultSupportAddress = "support@vendor.example";
    public const string ProductId = "obrania-signage-player";
    public const string CopyButtonLabel = "Copy activation request";
    public const string EmailButtonLabel = "Open email draft";

    public static ActivationRequestDraft Create(
        string requestCode,
        string purchaseEmail,
        string orderId,
        string supportAddress = DefaultSupportAddress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(supportAddress);
        var email = Signage.Core.Licensing.ActivationRequestCodec.CreateEmailDraft(
            requestCode,
            purchaseEmail ?? string.Empty,
            orderId ?? string.Empty);
        return new ActivationRequestDraft(
            requestCode,
            email.Subject,
            email.Body,
            BuildMailtoUri(supportAddress, email.Subject, email.Body));
    }

    public static ActivationRequestDraft CreateRenewal(
        string requestCode,
        string purchaseEmail,
        string orderId,
        string supportAddress = DefaultSupportAddress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(supportAddress);
        var email = Signage.Core.Licensing.ActivationRequestCodec.CreateRenewalEmailDraft(
            requestCode,
            purchaseEmail ?? string.Empty,
            orderId ?? string.Empty);
        return new ActivationRequestDraft(
            requestCode,
            email.Subject,
            email.Body,
            BuildMailtoUri(supportAddress, email.Subject, email.Body));
    }

    public static string BuildMailtoUri(string address, string subject, string body)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        return "mailto:" + Uri.EscapeDataString(address) +
               "?subject=" + Uri.EscapeDataString(subject ?? string.Empty) +
               "&body=" + Uri.EscapeDataString(body ?? string.Empty);
    }

    public static async Task<string> BuildRequestCodeAsync(
        Signage.Core.Contracts.IDeviceIdentity identity,
        string devicePublicKeyBase64Url,
        Signage.Core.Models.DeviceIdentitySnapshot device,
        Guid? trialTokenId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePublicKeyBase64Url);

        var envelope = new Signage.Core.Models.ActivationRequestEnvelope(
            ProductId,
            "1",
            Guid.NewGuid(),
            devicePublicKeyBase64Url,
            device.EnrollmentFingerprintHash,
            device.AlgorithmVersion,
            trialTokenId,
            string.Empty);
        return await Signage.Core.Licensing.ActivationRequestCodec.CreateRequestCodeAsync(envelope, identity, ct)
            .ConfigureAwait(false);
    }
}
