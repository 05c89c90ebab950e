/*
 * Declares reading, writing and removing the TLS key password. Absence and refusal come back as
 * null and false.
 */
namespace MeetingControlServer.Avalonia.Services;

/// <summary>Stores the password for the host's TLS key.</summary>
public interface ITlsKeyPasswordStore
{
    /// <summary>Null when there is no stored password.</summary>
    string? Get();

    /// <summary>False when the store refused the write.</summary>
    bool Set(string password);

    void Remove();
}
