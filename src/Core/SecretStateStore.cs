/*
 * Persists in-progress enrollment data, meaning a pending request draft and an enrollment session,
 * as JSON encrypted for the current Windows user. Load reads the whole state back and Save
 * rewrites it whole.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorvoLio.Desktop.Core;

/// <summary>
/// Keeps the request body and its idempotency key together, so a later send can repeat exactly the
/// same request.
/// </summary>
public sealed record EnrollmentDraft(
    string ServerOrigin,
    string DisplayName,
    DeviceKeyReference Key,
    string IdempotencyKey,
    string RequestBody,
    string EnrollmentCode);

public sealed record EnrollmentSession(
    string ServerOrigin,
    string DisplayName,
    DeviceKeyReference Key,
    string EnrollmentId,
    string EnrollmentToken)
{
    public string? CertificateThumbprint { get; init; }

    public DateTimeOffset? CertificateNotAfter { get; init; }
}

public sealed class SecretState
{
    public EnrollmentDraft? EnrollmentDraft { get; set; }

    public EnrollmentSession? EnrollmentSession { get; set; }
}

/// <summary>
/// The enrollment code and token are secrets, so the file is protected with DPAPI for the current
/// Windows user.
/// </summary>
public sealed class SecretStateStore
{
    private readonly string path;

    public SecretStateStore(string path)
    {
        this.path = path;
    }

    public SecretState Load()
    {
        if (!File.Exists(path))
        {
            return new SecretState();
        }

        // Null entropy with CurrentUser scope means only this Windows user can decrypt, so a file
        // from another user or a damaged file throws here. A JSON null yields an empty state.
        var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<SecretState>(json) ?? new SecretState();
    }

    public void Save(SecretState state)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        AtomicFile.WriteAllBytes(path, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }
}
