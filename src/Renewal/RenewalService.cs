/*
 * Renews the device's mTLS identity once it is near expiry. It makes a fresh key, sends a CSR over
 * the current identity, installs and verifies the issued certificate, and proves the new identity
 * with a second call. Only then does it swap the stored identity and delete the old one. Any
 * failure removes the new key or identity and leaves the old one active.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Enrollment;
using NorvoLio.Desktop.Network;
using NorvoLio.Desktop.Security;

namespace NorvoLio.Desktop.Renewal;

public enum RenewalOutcome
{
    NotRegistered,
    NotDue,
    Completed
}

public sealed class RenewalService
{
    private static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);

    private readonly StateStore stateStore;
    private readonly WindowsDeviceKeyStore keyStore;

    public RenewalService(StateStore stateStore, WindowsDeviceKeyStore keyStore)
    {
        this.stateStore = stateStore;
        this.keyStore = keyStore;
    }

    /// <summary>
    /// Renews within 30 days of NotAfter. The new identity becomes active only after an mTLS
    /// request with it succeeds; until then the old identity stays, and any failure removes the
    /// new key or identity.
    /// </summary>
    public async Task<RenewalOutcome> RunIfDueAsync()
    {
        var state = stateStore.Load();
        if (state.ActiveIdentity is not { } current)
        {
            return RenewalOutcome.NotRegistered;
        }

        // Example: a NotAfter 31 days away is outside the 30-day window and returns NotDue. At 29
        // days away, or for an expired identity whose difference is negative, renewal goes ahead.
        if (current.NotAfter - DateTimeOffset.UtcNow > RenewalWindow)
        {
            return RenewalOutcome.NotDue;
        }

        var endpoint = ServerEndpoint.Parse(state.ServerOrigin
            ?? throw new InvalidOperationException("接続先のMAINが保存されていません。"));
        // The new key exists from here on, so everything after it sits inside the try that deletes
        // it on failure.
        var key = keyStore.Generate();
        InstalledIdentity? renewed = null;
        try
        {
            string reply;
            var certificate = keyStore.LoadCertificate(current);
            using (var client = new ApiClient(endpoint, certificate))
            {
                var body = JsonSerializer.Serialize(new
                {
                    csr_der = Convert.ToBase64String(
                        keyStore.CreateCsr(key, certificate.GetNameInfo(X509NameType.SimpleName, false)))
                });
                reply = (await client.PostAsync("/api/v1/devices/self/renewals", body, new Dictionary<string, string>
                {
                    ["Idempotency-Key"] = Guid.NewGuid().ToString()
                }).ConfigureAwait(false)).Body;
            }

            using (var document = JsonDocument.Parse(reply))
            {
                var root = document.RootElement;
                renewed = keyStore.InstallCertificate(
                    key,
                    Convert.FromBase64String(EnrollmentCoordinator.RequiredString(root, "certificate_der")),
                    Convert.FromBase64String(EnrollmentCoordinator.RequiredString(root, "ca_certificate_pem")));
            }

            using (var client = new ApiClient(endpoint, keyStore.LoadCertificate(renewed)))
            {
                // Only success matters here: a non-2xx reply or a TLS failure throws and rolls
                // back the new identity.
                _ = await client.GetAsync("/api/v1/nodes").ConfigureAwait(false);
            }

            // State is reloaded just before saving, so changes saved elsewhere during the network
            // calls are kept and only the identity is replaced.
            state = stateStore.Load();
            state.ActiveIdentity = renewed;
            stateStore.Save(state);
        }
        catch
        {
            // Once the certificate is installed, it and its key are removed together; before that,
            // only the key exists.
            if (renewed is not null)
            {
                keyStore.DeleteIdentity(renewed);
            }
            else
            {
                keyStore.DeleteKey(key);
            }

            throw;
        }

        // The old identity is deleted only after the new one is saved, so if this deletion throws,
        // the renewal has already taken effect.
        keyStore.DeleteIdentity(current);
        return RenewalOutcome.Completed;
    }
}
