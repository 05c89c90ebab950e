/*
 * Encrypts the notes files with AES-GCM under a 256-bit key the key store keeps. The key is made
 * and saved the first time the store has none. A sealed file is nonce, tag, then ciphertext.
 */
using System.Security.Cryptography;

namespace MeetingControl.Notes;

/// <summary>AES-GCM with the notes key.</summary>
public sealed class NotesCipher
{
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;
    private readonly byte[] _key;

    private NotesCipher(byte[] key) => _key = key;

    /// <summary>The cipher for the store's key, making and saving one when the store has none.</summary>
    public static NotesCipher ForStore(INotesKeyStore store)
    {
        var key = store.ReadKey();
        if (key is null)
        {
            key = RandomNumberGenerator.GetBytes(KeySize);
            if (!store.SaveKey(key))
                throw new NotesStorageException(
                    "The key that protects your meeting notes couldn't be saved. Allow access to the Keychain and try again.");
        }
        return new NotesCipher(key);
    }

    internal byte[] Seal(byte[] plain)
    {
        var sealed_ = new byte[NonceSize + TagSize + plain.Length];
        var nonce = sealed_.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, sealed_.AsSpan(NonceSize + TagSize), sealed_.AsSpan(NonceSize, TagSize));
        return sealed_;
    }

    /// <summary>Throws CryptographicException when the data was sealed with another key or altered.</summary>
    internal byte[] Open(byte[] data)
    {
        if (data.Length < NonceSize + TagSize) throw new CryptographicException("Too short.");
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }
}
