/*
 * Checks a JSON Windows update manifest and converts it into a WindowsUpdateManifest, throwing
 * InvalidDataException on any deviation. Parse checks structure first, then the schema and
 * application ID, then each value. The Required helpers enforce JSON types before any value is
 * used.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorvoLio.Desktop.Update;

public static partial class WindowsUpdateManifestParser
{
    /// <summary>
    /// The manifest must contain exactly these names: unknown ones are rejected here, and missing
    /// ones are caught by the count check below.
    /// </summary>
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "schema_version", "application_id", "version_code", "version_name", "package_sha256",
        "package_size", "signer_sha256", "published_at", "release_notes"
    };

    public static WindowsUpdateManifest Parse(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // Nesting deeper than 8 levels makes the parser throw before any checks run.
        using var parsed = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("更新情報の形式が正しくありません。");
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // HashSet.Add returns false on a repeated name, so duplicate properties are rejected
            // as well as unknown ones.
            if (!AllowedProperties.Contains(property.Name) || !names.Add(property.Name))
            {
                throw new InvalidDataException("更新情報に不明または重複した項目があります。");
            }
        }

        // Since every name seen is allowed and distinct, an equal count means all required
        // properties are present.
        if (names.Count != AllowedProperties.Count
            || RequiredInt64(root, "schema_version") != 1
            || RequiredString(root, "application_id") != "jp.solrovel.norvolio.desktop")
        {
            throw new InvalidDataException("更新情報のschemaまたはApplication IDが正しくありません。");
        }

        var versionCode = RequiredInt64(root, "version_code");
        var versionName = RequiredString(root, "version_name");
        // Both hashes are upper-cased, so lowercase hex passes the uppercase-only pattern and the
        // exact signer comparison.
        var packageSha256 = RequiredString(root, "package_sha256").ToUpperInvariant();
        var packageSize = RequiredInt64(root, "package_size");
        var signerSha256 = RequiredString(root, "signer_sha256").ToUpperInvariant();
        var releaseNotes = RequiredString(root, "release_notes");
        // Any single failed check rejects the whole manifest; published_at is parsed with the
        // current culture's rules.
        if (versionCode <= 0
            || !VersionNamePattern().IsMatch(versionName)
            || !Sha256Pattern().IsMatch(packageSha256)
            || packageSize <= 0
            || packageSize > 536870912L
            || !string.Equals(signerSha256, "BEB9CE6C18DB24C057FE6E4FE6376561FA88C5A0FE09AD82D2367243C9480957", StringComparison.Ordinal)
            || releaseNotes.Length > 1000
            || !DateTimeOffset.TryParse(RequiredString(root, "published_at"), out var publishedAt))
        {
            throw new InvalidDataException("更新情報の値が正しくありません。");
        }

        return new WindowsUpdateManifest(
            versionCode, versionName, packageSha256, packageSize, signerSha256, publishedAt, releaseNotes);
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException($"更新情報の{name}が正しくありません。");
        }

        return result;
    }

    /// <summary>
    /// A present but non-string value, including null, is rejected.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"更新情報の{name}が正しくありません。");
        }

        return value.GetString() ?? throw new InvalidDataException($"更新情報の{name}が正しくありません。");
    }

    [GeneratedRegex("^[0-9]+\\.[0-9]+\\.[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionNamePattern();

    [GeneratedRegex("^[0-9A-F]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
}
