using System.IO;
using System.Text.Json;

namespace NorvoLio.Desktop.Core;

/// <summary>
/// A CNG key by name. HardwareBacked tells which provider holds it: the TPM or the software
/// key storage provider.
/// </summary>
public sealed record DeviceKeyReference(string Name, bool HardwareBacked);

public sealed record InstalledIdentity(DeviceKeyReference Key, string Thumbprint, DateTimeOffset NotAfter);

/// <summary>
/// A mutation whose outcome is unknown. It is resent with the same Idempotency-Key until the
/// server answers.
/// </summary>
public sealed record PendingMutation(string Path, string Body, string IdempotencyKey);

public sealed class DesktopState
{
    public string? ServerOrigin { get; set; }

    public InstalledIdentity? ActiveIdentity { get; set; }

    public PendingMutation? PendingMutation { get; set; }
}

public sealed class StateStore
{
    private readonly string path;

    public StateStore(string path)
    {
        this.path = path;
    }

    public DesktopState Load()
    {
        if (!File.Exists(path))
        {
            return new DesktopState();
        }

        return JsonSerializer.Deserialize<DesktopState>(File.ReadAllBytes(path)) ?? new DesktopState();
    }

    public void Save(DesktopState state)
    {
        AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(state));
    }
}
