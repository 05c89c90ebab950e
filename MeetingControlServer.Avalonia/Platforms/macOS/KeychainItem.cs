/*
 * Reads, saves and removes one Keychain generic password (service + account). A save replaces the
 * item and reports whether the Keychain took it; a missing item reads as null.
 */
using Foundation;
using Security;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>One generic password in the login Keychain.</summary>
internal sealed class KeychainItem
{
    private readonly string _service;
    private readonly string _account;

    public KeychainItem(string service, string account)
    {
        _service = service;
        _account = account;
    }

    private SecRecord Query() => new(SecKind.GenericPassword) { Service = _service, Account = _account };

    public byte[]? Read()
    {
        using var query = Query();
        var record = SecKeyChain.QueryAsRecord(query, out var status);
        return status == SecStatusCode.Success ? record?.ValueData?.ToArray() : null;
    }

    public bool Save(byte[] value)
    {
        Remove();
        using var record = Query();
        record.ValueData = NSData.FromArray(value);
        return SecKeyChain.Add(record) == SecStatusCode.Success;
    }

    public void Remove()
    {
        using var query = Query();
        SecKeyChain.Remove(query);
    }
}
