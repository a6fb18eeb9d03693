/*
 * Turns a JSON performance-history payload into an immutable MetricHistoryView and throws
 * InvalidDataException instead of returning partial data. Parse checks the root fields first, then
 * walks the samples in order. Each metric block goes through Statistics, which uses OptionalNumber
 * for range checks. The Required helpers throw when a property is missing or has the wrong JSON
 * kind. The two lookup sets are static and shared by every call.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace NorvoLio.Desktop.UI;

/// <summary>
/// A metric's statistics are null when the payload omits that block or sends null. Samples lie
/// inside [From, To) in strictly rising timestamp order.
/// </summary>
public sealed record MetricHistoryView(
    string Node,
    string Range,
    DateTimeOffset From,
    DateTimeOffset To,
    long StepSeconds,
    MetricStatisticsView? CpuUsage,
    MetricStatisticsView? CpuTemperature,
    MetricStatisticsView? MemoryUsage,
    MetricStatisticsView? DiskUsage,
    IReadOnlyList<MetricBucketView> Samples);

public static class MetricHistoryModels
{
    public static MetricHistoryView Parse(string json)
    {
        // Syntax errors and nesting deeper than 16 are rejected by the parser itself. That raises
        // JsonException rather than InvalidDataException, so callers see both exception types.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 16
        });

        var root = document.RootElement;
        string node = RequiredText(root, "node_id");
        string range = RequiredText(root, "range");
        // Ordinal comparison is case-sensitive, so "Main" or "1H" is rejected.
        if (!Nodes.Contains(node) || !Ranges.Contains(range))
        {
            throw new InvalidDataException("性能履歴の対象または期間が不正です。");
        }

        DateTimeOffset from = Timestamp(root, "from");
        DateTimeOffset to = Timestamp(root, "to");
        // From must be strictly earlier than To, so an empty window with from equal to to fails.
        if (from >= to)
        {
            throw new InvalidDataException("性能履歴の期間が不正です。");
        }

        long stepSeconds = RequiredInteger(root, "step_seconds");
        // Both bounds are inclusive: 60 seconds up to one day.
        if (stepSeconds < 60 || stepSeconds > 86_400)
        {
            throw new InvalidDataException("性能履歴の間隔が不正です。");
        }

        var summary = RequiredObject(root, "summary");
        var rawSamples = RequiredArray(root, "samples");
        // The sample count is capped before any sample is parsed, so an oversized array is
        // rejected without per-sample work.
        if (rawSamples.GetArrayLength() > 366)
        {
            throw new InvalidDataException("性能履歴の点数が上限を超えています。");
        }

        var samples = new List<MetricBucketView>(rawSamples.GetArrayLength());
        DateTimeOffset? previous = null;
        foreach (var rawSample in rawSamples.EnumerateArray())
        {
            DateTimeOffset timestamp = Timestamp(rawSample, "timestamp");
            // Because && binds tighter than ||, the ordering test only runs once previous is set.
            // With from 10:00 and to 11:00, a sample at 11:00 fails, and so does a repeat of the
            // previous timestamp.
            if (timestamp < from || timestamp >= to || previous is not null && timestamp <= previous.Value)
            {
                throw new InvalidDataException("性能履歴の時刻が範囲外または順不同です。");
            }
            previous = timestamp;

            // State only has to be non-blank text. Its value is not checked.
            samples.Add(new (
                timestamp,
                RequiredText(rawSample, "state"),
                Statistics(rawSample, "cpu_usage_percent", 0, 100),
                Statistics(rawSample, "cpu_temperature_c", -40, 200),
                Statistics(rawSample, "memory_usage_percent", 0, 100),
                Statistics(rawSample, "disk_usage_percent", 0, 100)));
        }

        return new (
            node,
            range,
            from,
            to,
            stepSeconds,
            Statistics(summary, "cpu_usage_percent", 0, 100),
            Statistics(summary, "cpu_temperature_c", -40, 200),
            Statistics(summary, "memory_usage_percent", 0, 100),
            Statistics(summary, "disk_usage_percent", 0, 100),
            samples);
    }

    /// <summary>
    /// With count 0, min, avg and max may be absent. With count above 0, all three are required and
    /// must satisfy min ≤ avg ≤ max; for example, min 10, avg 40, max 30 is rejected. Latest is
    /// always optional.
    /// </summary>
    private static MetricStatisticsView? Statistics(
        JsonElement parent,
        string name,
        double lower,
        double upper)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(name + "の集計形式が不正です。");
        }

        long count = RequiredInteger(element, "count");
        if (count < 0)
        {
            throw new InvalidDataException(name + "の件数が不正です。");
        }

        double? latest = OptionalNumber(element, "latest", lower, upper);
        double? minimum = OptionalNumber(element, "min", lower, upper);
        double? average = OptionalNumber(element, "avg", lower, upper);
        double? maximum = OptionalNumber(element, "max", lower, upper);
        if (count > 0 && (minimum is null || average is null || maximum is null ||
            minimum > average || average > maximum))
        {
            throw new InvalidDataException(name + "の集計値が不正です。");
        }

        return new (latest, minimum, average, maximum, count);
    }

    private static double? OptionalNumber(
        JsonElement parent,
        string name,
        double lower,
        double upper)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Bounds are inclusive, so a percentage of 100 passes and 100.5 fails. Temperature uses
        // -40 to 200.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out double value) || !double.IsFinite(value) || value < lower || value > upper)
        {
            throw new InvalidDataException(name + "の値が範囲外です。");
        }
        return value;
    }

    private static JsonElement RequiredObject(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(name + "がありません。");
        }
        return element;
    }

    private static JsonElement RequiredArray(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(name + "がありません。");
        }
        return element;
    }

    private static string RequiredText(JsonElement parent, string name)
    {
        // Blank or whitespace-only strings count as missing.
        if (!parent.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(element.GetString()))
        {
            throw new InvalidDataException(name + "がありません。");
        }
        return element.GetString()!;
    }

    private static long RequiredInteger(JsonElement parent, string name)
    {
        // TryGetInt64 fails for fractions such as 60.5 and for numbers beyond the long range, so
        // both are rejected.
        if (!parent.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out long value))
        {
            throw new InvalidDataException(name + "が不正です。");
        }
        return value;
    }

    private static DateTimeOffset Timestamp(JsonElement parent, string name)
    {
        // Only UTC text with a literal Z is accepted, either to the second or with up to seven
        // fractional digits. An offset such as +09:00 fails to parse. The styles keep the result
        // at offset zero.
        if (!DateTimeOffset.TryParseExact(
            RequiredText(parent, name),
            ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTimeOffset value))
        {
            throw new InvalidDataException(name + "が不正です。");
        }
        return value;
    }

    /// <summary>
    /// Fixed allow-lists checked by Parse. Any other node or range value is rejected.
    /// </summary>
    private static readonly HashSet<string> Nodes = new (StringComparer.Ordinal) { "main", "vpn" };
    private static readonly HashSet<string> Ranges = new (StringComparer.Ordinal)
    {
        "1h", "24h", "7d", "30d", "1y"
    };
}
