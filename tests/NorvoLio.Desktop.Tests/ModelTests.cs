/*
 * These tests pin how ManagementModels, MetricHistoryModels and HumanReadableJsonFormatter turn
 * management JSON into Japanese display values. Each test parses a literal JSON string and
 * compares several view properties at once as a tuple. The history tests start from the one valid
 * document built by History and change a single field per theory case, so each case isolates one
 * rule that must raise InvalidDataException.
 */
using System.Text.Json.Nodes;
using NorvoLio.Desktop.UI;

namespace NorvoLio.Desktop.Tests;

public sealed class ModelTests
{
    [Fact]
    public void ServersComeMainThenVpnWithMetricsAtTopLevelOrUnderStatus()
    {
        // VPN is listed before main, and VPN's metrics sit under status while main's sit at top
        // level, so one input covers reordering and both metric locations.
        var servers = ManagementModels.ParseServers("""
            {"nodes":[
              {"node_id":"VPN","status":{"state":"OFFLINE","metrics":{"cpu_usage_percent":7.46,"memory_used_bytes":2,"memory_total_bytes":8}}},
              {"node_id":"main","status":{"state":"OFFLINE"},"metrics":{"state":"ONLINE","cpu_temperature_c":51.26,"disk_used_bytes":9,"disk_total_bytes":8}}
            ]}
            """);

        Assert.Equal(["main", "VPN"], servers.Select(server => server.Node));
        var (main, vpn) = (servers[0], servers[1]);
        // main shows online although status.state is OFFLINE, so the expected values require the
        // top-level metrics state to take precedence.
        Assert.Equal(("MAINサーバー", "オンライン", true), (main.Name, main.StatusText, main.IsOnline));
        // 51.26 is rounded to one decimal as 51.3, and disk usage of 9 out of 8 bytes is expected
        // to show the placeholder rather than a percentage.
        Assert.Equal("CPU — / 温度 51.3℃\nメモリ — / ディスク —", main.MetricsText);
        Assert.Equal(("VPNサーバー", "オフライン", false), (vpn.Name, vpn.StatusText, vpn.IsOnline));
        // Memory is 2 of 8 bytes, giving 25.0%, and CPU 7.46 rounds to 7.5.
        Assert.Equal("CPU 7.5% / 温度 —\nメモリ 25.0% / ディスク —", vpn.MetricsText);

        // With no main node in the input, a main entry is still expected first, with unknown
        // status and not online.
        var missing = ManagementModels.ParseServers("{\"nodes\":[{\"node_id\":\"vpn\",\"status\":{\"state\":\"ONLINE\"}}]}");
        Assert.Equal(("main", "不明", false), (missing[0].Node, missing[0].StatusText, missing[0].IsOnline));
    }

    [Fact]
    public void OnlyPendingEnrollmentsAreDecidableAndEndedOnesAreArchived()
    {
        var items = ManagementModels.ParseEnrollments("""
            {"enrollments":[
              {"enrollment_id":"e1","requested_display_name":"PC-1","platform":"windows","state":"PENDING","created_at":"bad"},
              {"enrollment_id":"e2","display_name":"PC-2","state":"APPROVED"},
              {"enrollment_id":"e3","state":"DENIED"}
            ]}
            """);

        // The name falls back from requested_display_name to display_name and then to 名称なし, and a
        // missing platform becomes 不明. Only PENDING is decidable, only DENIED is archived, and
        // APPROVED is neither.
        Assert.Equal(
            [("e1", "PC-1", "windows", "承認待ち", true, false), ("e2", "PC-2", "不明", "承認済み", false, false), ("e3", "名称なし", "不明", "拒否済み", false, true)],
            items.Select(item => (item.EnrollmentId, item.DisplayName, item.Platform, item.StateText, item.CanDecide, item.IsArchived)));
        // An unparseable created_at and an absent expires_at both render as the placeholder.
        Assert.Equal(("—", "—"), (items[0].CreatedAtText, items[0].ExpiresAtText));
    }

    [Fact]
    public void OnlyActiveDevicesAreRevocableAndRevokedOnesAreArchived()
    {
        var items = ManagementModels.ParseDevices("""
            {"devices":[
              {"device_id":"d1","display_name":"PC-1","state":"ACTIVE","last_seen_at":"2026-12-01T00:00:00Z"},
              {"device_id":"d2","state":"REVOCATION_PENDING"},
              {"device_id":"d3","state":"revoked"}
            ]}
            """);

        // Lowercase "revoked" still maps to 失効済み, so the state is matched regardless of case, and
        // REVOCATION_PENDING is neither revocable nor archived.
        Assert.Equal(
            [("d1", "稼働中", true, false), ("d2", "失効処理中", false, false), ("d3", "失効済み", false, true)],
            items.Select(item => (item.DeviceId, item.StateText, item.CanRevoke, item.IsArchived)));
        // Only checks that a parseable timestamp yields something other than the placeholder,
        // without fixing its exact text.
        Assert.NotEqual("—", items[0].LastSeenAtText);
        Assert.Equal("—", items[0].CreatedAtText);
    }

    /// <summary>
    /// Valid baseline: a 24h range with a one-hour step, two ascending samples inside from and to,
    /// a summary with min ≤ avg ≤ max, a null summary entry, a sample with count 0 and nothing
    /// else, and a fractional-second timestamp.
    /// </summary>
    private static JsonObject History() => JsonNode.Parse("""
        {"node_id":"main","range":"24h","from":"2026-12-01T00:00:00Z","to":"2026-12-02T00:00:00Z","step_seconds":3600,
         "summary":{"cpu_usage_percent":{"count":2,"latest":20,"min":10,"avg":15,"max":20},"cpu_temperature_c":null},
         "samples":[
           {"timestamp":"2026-12-01T00:00:00Z","state":"UP","cpu_usage_percent":{"count":1,"min":10,"avg":10,"max":10}},
           {"timestamp":"2026-12-01T01:00:00.5Z","state":"UP","memory_usage_percent":{"count":0}}
         ]}
        """)!.AsObject();

    [Fact]
    public void MetricHistoryParsesAValidHistory()
    {
        var history = MetricHistoryModels.Parse(History().ToJsonString());

        Assert.Equal(("main", "24h", 3600L), (history.Node, history.Range, history.StepSeconds));
        // The constructor arguments match the summary as latest 20, min 10, avg 15, max 20, count
        // 2.
        Assert.Equal(new MetricStatisticsView(20, 10, 15, 20, 2), history.CpuUsage);
        Assert.Null(history.CpuTemperature);
        Assert.Equal(2, history.Samples.Count);
        Assert.Equal(DateTimeOffset.Parse("2026-12-01T01:00:00.5Z"), history.Samples[1].Timestamp);
        Assert.Equal(10, history.Samples[0].CpuUsage!.Average);
        // A count of 0 with no other fields becomes a view whose values are all null.
        Assert.Equal(new MetricStatisticsView(null, null, null, null, 0), history.Samples[1].MemoryUsage);
    }

    [Theory]
    [InlineData("node")]
    [InlineData("range")]
    [InlineData("order")]
    [InlineData("repeat")]
    [InlineData("before")]
    [InlineData("after")]
    [InlineData("offset")]
    [InlineData("percent")]
    [InlineData("min")]
    [InlineData("step")]
    public void MetricHistoryRefusesABadHistory(string fault)
    {
        var json = History();
        var samples = json["samples"]!.AsArray();
        var cpu = json["summary"]!["cpu_usage_percent"]!.AsObject();
        // Each case breaks one rule: a refused node id, a refused range, samples out of order, a
        // repeated timestamp, a sample before from, a sample exactly at to, from written with an
        // offset instead of Z for the same instant, a percentage above 100, min 16 above avg 15,
        // and a step of 59 seconds.
        switch (fault)
        {
            case "node": json["node_id"] = "db"; break;
            case "range": json["range"] = "2h"; break;
            case "order": samples[0]!["timestamp"] = "2026-12-01T02:00:00Z"; break;
            case "repeat": samples[1]!["timestamp"] = "2026-12-01T00:00:00Z"; break;
            case "before": samples[0]!["timestamp"] = "2026-11-30T23:00:00Z"; break;
            case "after": samples[1]!["timestamp"] = "2026-12-02T00:00:00Z"; break;
            case "offset": json["from"] = "2026-12-01T09:00:00+09:00"; break;
            case "percent": cpu["max"] = 100.5; break;
            case "min": cpu["min"] = 16; break;
            case "step": json["step_seconds"] = 59; break;
        }

        Assert.Throws<InvalidDataException>(() => MetricHistoryModels.Parse(json.ToJsonString()));
    }

    [Fact]
    public void FormatterLabelsHeadsListItemsAndFormatsBytesAndDurations()
    {
        var text = HumanReadableJsonFormatter.Format("""
            {"nodes":[
              {"node_id":"main","state":"ONLINE","memory_total_bytes":1536,"uptime_seconds":90061,"cpu_cores":4},
              {"memory_used_bytes":512,"uptime_seconds":3600}
            ]}
            """);

        // The list header carries the item count, and node_id becomes the item heading. An item
        // without node_id is headed by its ordinal, and a blank line separates items. cpu_cores
        // has no label and is shown title-cased. 1536 / 1024 gives 1.5 KiB, and 90061 s = 86400 +
        // 3600 + 60 + 1 gives 1日 1時間 1分 1秒.
        Assert.Equal(string.Join("\n",
            "サーバー（2件）",
            "  ● サーバー: main",
            "    状態: オンライン",
            "    Cpu Cores: 4",
            "    メモリ総容量: 1.5 KiB",
            "    稼働時間: 1日 1時間 1分 1秒",
            "",
            "  ● 2件目",
            "    メモリ使用量: 512 B",
            "    稼働時間: 1時間 0分 0秒"), text.ReplaceLineEndings("\n"));
        // Truncated JSON yields the read-failure message, while whitespace-only input yields the
        // empty-result message.
        Assert.Equal("結果を読み取れませんでした。", HumanReadableJsonFormatter.Format("{\"nodes\":"));
        Assert.Equal("結果は空です。", HumanReadableJsonFormatter.Format(" "));
    }
}
