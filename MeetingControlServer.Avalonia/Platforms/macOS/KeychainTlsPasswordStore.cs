/*
 * Keeps the password of the TLS key file in the Keychain, one item per file path.
 */
using System.Text;
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>The TLS key's password as a Keychain generic password.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class KeychainTlsPasswordStore : ITlsKeyPasswordStore
{
    private readonly KeychainItem _item;

    public KeychainTlsPasswordStore(string pfxPath)
    {
        _item = new KeychainItem("MeetingControlServer TLS key", Path.GetFullPath(pfxPath));
    }

    public string? Get() => _item.Read() is { } bytes ? Encoding.UTF8.GetString(bytes) : null;

    public bool Set(string password) => _item.Save(Encoding.UTF8.GetBytes(password));

    public void Remove() => _item.Remove();
}
