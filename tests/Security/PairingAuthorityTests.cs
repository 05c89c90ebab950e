/*
 * Pairing through the real authority, token issuer and JSON register (in a temp file): what
 * pairs, what is refused, what a secret authorizes, revocation, renaming, restart and token expiry.
 */
using MeetingControl.Security;
using MeetingControlProto;
using Xunit;

namespace MeetingControl.Tests.Security;

/// <summary>
/// Each test builds an authority over a fresh JSON file in the temp folder, whose prompt answers
/// through _answer. The 200 ms ApprovalTimeout keeps the timeout case short, and Dispose deletes
/// the file.
/// </summary>
public sealed class PairingAuthorityTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"mc-paired-{Guid.NewGuid():N}.json");
    /// <summary>
    /// Approves by default. A test can swap it before pairing to make the prompt wait.
    /// </summary>
    private Func<CancellationToken, Task<bool>> _answer = _ => Task.FromResult(true);
    private readonly PairingAuthority _authority;

    public PairingAuthorityTests()
    {
        _authority = NewAuthority();
    }

    public void Dispose() => File.Delete(_file);

    /// <summary>
    /// Calling this again over the same file gives a second authority that reads what the first one
    /// saved.
    /// </summary>
    private PairingAuthority NewAuthority() =>
        new(new PairedDeviceStore(_file), new PairingTokenIssuer(), (_, cancel) => _answer(cancel))
        {
            ApprovalTimeout = TimeSpan.FromMilliseconds(200),
        };

    private static DeviceProfile Phone(string id, string name = "Phone") =>
        new() { DeviceId = id, DeviceName = name, DeviceType = "iPhone" };

    private static RequestHeader Header(string id, string? secret, string name = "Phone") =>
        new() { ClientDevice = Phone(id, name), DeviceSecret = secret ?? "" };

    /// <summary>
    /// Pairs with the current token and the default yes answer, asserts success, and returns the
    /// issued secret.
    /// </summary>
    private async Task<string> PairAsync(string id)
    {
        PairingOutcome outcome = await _authority.PairAsync(Phone(id), _authority.Tokens.Current(DateTime.UtcNow));
        Assert.Equal(PairStatus.PairingSucceeded, outcome.Status);
        return outcome.DeviceSecret;
    }

    [Fact]
    public async Task RightTokenAndYes_SecretAuthorizesThatDeviceOnly_AndUsesTheTokenUp()
    {
        var paired = new List<string>();
        int tokenChanges = 0;
        _authority.DevicePaired += d => paired.Add(d.DeviceId);
        // The first Current call issues a token and raises Changed, as
        // Token_IsRenewedWhenItExpires shows. Reading it before subscribing means tokenChanges
        // counts only the renewal after pairing.
        string token = _authority.Tokens.Current(DateTime.UtcNow);
        _authority.Tokens.Changed += () => tokenChanges++;

        PairingOutcome outcome = await _authority.PairAsync(Phone("a"), token);

        Assert.Equal(PairStatus.PairingSucceeded, outcome.Status);
        Assert.True(_authority.IsAuthorized(Header("a", outcome.DeviceSecret)));
        Assert.False(_authority.IsAuthorized(Header("b", outcome.DeviceSecret)));
        Assert.Equal(["a"], paired);
        // The secret never appears as text in the register file.
        Assert.DoesNotContain(outcome.DeviceSecret, File.ReadAllText(_file));
        Assert.Equal(1, tokenChanges);
        // A success renews the token, so phone b, offering the used token, is refused.
        Assert.NotEqual(token, _authority.Tokens.Current(DateTime.UtcNow));
        Assert.Equal(PairStatus.PairingRefused, (await _authority.PairAsync(Phone("b"), token)).Status);
    }

    [Theory]
    [InlineData("wrong token", PairStatus.PairingRefused)]
    [InlineData("cancelled at the timeout", PairStatus.PairingTimedOut)]
    public async Task UnapprovedPairing_GivesItsStatusAndNoSecret(string answer, PairStatus expected)
    {
        // "wrong token" keeps the approving answer, so only the token causes the refusal. The
        // timeout case waits until the authority cancels the prompt after ApprovalTimeout.
        _answer = answer switch
        {
            "cancelled at the timeout" => async cancel => { await Task.Delay(Timeout.Infinite, cancel); return true; },
            _ => _answer,
        };
        string current = _authority.Tokens.Current(DateTime.UtcNow);
        string token = answer == "wrong token" ? "0000" : current;

        PairingOutcome outcome = await _authority.PairAsync(Phone("a"), token);

        Assert.Equal(expected, outcome.Status);
        Assert.Equal("", outcome.DeviceSecret);
        Assert.Empty(_authority.Store.Devices);
        // A failed pairing stores nothing and leaves the token unchanged.
        Assert.Equal(current, _authority.Tokens.Current(DateTime.UtcNow));
    }

    [Fact]
    public async Task WrongOrMissingSecretOrUnknownDevice_IsNotAuthorized()
    {
        string secret = await PairAsync("a");

        Assert.False(_authority.IsAuthorized(Header("a", secret + "x")));
        Assert.False(_authority.IsAuthorized(Header("a", null)));
        Assert.False(_authority.IsAuthorized(Header("unknown", secret)));
        // A header with no client device is refused, and so is a null header.
        Assert.False(_authority.IsAuthorized(new RequestHeader { DeviceSecret = secret }));
        Assert.False(_authority.IsAuthorized(null));
    }

    [Fact]
    public async Task RevokeAndRevokeAll_RefuseAfterwards()
    {
        var revoked = new List<string>();
        _authority.DeviceRevoked += revoked.Add;
        string a = await PairAsync("a");
        string b = await PairAsync("b");
        string c = await PairAsync("c");

        Assert.True(_authority.Revoke("a"));
        // Revoking an id a second time returns false.
        Assert.False(_authority.Revoke("a"));
        Assert.False(_authority.IsAuthorized(Header("a", a)));
        Assert.True(_authority.IsAuthorized(Header("b", b)));
        // RevokeAll returns 2 because a was already gone, and DeviceRevoked has fired once for
        // each of the three, in order.
        Assert.Equal(2, _authority.RevokeAll());

        Assert.Equal(["a", "b", "c"], revoked);
        Assert.False(_authority.IsAuthorized(Header("b", b)));
        Assert.False(_authority.IsAuthorized(Header("c", c)));
        // A new store on the file is empty, so the revocations were saved.
        Assert.Empty(new PairedDeviceStore(_file).Devices);
    }

    [Fact]
    public async Task NewStoreOnTheSameFile_KeepsThePairing()
    {
        Assert.Empty(_authority.Store.Devices);
        string secret = await PairAsync("a");

        PairingAuthority restarted = NewAuthority();

        PairedDevice device = Assert.Single(restarted.Store.Devices);
        Assert.Equal(("a", "Phone"), (device.DeviceId, device.DeviceName));
        Assert.True(restarted.IsAuthorized(Header("a", secret)));
    }

    [Fact]
    public async Task PairedPhoneWithAnotherName_IsRenamed()
    {
        var renamed = new List<string>();
        _authority.DeviceRenamed += d => renamed.Add(d.DeviceName);
        string secret = await PairAsync("a");

        // A valid secret with a new name renames the device once, and the repeat raises nothing. A
        // wrong secret neither authorizes nor renames.
        Assert.True(_authority.IsAuthorized(Header("a", secret, "Work phone")));
        Assert.True(_authority.IsAuthorized(Header("a", secret, "Work phone")));
        Assert.False(_authority.IsAuthorized(Header("a", "wrong", "Stolen name")));

        Assert.Equal(["Work phone"], renamed);
        Assert.Equal("Work phone", Assert.Single(new PairedDeviceStore(_file).Devices).DeviceName);
    }

    [Fact]
    public async Task TokenRenewedDuringThePrompt_StillPairsOnePhone()
    {
        var allow = new TaskCompletionSource<bool>();
        _answer = _ => allow.Task;
        string token = _authority.Tokens.Current(DateTime.UtcNow);
        // Both requests offer the same token while the prompt waits on allow. The renewal happens
        // before approval, yet exactly one phone pairs and the other is refused.
        Task<PairingOutcome> first = _authority.PairAsync(Phone("a"), token);
        Task<PairingOutcome> second = _authority.PairAsync(Phone("b"), token);
        _authority.Tokens.Current(DateTime.UtcNow.AddHours(1)); // the window's timer renews the expired token
        allow.SetResult(true);

        PairStatus[] statuses = (await Task.WhenAll(first, second)).Select(o => o.Status).ToArray();
        Assert.Single(statuses, PairStatus.PairingSucceeded);
        Assert.Single(statuses, PairStatus.PairingRefused);
    }

    [Fact]
    public void Token_IsRenewedWhenItExpires()
    {
        // With a one-minute lifetime, 59 s later gives the same token and 60 s gives a new one.
        // Changes counts every issue, the first included.
        var issuer = new PairingTokenIssuer(TimeSpan.FromMinutes(1));
        int changes = 0;
        issuer.Changed += () => changes++;
        var start = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        string first = issuer.Current(start);
        Assert.Equal(first, issuer.Current(start.AddSeconds(59)));
        Assert.Equal(1, changes);

        Assert.NotEqual(first, issuer.Current(start.AddMinutes(1)));
        Assert.Equal(2, changes);
    }
}
