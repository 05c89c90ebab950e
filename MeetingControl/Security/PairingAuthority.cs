/*
 * Decides which phones may control this computer. Pairing needs both the token shown in the QR
 * code and the person's approval within ApprovalTimeout; an approved phone gets a random secret,
 * handed out once in the reply, and the register keeps only its hash. Every other request is
 * authorized by the phone's id and that secret. A token that paired a phone is used up.
 */
using System.Security.Cryptography;
using System.Text;
using MeetingControlProto;

namespace MeetingControl.Security;

/// <summary>How a pairing request ended; DeviceSecret is set only when it succeeded.</summary>
public sealed record PairingOutcome(PairStatus Status, string DeviceSecret = "");

/// <summary>Pairs phones and checks each request against the paired ones.</summary>
public sealed class PairingAuthority
{
    private readonly Func<DeviceProfile, CancellationToken, Task<bool>> _approve;

    /// <param name="approve">Asks the person; its token is cancelled at <see cref="ApprovalTimeout"/>.</param>
    public PairingAuthority(
        PairedDeviceStore store,
        PairingTokenIssuer tokens,
        Func<DeviceProfile, CancellationToken, Task<bool>> approve)
    {
        Store = store;
        Tokens = tokens;
        _approve = approve;
    }

    /// <summary>The paired phones.</summary>
    public PairedDeviceStore Store { get; }

    /// <summary>The token the QR code carries.</summary>
    public PairingTokenIssuer Tokens { get; }

    /// <summary>How long the person has to answer a pairing request.</summary>
    public TimeSpan ApprovalTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Raised with the id of each phone whose pairing was removed.</summary>
    public event Action<string>? DeviceRevoked;

    /// <summary>Raised after a phone paired.</summary>
    public event Action<PairedDevice>? DevicePaired;

    /// <summary>Raised after a paired phone gave a new name.</summary>
    public event Action<PairedDevice>? DeviceRenamed;

    /// <summary>
    /// Whether the header comes from a paired phone with the secret it was given. A paired phone
    /// that now gives another name is renamed.
    /// </summary>
    public bool IsAuthorized(RequestHeader? header)
    {
        DeviceProfile? client = header?.ClientDevice;
        if (client == null || string.IsNullOrEmpty(client.DeviceId) || string.IsNullOrEmpty(header!.DeviceSecret))
            return false;
        PairedDevice? paired = Store.Find(client.DeviceId);
        if (paired == null || !paired.Verifies(header.DeviceSecret)) return false;
        if (paired.DeviceName != client.DeviceName && Store.Rename(client.DeviceId, client.DeviceName) is { } renamed)
            DeviceRenamed?.Invoke(renamed);
        return true;
    }

    /// <summary>
    /// Pairs <paramref name="device"/> when <paramref name="token"/> is the current one and the
    /// person approves in time; the reply's secret is the only copy.
    /// </summary>
    public async Task<PairingOutcome> PairAsync(DeviceProfile device, string token)
    {
        if (!SameText(token, Tokens.Current(DateTime.UtcNow)))
            return new PairingOutcome(PairStatus.PairingRefused);

        using var timeout = new CancellationTokenSource(ApprovalTimeout);
        bool approved;
        try
        {
            approved = await _approve(device, timeout.Token).WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            approved = false;
        }
        // An answer that came after the deadline counts as none.
        if (timeout.IsCancellationRequested) return new PairingOutcome(PairStatus.PairingTimedOut);
        if (!approved || !Tokens.UseUp(token, DateTime.UtcNow))
            return new PairingOutcome(PairStatus.PairingRefused);

        string secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var paired = new PairedDevice(device.DeviceId, device.DeviceName, DateTime.UtcNow, PairedDevice.Hash(secret));
        Store.Put(paired);
        DevicePaired?.Invoke(paired);
        return new PairingOutcome(PairStatus.PairingSucceeded, secret);
    }

    /// <summary>Removes one phone's pairing; false when it was not paired.</summary>
    public bool Revoke(string deviceId) => Announce(Store.RemoveWhere(d => d.DeviceId == deviceId)) > 0;

    /// <summary>Removes every pairing and returns how many there were.</summary>
    public int RevokeAll() => Announce(Store.RemoveWhere(_ => true));

    private int Announce(List<string> revoked)
    {
        foreach (string id in revoked) DeviceRevoked?.Invoke(id);
        return revoked.Count;
    }

    /// <summary>Compares two strings in time that does not depend on where they differ.</summary>
    internal static bool SameText(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
