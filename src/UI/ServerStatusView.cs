/*
 * Immutable snapshot of one server for the status view; MetricsText joins the optional metric
 * values into two display lines.
 */
namespace NorvoLio.Desktop.UI;

public sealed record ServerStatusView(
    string Node,
    string Name,
    string State,
    string StatusText,
    bool IsOnline,
    double? CpuUsagePercent = null,
    double? CpuTemperatureC = null,
    double? MemoryUsagePercent = null,
    double? DiskUsagePercent = null)
{
    /// <summary>
    /// A missing metric shows as a dash, and values use one decimal in the current culture.
    /// </summary>
    public string MetricsText => $"CPU {Percent(CpuUsagePercent)} / 温度 {Temperature(CpuTemperatureC)}\n"
                                 + $"メモリ {Percent(MemoryUsagePercent)} / ディスク {Percent(DiskUsagePercent)}";

    private static string Percent(double? value) => value.HasValue ? $"{value:F1}%" : "—";

    private static string Temperature(double? value) => value.HasValue ? $"{value:F1}℃" : "—";
}
