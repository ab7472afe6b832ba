using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Core.Licensing;

/// <summary>
/// Event payload for a license that was just accepted and stored.
/// </summary>
public sealed record LicenseAppliedEventArgs(StoredLicense License);

/// <summary>
/// Delivery-side handling for license-file candidates: a file whose name ends in <c>.aipslicense</c> is
/// downloaded, read as UTF-8 text and verified for this player. A usable license that is not older than
/// the stored one is stored as the player's license state, and <see cref="LicenseApplied"/> is raised once
/// that store has succeeded. Problems are queued as operator-visible messages, each at most once, and
/// handed out through <see cref="DrainMaintenanceMessage"/>.
/// </summary>
public sealed class LicenseFileHandler : ILicenseFileSink
{
    /// <summary>The fixed extension that marks a file as a candidate license.</summary>
    public const string FileExtension = ".aipslicense";

    /// <summary>
    /// Hard cap on the size of a candidate license file; anything larger is skipped and reported.
    /// </summary>
    public const long MaxLicenseFileBytes = 8 * 1024;

    private readonly ILicenseVerifier _verifier;
    private readonly ILicenseStateStore _licenseStore;
    private readonly IDeviceIdentity _identity;
    private readonly IClock _clock;
    private readonly Func<StoredLicense, CancellationToken, Task>? _onLicenseApplied;
    /// <summary>
    /// Entries are never removed, so a given key is reported at most once per handler instance.
    /// This set has no lock of its own; Report is only reached under _gate.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    /// <summary>
    /// Locked separately because DrainMaintenanceMessage may run while a candidate holds _gate.
    /// </summary>
    private readonly List<string> _pendingMessages = new();

    /// <summary>
    /// Serializes whole candidate handling (download, verify, store, and report) to one at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LicenseFileHandler(
        ILicenseVerifier verifier,
        ILicenseStateStore licenseStore,
        IDeviceIdentity identity,
        IClock clock,
        Func<StoredLicense, CancellationToken, Task>? onLicenseApplied = null)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(licenseStore);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(clock);
        _verifier = verifier;
        _licenseStore = licenseStore;
        _identity = identity;
        _clock = clock;
        _onLicenseApplied = onLicenseApplied;
    }

    /// <summary>
    /// Raised after a usable license has been durably stored as the player's license state, before
    /// the <see cref="_onLicenseApplied"/> callback runs.
    /// </summary>
    public event EventHandler<LicenseAppliedEventArgs>? LicenseApplied;

    /// <summary>
    /// <c>true</c> when <paramref name="name"/> is a candidate license file by the fixed extension,
    /// case-insensitively.
    /// </summary>
    public static bool IsLicenseFileName(string? name)
        => name is not null && name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the pending operator-visible messages joined into one string, or <c>null</c> when there
    /// are none.
    /// </summary>
    public string? DrainMaintenanceMessage()
    {
        lock (_pendingMessages)
        {
            if (_pendingMessages.Count == 0)
            {
                return null;
            }

            // All pending messages become one space-separated line for the heartbeat.
            var message = string.Join(" ", _pendingMessages);
            _pendingMessages.Clear();
            return message;
        }
    }

    /// <summary>
    /// Handles one whole candidate license file end to end — size check, download, UTF-8-or-skip decode,
    /// verification against this player's enrollment, and a durable store only when the result is valid
    /// and not older than the stored license — then <b>notifies</b> (<see cref="LicenseApplied"/>, then
    /// <c>onLicenseApplied</c>) <b>strictly after</b> that store has succeeded, never on rejection.
    /// Each candidate runs under <c>_gate</c>.
    /// </summary>
    /// <param name="download">
    /// Supplies the candidate file's bytes; a download that fails for any reason other than a
    /// cancellation is reported as a skipped candidate.
    /// </param>
    /// <param name="item">
    /// The candidate's listing entry. <see cref="RemoteMediaItem.Name"/> appears in the reports;
    /// <see cref="RemoteMediaItem.ProviderId"/> and <see cref="RemoteMediaItem.RevisionMarker"/> key the
    /// report de-duplication, and <see cref="RemoteMediaItem.SizeBytes"/> is checked before downloading.
    /// </param>
    public async Task HandleCandidateAsync(
        RemoteMediaItem item,
        Func<CancellationToken, Task<byte[]>> download,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(download);

        // Releasing the gate in the finally below covers every path out of this method, including the
        // early returns.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The listed size is checked to avoid a pointless download; a negative size is treated
            // like an oversize one.
            if (item.SizeBytes > MaxLicenseFileBytes || item.SizeBytes < 0)
            {
                // Same text as the post-download check, so both produce one de-duplication key per
                // file revision.
                Report(item, string.Create(CultureInfo.InvariantCulture, $"'{item.Name}' is larger than the {MaxLicenseFileBytes}-byte license limit and was skipped."));
                return;
            }

            byte[] bytes;
            try
            {
                bytes = await download(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancellation is not answered with an operator-visible report; it propagates, and the
                // gate's finally still runs on the way out.
                throw;
            }
            catch (Exception)
            {
                Report(item, $"'{item.Name}' could not be downloaded and was skipped.");
                return;
            }

            // The listed size may not match the bytes actually delivered, so the real length is
            // checked again.
            if (bytes.Length > MaxLicenseFileBytes)
            {
                Report(item, string.Create(CultureInfo.InvariantCulture, $"'{item.Name}' is larger than the {MaxLicenseFileBytes}-byte license limit and was skipped."));
                return;
            }

            string licenseText;
            try
            {
                // throwOnInvalidBytes makes bad UTF-8 throw instead of becoming U+FFFD, which
                // would otherwise reach the verifier.
                licenseText = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                Report(item, $"'{item.Name}' is not readable text and was ignored.");
                return;
            }

            // The report key includes the message, so later syncs that still find no enrollment
            // add no duplicate report.
            if (await _identity.GetEnrollmentAsync(ct).ConfigureAwait(false) is not { } identity)
            {
                Report(item, $"'{item.Name}' was found before this device finished enrolling; it will be re-checked next sync.");
                return;
            }

            var result = _verifier.Verify(licenseText, identity);
            if (!result.Valid || result.Payload is null)
            {
                // A license issued for another device is dropped without a report; every other
                // verification failure is reported with its cause.
                if (result.Failure == LicenseVerifyFailure.DeviceMismatch)
                {
                    return;
                }

                Report(item, string.Create(CultureInfo.InvariantCulture, $"'{item.Name}' is not a usable license for this player ({result.Failure})."));
                return;
            }

            // With no stored license, any valid candidate is stored.
            if (await _licenseStore.GetAsync(ct).ConfigureAwait(false) is { } current)
            {
                // Only a strictly older candidate is dropped. An equal ordering key replaces the
                // stored license and notifies again.
                if (IsOlderThanStored(result.Payload, current, identity))
                {
                    return;
                }
            }

            // The raw text (armor included) is kept so IsOlderThanStored can re-verify it later.
            var stored = new StoredLicense(result.Payload, licenseText, _clock.UtcNow);
            // If this store throws, the exception propagates, no notification is raised and the
            // gate is still released.
            await _licenseStore.SetAsync(stored, ct).ConfigureAwait(false);
            // Notification happens strictly after the durable store.
            LicenseApplied?.Invoke(this, new LicenseAppliedEventArgs(stored));
            if (_onLicenseApplied is not null)
            {
                await _onLicenseApplied(stored, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// <c>true</c> when <paramref name="candidate"/> is older than <paramref name="current"/>: an earlier
    /// <c>updatesUntilUtc</c> (unset counts as earliest) is older; with equal <c>updatesUntilUtc</c>, an
    /// earlier issue time is older. A stored license that no longer verifies for this device never blocks
    /// a candidate.
    /// </summary>
    private bool IsOlderThanStored(LicensePayload candidate, StoredLicense current, DeviceIdentitySnapshot device)
    {
        // Re-verifying against the current device and clock means an expired or no-longer-matching
        // stored license can always be replaced.
        if (current is null || !_verifier.Verify(current.LicenseText, device).Valid)
        {
            return false;
        }

        var (candidateUpdates, candidateIat) = OrderingKey(candidate);
        var (currentUpdates, currentIat) = OrderingKey(current.Payload);
        // Example: a candidate with no updatesUntilUtc against a stored one that has it set
        // compares as MinValue, so it is older and dropped.
        return candidateUpdates < currentUpdates || (candidateUpdates == currentUpdates && candidateIat < currentIat);
    }

    private static (DateTimeOffset Updates, DateTimeOffset Iat) OrderingKey(LicensePayload payload)
        => (payload.UpdatesUntilUtc ?? DateTimeOffset.MinValue, payload.IssuedAtUtc);

    /// <summary>
    /// Queues one operator-visible message for <see cref="DrainMaintenanceMessage"/> — at most once per
    /// <c>ProviderId</c>, <c>RevisionMarker</c> and <paramref name="message"/> combination per handler
    /// instance, so the same flawed file seen across repeated syncs is not reported again.
    /// </summary>
    private void Report(RemoteMediaItem item, string message)
    {
        // The revision marker is in the key, so a changed file with the same problem is reported
        // again.
        var key = $"{item.ProviderId} {item.RevisionMarker} {message}";
        if (!_reported.Add(key))
        {
            return;
        }

        lock (_pendingMessages)
        {
            _pendingMessages.Add(message);
        }
    }
}
