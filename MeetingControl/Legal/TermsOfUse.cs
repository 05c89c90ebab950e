/*
 * The Terms of Use the person agrees to before a phone may pair: the version in force, the key
 * points the first-launch dialog lists, and the record of an agreement kept in the settings.
 */
namespace MeetingControl.Legal;

/// <summary>The terms' version, the dialog's text and the kept agreement.</summary>
public static class TermsOfUse
{
    /// <summary>The version in force; an agreement to another version is asked again.</summary>
    public const string CurrentVersion = "2025-06";

    /// <summary>The points the dialog lists.</summary>
    public static IReadOnlyList<string> KeyPoints { get; } =
    [
        "A phone you pair can mute your microphone and speaker, switch your camera, and take screenshots and recordings of this computer.",
        "Screenshots, recordings and meeting notes stay on this computer, in folders you choose.",
        "Tell the people you record, and follow the recording laws where you are.",
        "You can remove a paired phone at any time in Settings.",
    ];

    /// <summary>The sentence under the points; it names "Terms of Use" and then "Privacy Policy", once each.</summary>
    /// <param name="agreedVersion">The version agreed before, or null on a first launch.</param>
    public static string NoticeFor(string? agreedVersion) => agreedVersion is null
        ? "By choosing Agree and Continue you accept the Terms of Use and the Privacy Policy."
        : "The Terms of Use and the Privacy Policy have changed since you last agreed. Choose Agree and Continue to accept the new version.";

    /// <summary>True unless the current version was agreed to.</summary>
    public static bool NeedsAgreement(string? agreedVersion) => agreedVersion != CurrentVersion;

    /// <summary>The record of agreeing to the current version, kept in the settings.</summary>
    public static string AcceptanceRecord(DateTime utc, string appVersion, string channel) =>
        $"{CurrentVersion}|{utc:O}|{appVersion}|{channel}";

    /// <summary>The version a record names, or null for none.</summary>
    public static string? AgreedVersionOf(string? record)
    {
        var version = record?.Split('|')[0].Trim();
        return string.IsNullOrEmpty(version) ? null : version;
    }
}
