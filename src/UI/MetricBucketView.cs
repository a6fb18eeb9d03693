/*
 * Holds per-bucket display data: a timestamp, a state string and optional statistics for four
 * metrics. Each statistics set formats as one labelled line, and any missing value shows as a
 * dash.
 */
using System;

namespace NorvoLio.Desktop.UI;

/// <summary>
/// 表示単位の集計済み統計値です。
/// </summary>
public sealed record MetricStatisticsView(
    double? Latest,
    double? Minimum,
    double? Average,
    double? Maximum,
    long Count)
{
    /// <summary>
    /// 単位付き文字列を取得します。
    /// </summary>
    public string Format(string unit)
        => $"現在 {Value(Latest, unit)} / 最小 {Value(Minimum, unit)} / 平均 {Value(Average, unit)} / 最大 {Value(Maximum, unit)}";

    /// <summary>
    /// Formats with one decimal place in the current culture and appends the unit directly, so
    /// 42.26 with "%" becomes "42.3%" in a culture that uses a period as the decimal mark.
    /// </summary>
    private static string Value(double? value, string unit)
        => value is null ? "—" : $"{value.Value.ToString("F1", System.Globalization.CultureInfo.CurrentCulture)}{unit}";
}

/// <summary>
/// 表示単位の集計値です。
/// </summary>
public sealed record MetricBucketView(
    DateTimeOffset Timestamp,
    string State,
    MetricStatisticsView? CpuUsage,
    MetricStatisticsView? CpuTemperature,
    MetricStatisticsView? MemoryUsage,
    MetricStatisticsView? DiskUsage);
