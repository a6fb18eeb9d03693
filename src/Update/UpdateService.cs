/*
 * Checks a fixed server for a newer Windows build at most once a day unless forced, and installs
 * one by downloading, verifying and launching the installer. A check fetches and parses the
 * manifest, records the check time, and reports Available only for a higher version code. The
 * caller then passes that manifest to LaunchUpdateAsync, which runs the size, hash and signature
 * checks in that order.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Network;
using NorvoLio.UpdateSecurity;

namespace NorvoLio.Desktop.Update;

public sealed record WindowsUpdateManifest(
    long VersionCode,
    string VersionName,
    string PackageSha256,
    long PackageSize,
    string SignerSha256,
    DateTimeOffset PublishedAt,
    string ReleaseNotes);

public enum UpdateCheckState
{
    Skipped,
    UpToDate,
    Available
}

public sealed record UpdateCheckResult(UpdateCheckState State, WindowsUpdateManifest? Manifest);

public sealed class UpdateService
{
    /// <summary>
    /// The version code of this build, Version 1.0.0 in the project file.
    /// </summary>
    public const long CurrentVersionCode = 1;

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly string stateFile;
    private readonly string updateDirectory;

    public UpdateService(string stateFile, string updateDirectory)
    {
        this.stateFile = stateFile;
        this.updateDirectory = updateDirectory;
    }

    public async Task<UpdateCheckResult> CheckAsync(bool force)
    {
        // Example: a check recorded 10 hours ago returns Skipped with no request, while at 25
        // hours, or with force, the server is asked again. A missing state file counts as never
        // checked.
        if (!force && LastCheckedAt() is { } last && DateTimeOffset.UtcNow - last < CheckInterval)
        {
            return new UpdateCheckResult(UpdateCheckState.Skipped, null);
        }

        // No client certificate: unregistered installs check for updates too.
        using var client = new ApiClient(ServerEndpoint.FixedMain());
        var response = await client.GetAsync("/updates/windows/manifest.json").ConfigureAwait(false);
        var manifest = WindowsUpdateManifestParser.Parse(response.Body);
        // The check time is written only after the fetch and parse succeed, so a failed check is
        // retried on the next call.
        AtomicFile.WriteAllBytes(stateFile, JsonSerializer.SerializeToUtf8Bytes(new UpdateState(DateTimeOffset.UtcNow)));
        // An equal or lower version counts as up to date, and no manifest is returned with it.
        return manifest.VersionCode > CurrentVersionCode
            ? new UpdateCheckResult(UpdateCheckState.Available, manifest)
            : new UpdateCheckResult(UpdateCheckState.UpToDate, null);
    }

    /// <summary>
    /// Downloads the installer, checks its size, SHA-256 and Authenticode signer against the
    /// manifest, then starts it. A file that fails any check is deleted.
    /// </summary>
    public async Task LaunchUpdateAsync(WindowsUpdateManifest manifest)
    {
        Directory.CreateDirectory(updateDirectory);
        // The file name comes from the manifest version, and FileMode.Create below overwrites an
        // earlier download of the same version.
        var path = Path.Combine(updateDirectory, $"NorvoLio.Desktop-{manifest.VersionName}.exe");
        try
        {
            using (var client = new ApiClient(ServerEndpoint.FixedMain()))
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await client.DownloadAsync($"/updates/windows/NorvoLio.Desktop-{manifest.VersionName}.exe",
                    file, manifest.PackageSize).ConfigureAwait(false);
            }

            // The download only caps the size from above; this exact comparison also catches a
            // short file.
            if (new FileInfo(path).Length != manifest.PackageSize)
            {
                throw new InvalidDataException("更新ファイルのサイズが更新情報と一致しません。");
            }

            string hash;
            await using (var file = File.OpenRead(path))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false));
            }

            // ToHexString produces uppercase hex and the comparison is ordinal, so the manifest
            // hash matches only in that exact form.
            if (!string.Equals(hash, manifest.PackageSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("更新ファイルのハッシュが更新情報と一致しません。");
            }

            // The signature is checked last, after the size and hash already match the manifest.
            AuthenticodeSignature.Verify(path, manifest.SignerSha256);
        }
        catch
        {
            // Any failure, including a partial download, removes the file before rethrowing;
            // Delete does nothing when the file is absent.
            File.Delete(path);
            throw;
        }

        // Shell execute starts the verified installer as its own process, and this method returns
        // without waiting for it.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private DateTimeOffset? LastCheckedAt()
    {
        if (!File.Exists(stateFile))
        {
            return null;
        }

        // A JSON null in the state file also counts as never checked.
        return JsonSerializer.Deserialize<UpdateState>(File.ReadAllBytes(stateFile))?.LastCheckedAt;
    }

    private sealed record UpdateState(DateTimeOffset LastCheckedAt);
}
