/*
 * Where the notes' encryption key is kept; NotesCipher reads it, or makes and saves one.
 */
namespace MeetingControl.Notes;

/// <summary>Keeps the key that encrypts the meeting notes (the Keychain on a Mac).</summary>
public interface INotesKeyStore
{
    /// <summary>The stored key, or null when none was saved yet.</summary>
    byte[]? ReadKey();

    /// <summary>Saves the key; false when the store refused it.</summary>
    bool SaveKey(byte[] key);
}
