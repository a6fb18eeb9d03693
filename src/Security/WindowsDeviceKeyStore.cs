/*
 * Manages device identities as persisted CNG ECDSA P-256 signing keys paired with certificates in
 * the user's personal store. A key is generated first and used to sign a CSR. It is then joined
 * with the issued certificate, after checks that the certificate matches the key and chains to the
 * supplied CA. The resulting InstalledIdentity records the key reference, thumbprint and expiry,
 * which later calls use to find or delete the pair; deletion removes certificates before the key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorvoLio.Desktop.Core;

namespace NorvoLio.Desktop.Security;

/// <summary>
/// Device keys are persisted, non-exportable ECDSA P-256 CNG keys, in the TPM where one is
/// available. Certificates are kept with their key in CurrentUser\My.
/// </summary>
public sealed class WindowsDeviceKeyStore
{
    private static readonly CngProvider PlatformProvider = new("Microsoft Platform Crypto Provider");

    public DeviceKeyReference Generate()
    {
        // A random 32-hex-digit suffix makes each key name unique, so a new key never collides
        // with an existing identity's key.
        var name = "NorvoLio-Desktop-" + Guid.NewGuid().ToString("N");
        try
        {
            // The handle is closed at once; the key stays persisted under its name and is reopened
            // by name when needed.
            Create(name, PlatformProvider).Dispose();
            // The flag records which provider holds the key, because later opens and deletes must
            // use that same provider.
            return new DeviceKeyReference(name, true);
        }
        catch (CryptographicException)
        {
            // No usable TPM: the key goes to the software provider, still non-exportable.
            Create(name, CngProvider.MicrosoftSoftwareKeyStorageProvider).Dispose();
            return new DeviceKeyReference(name, false);
        }
    }

    public byte[] CreateCsr(DeviceKeyReference key, string displayName)
    {
        using var cngKey = Open(key);
        using var ecdsa = new ECDsaCng(cngKey);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(displayName);
        // The CSR carries only a common name and is signed with SHA-256 by the device key, whose
        // private part stays in the provider.
        return new CertificateRequest(subject.Build(), ecdsa, HashAlgorithmName.SHA256).CreateSigningRequest();
    }

    public InstalledIdentity InstallCertificate(DeviceKeyReference key, byte[] certificateDer, byte[] caCertificatePem)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
        using var authority = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(caCertificatePem));
        using var cngKey = Open(key);
        using var ecdsa = new ECDsaCng(cngKey);
        using (var publicKey = certificate.GetECDsaPublicKey())
        {
            // Comparing SubjectPublicKeyInfo bytes rejects a certificate that is not EC or that
            // was issued for a different key.
            if (publicKey is null ||
                !publicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(ecdsa.ExportSubjectPublicKeyInfo()))
            {
                throw new InvalidDataException("発行された証明書がこの端末の鍵と一致しません。");
            }
        }

        using (var chain = new X509Chain())
        {
            // Only the supplied CA is trusted as a root and revocation is not consulted, so a
            // certificate chaining to any other root fails.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(authority);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (!chain.Build(certificate))
            {
                throw new InvalidDataException("発行された証明書を管理CAで検証できません。");
            }
        }

        // The key is persisted, so the stored certificate keeps a link to it by name.
        using var withKey = certificate.CopyWithPrivateKey(ecdsa);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(withKey);
        // The certificate's NotAfter is in local time, so it is converted to UTC before being
        // wrapped.
        return new InstalledIdentity(key, certificate.Thumbprint, new DateTimeOffset(certificate.NotAfter.ToUniversalTime()));
    }

    public X509Certificate2 LoadCertificate(InstalledIdentity identity)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, identity.Thumbprint, false);
        // Only a copy holding a private key can serve for mTLS. The other matches are disposed,
        // since only the returned certificate goes to the caller.
        var certificate = found.FirstOrDefault(item => item.HasPrivateKey);
        foreach (var other in found.Where(item => !ReferenceEquals(item, certificate)))
        {
            other.Dispose();
        }

        // A missing certificate, or one without its key, fails here rather than later in the TLS
        // handshake.
        return certificate ?? throw new InvalidOperationException(
            "管理端末証明書または鍵が見つかりません。未完了の申請を破棄するか再登録してください。");
    }

    public void DeleteKey(DeviceKeyReference key)
    {
        var provider = Provider(key);
        // A missing key is not an error, so deletes can be repeated after a partial cleanup.
        if (CngKey.Exists(key.Name, provider))
        {
            using var cngKey = CngKey.Open(key.Name, provider);
            cngKey.Delete();
        }
    }

    public void DeleteIdentity(InstalledIdentity identity)
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // Every copy with that thumbprint is removed before the key.
            foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, identity.Thumbprint, false))
            {
                store.Remove(certificate);
                certificate.Dispose();
            }
        }

        DeleteKey(identity.Key);
    }

    private static CngKey Create(string name, CngProvider provider)
    {
        // ExportPolicy None keeps the private key non-exportable, and key usage is limited to
        // signing.
        return CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None
        });
    }

    private static CngKey Open(DeviceKeyReference key)
    {
        return CngKey.Open(key.Name, Provider(key));
    }

    private static CngProvider Provider(DeviceKeyReference key)
    {
        return key.HardwareBacked ? PlatformProvider : CngProvider.MicrosoftSoftwareKeyStorageProvider;
    }
}
