using System.Text.Json;
using System.Text.Json.Nodes;

namespace Signage.Player;

/// <summary>
/// The saved answer to the terms of use: <see cref="TermsOfUse.FileName"/> under the product
/// folder, holding the accepted terms version, the time and the app version.
/// </summary>
public sealed class TermsAcceptanceStore(string filePath)
{
    /// <summary>The acceptance file path.</summary>
    public string FilePath { get; } = filePath;

    /// <summary>The store under <paramref name="paths"/>' root.</summary>
    public static TermsAcceptanceStore For(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return new TermsAcceptanceStore(Path.Combine(paths.Root, TermsOfUse.FileName));
    }

    /// <summary>
    /// <see cref="TermsDecision.Skip"/> only when <paramref name="termsVersion"/> is the one
    /// recorded; a missing or unreadable file means the terms must be shown.
    /// </summary>
    public TermsDecision Decide(string termsVersion)
    {
        try
        {
            var recorded = JsonNode.Parse(File.ReadAllText(FilePath))?["termsVersion"]?.GetValue<string>();
            return string.Equals(recorded, termsVersion, StringComparison.Ordinal)
                ? TermsDecision.Skip
                : TermsDecision.MustShow;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            return TermsDecision.MustShow;
        }
    }

    /// <summary>Records agreement to <paramref name="termsVersion"/>; throws when the file cannot be written.</summary>
    public void RecordAcceptance(DateTimeOffset acceptedUtc, string appVersion, string termsVersion)
    {
        var json = new JsonObject
        {
            ["termsVersion"] = termsVersion,
            ["acceptedUtc"] = acceptedUtc.ToUniversalTime(),
            ["appVersion"] = appVersion,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, json.ToJsonString());
    }
}
