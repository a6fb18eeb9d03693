/*
 * These tests cover WindowsUpdateManifestParser, which must reject unknown or repeated keys and a
 * wrong application id or signer, and UpdateService, which skips a check soon after one recorded
 * in its state file. Manifest builds a valid baseline that each test copies and alters one field
 * at a time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvoLio.Desktop.Update;

namespace NorvoLio.Desktop.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// The manifest supplies this fingerprint in lowercase, while the parsed record is expected to
    /// hold it in uppercase.
    /// </summary>
    private const string Signer = "BEB9CE6C18DB24C057FE6E4FE6376561FA88C5A0FE09AD82D2367243C9480957";

    private static JsonObject Manifest() => new()
    {
        ["schema_version"] = 1,
        ["application_id"] = "jp.solrovel.norvolio.desktop",
        ["version_code"] = 2,
        ["version_name"] = "1.1.0",
        ["package_sha256"] = new string('a', 64),
        ["package_size"] = 1024,
        ["signer_sha256"] = Signer.ToLowerInvariant(),
        ["published_at"] = "2026-12-01T00:00:00Z",
        ["release_notes"] = "修正"
    };

    [Fact]
    public void ParserAcceptsAValidManifest()
    {
        var manifest = WindowsUpdateManifestParser.Parse(Manifest().ToJsonString());

        // Hex digests come back uppercase, and schema_version and application_id are not part of
        // the resulting record.
        Assert.Equal(new WindowsUpdateManifest(2, "1.1.0", new string('A', 64), 1024, Signer,
            DateTimeOffset.Parse("2026-12-01T00:00:00Z"), "修正"), manifest);
    }

    [Fact]
    public void ParserRefusesUnknownRepeatedAndWrongValues()
    {
        var unknown = Manifest();
        unknown["download_url"] = "https://other.example/x.exe";
        var wrongApplication = Manifest();
        wrongApplication["application_id"] = "jp.example.other";
        var wrongSigner = Manifest();
        wrongSigner["signer_sha256"] = new string('B', 64);
        // Built by string replacement because a JsonObject cannot hold the same key twice.
        var repeated = Manifest().ToJsonString().Replace("\"version_code\":2", "\"version_code\":2,\"version_code\":3");

        foreach (var json in new[] { unknown.ToJsonString(), repeated, wrongApplication.ToJsonString(), wrongSigner.ToJsonString() })
        {
            Assert.Throws<InvalidDataException>(() => WindowsUpdateManifestParser.Parse(json));
        }
    }

    [Fact]
    public async Task CheckIsSkippedRightAfterARecordedCheck()
    {
        using var folder = new TempFolder();
        var stateFile = folder.File("update-state.json");
        // A check recorded five minutes earlier makes CheckAsync(false) return Skipped with no
        // manifest.
        File.WriteAllText(stateFile, JsonSerializer.Serialize(new { LastCheckedAt = DateTimeOffset.UtcNow.AddMinutes(-5) }));

        var result = await new UpdateService(stateFile, folder.File("updates")).CheckAsync(false);

        Assert.Equal(UpdateCheckState.Skipped, result.State);
        Assert.Null(result.Manifest);
    }
}
