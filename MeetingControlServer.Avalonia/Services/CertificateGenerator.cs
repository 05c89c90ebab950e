/*
 * Creates, saves and reloads the server's self-signed TLS certificate as a password-protected
 * PKCS#12 file. LoadOrCreate tries the stored password first, then the fixed one, and otherwise
 * generates and saves a new certificate. NewPasswordIn supplies a random password only when the
 * store keeps it. Reset clears both the file and the stored password.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MeetingControlServer.Avalonia.Services;

public static class CertificateGenerator
{
    private const string LegacyPassword = "meetingcontrol-local";
    private const string PfxPassword = "meetingcontrol-local";

    public static X509Certificate2 GenerateServerCertificate(string subjectName, IEnumerable<string> ipAddresses, int validityDays = 3650)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest($"CN={subjectName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false)); // id-kp-serverAuth

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        foreach (var ip in ipAddresses)
        {
            if (IPAddress.TryParse(ip, out var addr))
                san.AddIpAddress(addr);
        }
        req.CertificateExtensions.Add(san.Build(critical: false));

        // Starting the validity a day back lets devices whose clocks run slightly behind accept
        // the certificate.
        var publicCert = req.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(validityDays));

        // The PKCS#12 round trip returns a certificate that holds its own exportable private key.
        // That key stays usable after key is disposed, and Save can export it again.
        var pfx = publicCert.Export(X509ContentType.Pfx, PfxPassword);
        return X509CertificateLoader.LoadPkcs12(pfx, PfxPassword, X509KeyStorageFlags.Exportable);
    }

    public static string GetFingerprintSha256(X509Certificate2 cert)
    {
        var hash = cert.GetCertHash(HashAlgorithmName.SHA256);
        // The 32 hash bytes become 64 uppercase hex characters with no separators.
        return Convert.ToHexString(hash);
    }

    public static X509Certificate2 LoadOrCreate(string pfxPath, string subjectName, IEnumerable<string> ipAddresses, ITlsKeyPasswordStore? passwords = null)
    {
        if (File.Exists(pfxPath))
        {
            var stored = passwords?.Get();
            // A stored password that fails to open the file falls through to the fixed password.
            if (stored is not null && TryLoad(pfxPath, stored) is { } fromKeyStore)
                return fromKeyStore;

            // The password that came with the file (a certificate from before)
            if (TryLoad(pfxPath, LegacyPassword) is { } fromFile)
            {
                // A file opened with the fixed password is saved again under a fresh random
                // password when the store accepts one. Otherwise the file stays as it is.
                if (passwords is not null)
                {
                    var newPwd = NewPasswordIn(passwords);
                    if (newPwd is not null)
                        Save(pfxPath, fromFile, newPwd);
                }
                return fromFile;
            }

            Console.WriteLine("[CertificateGenerator] The saved certificate couldn't be read: a new one (phones pair again)");
        }

        var cert = GenerateServerCertificate(subjectName, ipAddresses);
        // Without a store, or when the store can't keep a new password, the file is saved with the
        // fixed password.
        Save(pfxPath, cert, passwords is null ? LegacyPassword : NewPasswordIn(passwords) ?? LegacyPassword);
        return cert;
    }

    public static void Reset(string pfxPath, ITlsKeyPasswordStore? passwords = null)
    {
        if (File.Exists(pfxPath))
            File.Delete(pfxPath);
        passwords?.Remove();
    }

    private static X509Certificate2? TryLoad(string pfxPath, string password)
    {
        try
        {
            var cert = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, password, X509KeyStorageFlags.Exportable);
            // A certificate that expires within seven days counts as unreadable, so LoadOrCreate
            // replaces it.
            return cert.NotAfter > DateTime.Now.AddDays(7) ? cert : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static string? NewPasswordIn(ITlsKeyPasswordStore passwords)
    {
        var newPwd = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Reading the value back confirms the store really keeps it before the file is encrypted
        // with it.
        if (passwords.Set(newPwd) && passwords.Get() == newPwd)
            return newPwd;

        Console.WriteLine("[CertificateGenerator] The Keychain can't keep the key's password: the fixed one stays");
        return null;
    }

    private static void Save(string pfxPath, X509Certificate2 cert, string password)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfxPath)!);
            var tmp = pfxPath + ".tmp";
            // Writing to a temporary file and then moving it keeps a partial write from replacing
            // the existing file.
            File.WriteAllBytes(tmp, cert.Export(X509ContentType.Pfx, password));
            File.Move(tmp, pfxPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the caller still gets the certificate in memory.
            Console.WriteLine("[CertificateGenerator] Could not persist cert: " + ex.Message);
        }
    }
}
