/*
 * Turns control API JSON into view records for the desktop UI: two server cards, service rows with
 * their allowed actions, and enrollment and device lists. Each public Parse method opens a
 * JsonDocument and reads fields through small helpers that give null, an empty sequence or "—"
 * when a field is missing or has the wrong JSON kind. State codes are shown through
 * TranslateState, which maps known codes to Japanese labels. ParseServices merges two payloads
 * against a fixed catalog, so its rows keep the same set and order on every call.
 */
using System.Globalization; using System.Text; using System.Text.Json; using NorvoLio.Desktop.Network; namespace NorvoLio.Desktop.UI;

public static class ManagementModels {
    /// <summary>
    /// Fixes which service rows appear and in what order. Services the API reports but this table
    /// lacks are dropped, and listed services the API omits show as UNKNOWN.
    /// </summary>
    private static readonly (string Node, string Service, string DisplayName)[] ServiceCatalog = {
        ("main", "apache", "Apache"), ("main", "ssh", "SSH"), ("main", "gatekeeper", "Gatekeeper"),
        ("main", "mysql", "MySQL"), ("main", "norvolio", "NorvoLio"), ("main", "ddns", "DDNS"), ("vpn", "vpn", "SoftEther VPN") };
    /// <summary>
    /// ActiveState and SubState are empty strings, not null, when absent, so Healthy and
    /// ServiceStatusText can compare them directly.
    /// </summary>
    private sealed record ParsedService(string State, string ActiveState, string SubState);
    /// <summary>
    /// Node ids are matched case-insensitively, and a repeated id overwrites the earlier entry.
    /// Metrics come from a top-level "metrics" object or else from status.metrics. State is taken
    /// from metrics, then status, then "UNKNOWN". Only "main" and "vpn" are returned, in that
    /// order, and a missing node gets an offline placeholder. Other node ids are parsed but
    /// discarded. Memory 2e9 used of 8e9 total gives 25.
    /// </summary>
    public static IReadOnlyList<ServerStatusView> ParseServers(string json) { using var document = JsonDocument.Parse(json); var parsed = new Dictionary<string, ServerStatusView>(StringComparer.OrdinalIgnoreCase); foreach (var item in Array(document.RootElement, "nodes")) { var node = Text(item, "node_id"); if (string.IsNullOrEmpty(node)) continue; var status = Object(item, "status"); var metrics = Object(item, "metrics") ?? (status is { } value ? Object(value, "metrics") : null); var state = (metrics is { } m ? Text(m, "state") : null) ?? (status is { } s ? Text(s, "state") : null) ?? "UNKNOWN"; var memUsed = metrics is { } memoryUsedMetrics ? Number(memoryUsedMetrics, "memory_used_bytes") : null; var memTotal = metrics is { } memoryTotalMetrics ? Number(memoryTotalMetrics, "memory_total_bytes") : null; var diskUsed = metrics is { } diskUsedMetrics ? Number(diskUsedMetrics, "disk_used_bytes") : null; var diskTotal = metrics is { } diskTotalMetrics ? Number(diskTotalMetrics, "disk_total_bytes") : null; parsed[node] = new(node, node.Equals("main", StringComparison.OrdinalIgnoreCase) ? "MAINサーバー" : "VPNサーバー", state, TranslateState(state), state.Equals("ONLINE", StringComparison.OrdinalIgnoreCase), metrics is { } cpuUsageMetrics ? Number(cpuUsageMetrics, "cpu_usage_percent") : null, metrics is { } cpuTemperatureMetrics ? Number(cpuTemperatureMetrics, "cpu_temperature_c") : null, Percentage(memUsed, memTotal), Percentage(diskUsed, diskTotal)); } return new[] { parsed.GetValueOrDefault("main") ?? UnknownServer("main", "MAINサーバー"), parsed.GetValueOrDefault("vpn") ?? UnknownServer("vpn", "VPNサーバー") }; }
    /// <summary>
    /// Tuple keys compare strings ordinally, so a service_id must match the catalog's casing
    /// exactly. The node is part of the key, so the two payloads cannot overwrite each other.
    /// </summary>
    public static IReadOnlyList<ServiceStatusView> ParseServices(string mainJson, string vpnJson) { var states = new Dictionary<(string Node, string Service), ParsedService>(); ReadServices(mainJson, "main", states); ReadServices(vpnJson, "vpn", states); return ServiceCatalog.Select(item => { states.TryGetValue((item.Node, item.Service), out var status); status ??= new ParsedService("UNKNOWN", string.Empty, string.Empty); return new ServiceStatusView(item.Node, item.Service, item.DisplayName, ServiceStatusText(status), Healthy(status), Actions(item.Node, item.Service)); }).ToArray(); }
    /// <summary>
    /// The name falls back from requested_display_name to display_name, then to "名称なし". Only
    /// PENDING entries are flagged as actionable. Terminal states are flagged as archived.
    /// </summary>
    public static IReadOnlyList<EnrollmentListItem> ParseEnrollments(string json) { using var document = JsonDocument.Parse(json); return Array(document.RootElement, "enrollments").Select(item => { var state = Text(item, "state") ?? "UNKNOWN"; return new EnrollmentListItem(Text(item, "enrollment_id") ?? string.Empty, Text(item, "requested_display_name") ?? Text(item, "display_name") ?? "名称なし", Text(item, "platform") ?? "不明", state, TranslateState(state), Timestamp(item, "created_at"), Timestamp(item, "expires_at"), state.Equals("PENDING", StringComparison.OrdinalIgnoreCase), IsArchivedEnrollment(state)); }).ToArray(); }
    public static IReadOnlyList<DeviceListItem> ParseDevices(string json) { using var document = JsonDocument.Parse(json); return Array(document.RootElement, "devices").Select(item => { var state = Text(item, "state") ?? "UNKNOWN"; return new DeviceListItem(Text(item, "device_id") ?? string.Empty, Text(item, "display_name") ?? "名称なし", Text(item, "platform") ?? "不明", state, TranslateState(state), Timestamp(item, "created_at"), Timestamp(item, "last_seen_at"), state.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase), state.Equals("REVOKED", StringComparison.OrdinalIgnoreCase)); }).ToArray(); }
    /// <summary>
    /// These four states mark an enrollment as finished.
    /// </summary>
    private static bool IsArchivedEnrollment(string state) => state.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase) || state.Equals("DENIED", StringComparison.OrdinalIgnoreCase) || state.Equals("EXPIRED", StringComparison.OrdinalIgnoreCase) || state.Equals("FAILED", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matching ignores case through ToUpperInvariant. An empty string maps to 不明. An unrecognised
    /// code comes back unchanged, with its original casing.
    /// </summary>
    public static string TranslateState(string value) => value.ToUpperInvariant() switch { "ONLINE" => "オンライン", "OFFLINE" => "オフライン", "ACTIVE" => "稼働中", "INACTIVE" => "停止中", "RUNNING" => "実行中", "WAITING" => "待機中", "ACTIVATING" => "起動中", "DEACTIVATING" => "停止処理中", "DEGRADED" => "一部稼働", "MIXED" => "状態混在", "PENDING" => "承認待ち", "APPROVED" => "承認済み", "CERT_ISSUED" => "証明書発行済み", "COMPLETED" => "完了", "DENIED" => "拒否済み", "EXPIRED" => "期限切れ", "FAILED" => "失敗", "REVOKED" => "失効済み", "REVOCATION_PENDING" => "失効処理中", "DEAD" => "停止", "UNKNOWN" or "" => "不明", _ => value };
    /// <summary>
    /// Placeholder for a node absent from the payload. It is not online and carries no metrics.
    /// </summary>
    private static ServerStatusView UnknownServer(string node, string name) => new(node, name, "UNKNOWN", TranslateState("UNKNOWN"), false, null, null, null, null);
    /// <summary>
    /// Entries without a service_id are skipped. A repeated id keeps the last entry read.
    /// </summary>
    private static void ReadServices(string json, string node, IDictionary<(string Node, string Service), ParsedService> destination) { using var document = JsonDocument.Parse(json); foreach (var item in Array(document.RootElement, "services")) { var service = Text(item, "service_id"); if (string.IsNullOrEmpty(service)) continue; destination[(node, service)] = new(Text(item, "state") ?? "UNKNOWN", Text(item, "active_state") ?? string.Empty, Text(item, "sub_state") ?? string.Empty); } }
    /// <summary>
    /// DDNS on main gets a single update action that has no allowed-action entry and carries the
    /// "ddns-update" key instead. Every other service gets the entries of
    /// ControlApiClient.AllowedServiceActions whose node and service match exactly.
    /// </summary>
    private static IReadOnlyList<ServiceActionView> Actions(string node, string service) { if (node == "main" && service == "ddns") return new[] { new ServiceActionView("今すぐ更新", null, "ddns-update") }; return ControlApiClient.AllowedServiceActions.Where(action => action.Node == node && action.Service == service).Select(action => new ServiceActionView(ActionLabel(action.Action), action, null)).ToArray(); }
    private static string ActionLabel(string action) => action switch { "start" => "開始", "stop" => "停止", "restart" => "再起動", _ => action };
    /// <summary>
    /// Details that translate to the same label as the primary state are dropped, as are
    /// duplicates. State "ACTIVE", ActiveState "active" and SubState "running" give 稼働中, 稼働中 and
    /// 実行中, so the result is "稼働中（実行中）".
    /// </summary>
    private static string ServiceStatusText(ParsedService status) { var primary = TranslateState(status.State); var details = new[] { status.ActiveState, status.SubState }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(TranslateState).Where(value => !value.Equals(primary, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToArray(); return details.Length > 0 ? $"{primary}（{string.Join(" / ", details)}）" : primary; }
    /// <summary>
    /// Any one signal is enough. An UNKNOWN service with empty sub-states is therefore unhealthy.
    /// </summary>
    private static bool Healthy(ParsedService status) => status.State.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase) || status.ActiveState.Equals("active", StringComparison.OrdinalIgnoreCase) || status.SubState.Equals("running", StringComparison.OrdinalIgnoreCase) || status.SubState.Equals("waiting", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing property or a non-array value yields an empty sequence, so callers can loop
    /// without checks.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();
    private static string? Text(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    private static string? NestedText(JsonElement value, string objectName, string propertyName) => value.TryGetProperty(objectName, out var item) && item.ValueKind == JsonValueKind.Object ? Text(item, propertyName) : null;
    private static JsonElement? Object(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Object ? item : null;
    /// <summary>
    /// NaN and infinity are rejected, so a bad metric shows as absent rather than as a number.
    /// </summary>
    private static double? Number(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;
    /// <summary>
    /// Returns null unless 0 ≤ used ≤ total and total &gt; 0. Used 3 of total 12 gives 25.
    /// </summary>
    private static double? Percentage(double? used, double? total) => used is >= 0 && total is > 0 and var value && used.Value <= value ? 100.0 * used.Value / total.Value : null;
    /// <summary>
    /// A missing or unparsable value gives "—". Parsed times are converted to local time before
    /// formatting.
    /// </summary>
    private static string Timestamp(JsonElement value, string name) => DateTimeOffset.TryParse(Text(value, name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.CurrentCulture) : "—";
}
/// <summary>
/// One chart sample. Each aggregate may be null when that value is missing for the timestamp.
/// </summary>
public sealed record MetricChartPoint(DateTimeOffset Timestamp, double? Minimum, double? Average, double? Maximum);
