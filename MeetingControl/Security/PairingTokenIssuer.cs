/*
 * Issues the pairing token the QR code carries. A token lives for a few minutes; asking for the
 * current one after that, or after a phone paired with it, issues a new random token and raises
 * Changed, so the code on screen is redrawn.
 */
using System.Security.Cryptography;

namespace MeetingControl.Security;

/// <summary>The one pairing token a phone must present, renewed on expiry and after each pairing.</summary>
public sealed class PairingTokenIssuer
{
    private readonly TimeSpan _lifetime;
    private readonly object _gate = new();
    private string? _token;
    private DateTime _expiresUtc;
    private readonly HashSet<string> _used = new();

    /// <summary>A null lifetime keeps each token for five minutes.</summary>
    public PairingTokenIssuer(TimeSpan? lifetime = null)
    {
        _lifetime = lifetime ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>Raised after a new token was issued.</summary>
    public event Action? Changed;

    /// <summary>The token in force at <paramref name="utcNow"/>; a new one when there is none or it expired.</summary>
    public string Current(DateTime utcNow)
    {
        string token;
        bool issued = false;
        lock (_gate)
        {
            if (_token == null || utcNow >= _expiresUtc)
            {
                _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _expiresUtc = utcNow + _lifetime;
                issued = true;
            }
            token = _token;
        }
        if (issued) Changed?.Invoke();
        return token;
    }

    /// <summary>
    /// Retires <paramref name="token"/> after it paired a phone and, while it is still the current
    /// one, issues the next; false when another phone used it up first. A token renewed on expiry
    /// while the person was answering still pairs once.
    /// </summary>
    internal bool UseUp(string token, DateTime utcNow)
    {
        lock (_gate)
        {
            if (!_used.Add(token)) return false;
            if (_token == null || !PairingAuthority.SameText(token, _token)) return true;
            _token = null;
        }
        Current(utcNow);
        return true;
    }
}
