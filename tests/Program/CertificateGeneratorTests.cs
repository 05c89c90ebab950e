/*
 * Runs CertificateGenerator.LoadOrCreate on a PFX file in a temp folder made for each test, with
 * an in-memory ITlsKeyPasswordStore. A file saved under the fixed password is loaded, kept as the
 * same certificate and saved again under a new password the store holds, unless the store refuses.
 * A certificate a few days from expiry is replaced, and Reset removes both the file and the stored
 * password, so the next load makes a new certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MeetingControlServer.Avalonia.Services;
using Xunit;

namespace MeetingControl.Tests;

public class CertificateGeneratorTests : IDisposable
{
    /// <summary>
    /// When Refuse is set, Set stores nothing and returns false. Remove clears Value.
    /// </summary>
    sealed class MemoryPasswords : ITlsKeyPasswordStore
    {
        public string? Value;
        public bool Refuse;
        public string? Get() => Value;
        public bool Set(string password) { if (Refuse) return false; Value = password; return true; }
        public void Remove() => Value = null;
    }

    readonly string _dir = Directory.CreateTempSubdirectory("mc-cert-").FullName;
    string Pfx => Path.Combine(_dir, "server.pfx");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A wrong password makes loading throw CryptographicException, so this tells which password
    /// opens the file.
    /// </summary>
    static bool Opens(string path, string password)
    {
        try { X509CertificateLoader.LoadPkcs12FromFile(path, password); return true; }
        catch (CryptographicException) { return false; }
    }

    [Fact]
    public void AFileWithTheFixedPasswordIsSavedAgainUnderANewOne()
    {
        // With no password store, the file is written under the fixed password.
        var old = CertificateGenerator.LoadOrCreate(Pfx, "Mac", Array.Empty<string>());
        Assert.True(Opens(Pfx, "meetingcontrol-local"));

        var passwords = new MemoryPasswords();
        var loaded = CertificateGenerator.LoadOrCreate(Pfx, "Mac", Array.Empty<string>(), passwords);
        // The thumbprint is the same, so the certificate was kept and only the file's password
        // changed.
        Assert.Equal(old.Thumbprint, loaded.Thumbprint);
        Assert.True(Opens(Pfx, passwords.Value!));
        Assert.False(Opens(Pfx, "meetingcontrol-local"));

        // A store that can't keep a password leaves the fixed one.
        File.Delete(Pfx);
        CertificateGenerator.LoadOrCreate(Pfx, "Mac", Array.Empty<string>(), new MemoryPasswords { Refuse = true });
        Assert.True(Opens(Pfx, "meetingcontrol-local"));
    }

    [Fact]
    public void ACertificateAboutToExpireIsReplacedAndResetForgetsIt()
    {
        var expiring = CertificateGenerator.GenerateServerCertificate("Mac", Array.Empty<string>(), validityDays: 3);
        // The file is written under the fixed password with only 3 days of validity left.
        File.WriteAllBytes(Pfx, expiring.Export(X509ContentType.Pfx, "meetingcontrol-local"));

        var passwords = new MemoryPasswords();
        var replaced = CertificateGenerator.LoadOrCreate(Pfx, "Mac", Array.Empty<string>(), passwords);
        Assert.NotEqual(expiring.Thumbprint, replaced.Thumbprint);
        // The replacement is valid for more than a year.
        Assert.True(replaced.NotAfter > DateTime.Now.AddYears(1));

        CertificateGenerator.Reset(Pfx, passwords);
        Assert.False(File.Exists(Pfx));
        Assert.Null(passwords.Value);
        var fresh = CertificateGenerator.LoadOrCreate(Pfx, "Mac", Array.Empty<string>(), passwords);
        Assert.NotEqual(replaced.Thumbprint, fresh.Thumbprint);
    }
}
