/*
 * Keeps the key that encrypts the meeting notes in the Keychain.
 */
using MeetingControl.Notes;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>The notes key as a Keychain generic password.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class KeychainNotesKeyStore : INotesKeyStore
{
    private readonly KeychainItem _item = new("MeetingControlServer notes", "notes-key");

    public byte[]? ReadKey() => _item.Read();

    public bool SaveKey(byte[] key) => _item.Save(key);
}
