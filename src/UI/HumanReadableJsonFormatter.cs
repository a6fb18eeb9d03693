/*
 * Turns a JSON response into indented, Japanese-labelled plain text for display. Format parses the
 * text once and hands the root to RenderValue, which dispatches to RenderObject and RenderArray;
 * these recurse into each other with a growing depth that sets the indentation. Scalars go through
 * FormatScalar, which picks a number or string format from the property name handed down to it.
 * Labels, Values, IdentityKeys and Priority are read-only lookups shared by every call, so nothing
 * carries over between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace NorvoLio.Desktop.UI;

public static class HumanReadableJsonFormatter
{
    /// <summary>
    /// Exact-case key lookup; any name not listed here falls back to the title-cased form built in
    /// Label.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["nodes"] = "サーバー", ["node"] = "サーバー", ["node_id"] = "サーバー", ["node_certificate"] = "サーバー証明書",
            ["metrics"] = "システム情報", ["status"] = "状態詳細",
            ["state"] = "状態", ["uptime_seconds"] = "稼働時間", ["cpu_usage_percent"] = "CPU使用率",
            ["cpu_temperature_c"] = "CPU温度", ["memory_total_bytes"] = "メモリ総容量",
            ["memory_used_bytes"] = "メモリ使用量", ["disk_total_bytes"] = "ディスク総容量",
            ["disk_used_bytes"] = "ディスク使用量", ["load_average_1m"] = "ロードアベレージ（1分）",
            ["service"] = "サービス", ["services"] = "サービス", ["service_id"] = "サービス",
            ["active_state"] = "稼働状態", ["sub_state"] = "詳細状態", ["description"] = "説明",
            ["entries"] = "ログ", ["logs"] = "ログ", ["message"] = "メッセージ",
            ["enrollments"] = "登録申請", ["enrollment_id"] = "申請ID", ["enrollment_code"] = "登録コード",
            ["enrollment_code_id"] = "登録コードID", ["display_name"] = "端末名", ["requested_display_name"] = "申請端末名",
            ["platform"] = "OS種別", ["devices"] = "管理端末", ["device_id"] = "端末ID", ["certificates"] = "証明書",
            ["certificate_id"] = "証明書ID", ["serial"] = "シリアル番号", ["fingerprint"] = "フィンガープリント",
            ["certificate_fingerprint"] = "証明書フィンガープリント",
            ["public_key_fingerprint"] = "公開鍵フィンガープリント", ["operations"] = "操作", ["operation_id"] = "操作ID",
            ["action"] = "操作", ["target"] = "対象", ["target_node"] = "対象サーバー", ["target_resource"] = "対象リソース",
            ["result"] = "結果", ["error_code"] = "エラーコード", ["audit"] = "監査", ["events"] = "イベント",
            ["audit_id"] = "監査ID", ["actor_type"] = "実行者種別", ["actor_id"] = "実行者", ["source_ip"] = "接続元IP",
            ["request_id"] = "リクエストID", ["created_at"] = "作成日時", ["updated_at"] = "更新日時",
            ["timestamp"] = "日時", ["expires_at"] = "有効期限", ["issued_at"] = "発行日時",
            ["activated_at"] = "有効化日時", ["completed_at"] = "完了日時", ["last_seen_at"] = "最終接続日時",
            ["existing"] = "既存結果", ["count"] = "件数", ["limit"] = "表示上限", ["offset"] = "開始位置",
            ["details"] = "詳細", ["required"] = "必要", ["renewal_id"] = "更新ID",
            ["current_expires_at"] = "現在の有効期限", ["current_certificate_serial"] = "現在の証明書シリアル"
        };

    /// <summary>
    /// String values are matched ignoring case, so "Failed" and "FAILED" hit the same entry. Where
    /// two entries differ only by case, the later indexer assignment overwrites the earlier, and
    /// that value serves both casings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Values =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ONLINE"] = "オンライン", ["OFFLINE"] = "オフライン", ["UNKNOWN"] = "不明",
            ["DEGRADED"] = "一部異常", ["MIXED"] = "状態混在", ["ACTIVE"] = "有効",
            ["INACTIVE"] = "停止中", ["PENDING"] = "承認待ち", ["PENDING_ACTIVATION"] = "有効化待ち",
            ["APPROVED"] = "承認済み", ["CERT_ISSUED"] = "証明書発行済み", ["COMPLETED"] = "完了",
            ["DENIED"] = "拒否", ["EXPIRED"] = "期限切れ", ["FAILED"] = "失敗",
            ["SUCCEEDED"] = "成功", ["RUNNING"] = "実行中", ["QUEUED"] = "待機中",
            ["REVOKED"] = "失効済み", ["REVOCATION_PENDING"] = "失効処理中",
            ["RETIRING"] = "退役処理中", ["RETIRED"] = "退役済み",
            ["active"] = "稼働中", ["inactive"] = "停止中", ["running"] = "実行中",
            ["dead"] = "停止", ["failed"] = "失敗", ["windows"] = "Windows",
            ["android"] = "Android"
        };

    /// <summary>
    /// Order matters: RenderArray takes the first listed key whose value is a scalar. An item with
    /// both device_id and display_name is therefore headed by display_name.
    /// </summary>
    private static readonly string[] IdentityKeys =
    [
        "display_name", "requested_display_name", "node_id", "node", "service_id",
        "enrollment_id", "device_id", "operation_id", "action"
    ];

    public static string Format(string json)
    {
        // Whitespace-only input gets a fixed message instead of reaching the parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            return "結果は空です。";
        }

        try
        {
            // The document is disposed when this scope exits, so all rendering has to finish
            // inside this block.
            using var document = JsonDocument.Parse(json);
            var output = new StringBuilder();
            // The root has no property name, so a bare scalar root gets none of the name-based
            // number or date formatting.
            RenderValue(output, document.RootElement, null, 0, null);
            return output.ToString().Trim();
        }
        catch (JsonException)
        {
            // Malformed JSON yields a fixed message instead of an exception; only JsonException is
            // caught here.
            return "結果を読み取れませんでした。";
        }
    }

    /// <summary>
    /// Chooses object, array or scalar rendering. The key is only used for arrays and scalars, so
    /// their items can still be formatted by the parent's property name.
    /// </summary>
    private static void RenderValue(
        StringBuilder output,
        JsonElement value,
        string? key,
        int depth,
        ISet<string>? skippedKeys)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                RenderObject(output, value, depth, skippedKeys);
                break;
            case JsonValueKind.Array:
                RenderArray(output, value, key, depth);
                break;
            default:
                output.Append(FormatScalar(key, value));
                break;
        }
    }

    /// <summary>
    /// Writes one line per property, sorted by Priority and then by name. For example, state (0),
    /// cpu_x (50) and created_at (90) print in that order. No newline follows the last property, so
    /// the caller decides the spacing after it.
    /// </summary>
    private static void RenderObject(
        StringBuilder output,
        JsonElement value,
        int depth,
        ISet<string>? skippedKeys)
    {
        // skippedKeys removes the identity property that RenderArray already printed in the item
        // heading.
        var properties = value.EnumerateObject()
            .Where(property => skippedKeys?.Contains(property.Name) != true)
            .OrderBy(property => Priority(property.Name))
            .ThenBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();
        for (var index = 0; index < properties.Length; index++)
        {
            var property = properties[index];
            output.Append(Indent(depth)).Append(Label(property.Name));
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                output.AppendLine();
                // Nested objects get a fresh null skip set; only direct array items drop their
                // heading key.
                RenderObject(output, property.Value, depth + 1, null);
            }
            else if (property.Value.ValueKind == JsonValueKind.Array)
            {
                // A fingerprint stored as a byte array stays on the label line as hex instead of
                // becoming a bulleted list.
                if (IsByteFingerprint(property.Name, property.Value))
                {
                    output.Append(": ").Append(FormatFingerprint(property.Value));
                }
                else
                {
                    // Appends the item count to the label, and the items start on the next line
                    // one level deeper.
                    output.Append("（").Append(property.Value.GetArrayLength()).AppendLine("件）");
                    RenderArray(output, property.Value, property.Name, depth + 1);
                }
            }
            else
            {
                output.Append(": ").Append(FormatScalar(property.Name, property.Value));
            }

            if (index != properties.Length - 1)
            {
                output.AppendLine();
            }
        }
    }

    /// <summary>
    /// Lists array items with blank lines between them. Objects get a "●" heading, nested arrays
    /// get a numbered heading, and scalars get "・" bullets.
    /// </summary>
    private static void RenderArray(StringBuilder output, JsonElement value, string? key, int depth)
    {
        var items = value.EnumerateArray().ToArray();
        for (var index = 0; index < items.Length; index++)
        {
            var item = items[index];
            if (item.ValueKind == JsonValueKind.Object)
            {
                // The heading uses the first identity key found; without one it falls back to a
                // 1-based position such as "2件目".
                var identityKey = IdentityKeys.FirstOrDefault(candidate =>
                    item.TryGetProperty(candidate, out var candidateValue) && IsScalar(candidateValue));
                var heading = identityKey is null
                    ? $"{index + 1}件目"
                    : Label(identityKey) + ": " + FormatScalar(identityKey, item.GetProperty(identityKey));
                output.Append(Indent(depth)).Append("● ").AppendLine(heading);
                RenderObject(output, item, depth + 1,
                    identityKey is null ? null : new HashSet<string> { identityKey });
            }
            else if (item.ValueKind == JsonValueKind.Array)
            {
                output.Append(Indent(depth)).Append("● ").Append(index + 1).AppendLine("件目");
                // Passes the parent key down, so an array of arrays of *_bytes numbers still
                // formats each number as a size.
                RenderArray(output, item, key, depth + 1);
            }
            else
            {
                output.Append(Indent(depth)).Append("・ ").Append(FormatScalar(key, item));
            }

            if (index != items.Length - 1)
            {
                // Two line breaks leave a blank line between items but none after the last.
                output.AppendLine().AppendLine();
            }
        }
    }

    /// <summary>
    /// Null and undefined both become a dash, and booleans become Japanese yes/no words.
    /// </summary>
    private static string FormatScalar(string? key, JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => "—",
        JsonValueKind.True => "はい",
        JsonValueKind.False => "いいえ",
        JsonValueKind.Number => FormatNumber(key, value),
        JsonValueKind.String => FormatString(key, value.GetString() ?? string.Empty),
        _ => "—"
    };

    /// <summary>
    /// Suffix checks run in order and the first match wins; names ending in none of them use plain
    /// formatting.
    /// </summary>
    private static string FormatNumber(string? key, JsonElement value)
    {
        var number = value.GetDouble();
        if (key?.EndsWith("_bytes", StringComparison.Ordinal) == true)
        {
            return FormatBytes(number);
        }

        if (key?.EndsWith("_percent", StringComparison.Ordinal) == true)
        {
            return $"{number:0.0}%";
        }

        if (key?.EndsWith("_temperature_c", StringComparison.Ordinal) == true)
        {
            return $"{number:0.0} ℃";
        }

        if (key?.EndsWith("_seconds", StringComparison.Ordinal) == true)
        {
            return FormatDuration(number);
        }

        // Whole numbers print without decimals. TryGetInt64 keeps the exact digits of large
        // integers that a double would round, and JSON text such as 1.0 fails that call and falls
        // back to "0", printing "1". Fractions use two decimals: 3.14159 prints "3.14". Abs covers
        // negatives, where -2.5 % 1 is -0.5.
        return Math.Abs(number % 1) < double.Epsilon
            ? value.TryGetInt64(out var integer)
                ? integer.ToString(CultureInfo.InvariantCulture)
                : number.ToString("0", CultureInfo.InvariantCulture)
            : number.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatString(string? key, string value)
    {
        // Translation runs before the date check and ignores the key, so any string equal to a
        // listed value is replaced.
        if (Values.TryGetValue(value, out var translated))
        {
            return translated;
        }

        // Only keys ending in _at, or named timestamp, are tried as dates; strings that fail to
        // parse are shown unchanged.
        if ((key?.EndsWith("_at", StringComparison.Ordinal) == true || key == "timestamp")
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out var timestamp))
        {
            // Shown in the machine's local time zone.
            return timestamp.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.CurrentCulture);
        }

        return value;
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TiB, then restores the sign. For example 1536 gives
    /// "1.5 KiB" and 500 gives "500 B"; sizes past TiB stay in TiB with a larger number.
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        var value = Math.Abs(bytes);
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        if (bytes < 0)
        {
            value = -value;
        }

        return index == 0 ? $"{value:0} {units[index]}" : $"{value:0.0} {units[index]}";
    }

    private static string FormatDuration(double value)
    {
        // Negative or non-finite values skip unit splitting and print raw.
        if (!double.IsFinite(value) || value < 0)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Fractional seconds are dropped before splitting into units.
        var wholeSeconds = TimeSpan.FromSeconds(Math.Truncate(value));
        var parts = new List<string>();
        if (wholeSeconds.Days > 0)
        {
            parts.Add($"{wholeSeconds.Days}日");
        }

        // Once a larger unit is shown, the smaller units appear even when zero: 3605 gives "1時間 0分
        // 5秒", 90061 gives "1日 1時間 1分 1秒", and 45 gives just "45秒".
        if (wholeSeconds.Hours > 0 || wholeSeconds.Days > 0)
        {
            parts.Add($"{wholeSeconds.Hours}時間");
        }

        if (wholeSeconds.Minutes > 0 || wholeSeconds.Hours > 0 || wholeSeconds.Days > 0)
        {
            parts.Add($"{wholeSeconds.Minutes}分");
        }

        parts.Add($"{wholeSeconds.Seconds}秒");
        return string.Join(' ', parts);
    }

    /// <summary>
    /// True only for a non-empty array whose items are all integers from 0 to 255, under a key
    /// containing "fingerprint".
    /// </summary>
    private static bool IsByteFingerprint(string key, JsonElement value) =>
        key.Contains("fingerprint", StringComparison.Ordinal)
        && value.GetArrayLength() > 0
        && value.EnumerateArray().All(item =>
            item.ValueKind == JsonValueKind.Number && item.TryGetByte(out _));

    /// <summary>
    /// Each byte becomes two uppercase hex digits joined by colons; for example [10, 255] gives
    /// "0A:FF".
    /// </summary>
    private static string FormatFingerprint(JsonElement value) =>
        string.Join(':', value.EnumerateArray().Select(item =>
            item.GetByte().ToString("X2", CultureInfo.InvariantCulture)));

    private static bool IsScalar(JsonElement value) =>
        value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array);

    /// <summary>
    /// Unlisted keys are split on underscores and each word capitalised, so "disk_free" becomes
    /// "Disk Free".
    /// </summary>
    private static string Label(string key) => Labels.TryGetValue(key, out var label)
        ? label
        : string.Join(' ', key.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(TitleCase));

    private static string TitleCase(string value) => value.Length == 0
        ? value
        : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Lower values sort first: state fields, then identity fields, then nested sections, then
    /// everything else at 50, with timestamps near the end.
    /// </summary>
    private static int Priority(string key) => key switch
    {
        "state" or "active_state" or "sub_state" => 0,
        "display_name" or "node" or "node_id" or "service_id" or "requested_display_name" => 1,
        "metrics" or "service" or "status" => 2,
        "created_at" or "updated_at" or "expires_at" => 90,
        _ => 50
    };

    /// <summary>
    /// Two spaces per nesting level.
    /// </summary>
    private static string Indent(int depth) => new(' ', depth * 2);
}
