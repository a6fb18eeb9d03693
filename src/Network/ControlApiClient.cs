using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Security;

namespace NorvoLio.Desktop.Network;

/// <summary>
/// The management API over mTLS with the active identity, against the origin stored at
/// enrollment. Every call returns the response JSON text.
/// </summary>
public sealed class ControlApiClient
{
    public sealed record ServiceAction(string Node, string Service, string Action, string Label);

    /// <summary>
    /// ssh and norvolio carry this client's own access to MAIN, so they get no action. DDNS has its
    /// own update action.
    /// </summary>
    public static IReadOnlyList<ServiceAction> AllowedServiceActions { get; } =
    [
        new("main", "apache", "restart", "MAIN / Apache 再起動"),
        new("main", "gatekeeper", "restart", "MAIN / Gatekeeper 再起動"),
        new("main", "mysql", "start", "MAIN / MySQL 開始"),
        new("main", "mysql", "stop", "MAIN / MySQL 停止"),
        new("main", "mysql", "restart", "MAIN / MySQL 再起動"),
        new("vpn", "vpn", "start", "VPN / SoftEther 開始"),
        new("vpn", "vpn", "stop", "VPN / SoftEther 停止"),
        new("vpn", "vpn", "restart", "VPN / SoftEther 再起動")
    ];

    private readonly StateStore stateStore;
    private readonly WindowsDeviceKeyStore keyStore;

    public ControlApiClient(StateStore stateStore, WindowsDeviceKeyStore keyStore)
    {
        this.stateStore = stateStore;
        this.keyStore = keyStore;
    }

    public Task<string> NodesAsync() => GetAsync("/api/v1/nodes");

    public Task<string> MainServicesAsync() => GetAsync("/api/v1/nodes/main/services");

    public Task<string> VpnServicesAsync() => GetAsync("/api/v1/nodes/vpn/services");

    public Task<string> LogsAsync(string node, string service) =>
        GetAsync($"/api/v1/nodes/{Segment(node)}/services/{Segment(service)}/logs");

    public Task<string> MetricsAsync(string node, string range) =>
        GetAsync($"/api/v1/nodes/{Segment(node)}/metrics?range={Segment(range)}");

    public Task<string> AuditAsync() => GetAsync("/api/v1/audit");

    public Task<string> EnrollmentsAsync() => GetAsync("/api/v1/enrollments");

    public Task<string> DevicesAsync() => GetAsync("/api/v1/devices");

    /// <summary>
    /// A blank id asks for the latest operation.
    /// </summary>
    public Task<string> OperationAsync(string id) => GetAsync(string.IsNullOrWhiteSpace(id)
        ? "/api/v1/operations/latest"
        : "/api/v1/operations/" + Segment(id.Trim()));

    public Task<string> CreateEnrollmentCodeAsync() => MutateAsync("/api/v1/enrollment-codes");

    public Task<string> DecideEnrollmentAsync(string id, bool approve) =>
        MutateAsync($"/api/v1/enrollments/{Segment(id)}/{(approve ? "approve" : "deny")}");

    public Task<string> RevokeDeviceAsync(string id) => MutateAsync($"/api/v1/devices/{Segment(id)}/revoke");

    public Task<string> UpdateDdnsAsync() => MutateAsync("/api/v1/nodes/main/ddns/update");

    public Task<string> WakeVpnAsync() => MutateAsync("/api/v1/nodes/vpn/wake");

    public Task<string> RebootMainAsync() => MutateAsync("/api/v1/nodes/main/reboot");

    public Task<string> RebootVpnAsync() => MutateAsync("/api/v1/nodes/vpn/reboot");

    public Task<string> RunServiceActionAsync(ServiceAction action)
    {
        if (!AllowedServiceActions.Contains(action))
        {
            throw new ArgumentException("許可されていないサービス操作です。", nameof(action));
        }

        return MutateAsync($"/api/v1/nodes/{Segment(action.Node)}/services/{Segment(action.Service)}/{Segment(action.Action)}");
    }

    public PendingMutation? PendingMutation() => stateStore.Load().PendingMutation;

    public void DiscardPendingMutation()
    {
        var state = stateStore.Load();
        state.PendingMutation = null;
        stateStore.Save(state);
    }

    /// <summary>
    /// True only when the error rejects the client certificate and that is confirmed: the
    /// certificate has expired, or one fresh request with it is rejected the same way.
    /// </summary>
    public async Task<bool> IsRejectedIdentityConfirmedAsync(Exception error)
    {
        var identity = stateStore.Load().ActiveIdentity;
        if (identity is null || !IsCertificateRejection(error))
        {
            return false;
        }

        if (identity.NotAfter <= DateTimeOffset.UtcNow)
        {
            return true;
        }

        try
        {
            await NodesAsync().ConfigureAwait(false);
            return false;
        }
        catch (Exception fresh) when (IsCertificateRejection(fresh))
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsCertificateRejection(Exception error) =>
        error is ApiException { StatusCode: 401 or 403 } || ApiClient.IsTlsHandshakeFailure(error);

    private async Task<string> GetAsync(string path)
    {
        using var client = CreateClient(ActiveState());
        return (await client.GetAsync(path).ConfigureAwait(false)).Body;
    }

    /// <summary>
    /// The mutation is saved as pending before it is sent, and cleared once the server answered
    /// with any status. Without an answer it stays, and only the same mutation may go out again,
    /// with the saved Idempotency-Key.
    /// </summary>
    private async Task<string> MutateAsync(string path)
    {
        const string body = "{}";
        var state = ActiveState();
        var mutation = state.PendingMutation;
        if (mutation is not null && (mutation.Path != path || mutation.Body != body))
        {
            throw new InvalidOperationException(
                "応答不明の操作があります: " + mutation.Path +
                "\n「応答不明操作の再確認」で確認してから操作してください。");
        }

        using var client = CreateClient(state);
        if (mutation is null)
        {
            mutation = new PendingMutation(path, body, Guid.NewGuid().ToString());
            state.PendingMutation = mutation;
            stateStore.Save(state);
        }

        ApiResponse response;
        try
        {
            response = await client.PostAsync(path, body, new Dictionary<string, string>
            {
                ["Idempotency-Key"] = mutation.IdempotencyKey
            }).ConfigureAwait(false);
        }
        catch (ApiException)
        {
            DiscardPendingMutation();
            throw;
        }

        DiscardPendingMutation();
        return response.Body;
    }

    private DesktopState ActiveState()
    {
        var state = stateStore.Load();
        if (state.ActiveIdentity is null || state.ServerOrigin is null)
        {
            throw new InvalidOperationException("この端末はまだ登録されていません。");
        }

        return state;
    }

    private ApiClient CreateClient(DesktopState state)
    {
        return new ApiClient(ServerEndpoint.Parse(state.ServerOrigin!), keyStore.LoadCertificate(state.ActiveIdentity!));
    }

    private static string Segment(string value) => Uri.EscapeDataString(value);
}

/// <summary>
/// Removes an identity that the server has rejected: the state first, so the window falls back to
/// enrollment even when the certificate or key cannot be deleted.
/// </summary>
public sealed class RejectedIdentityCleaner
{
    private readonly StateStore stateStore;
    private readonly WindowsDeviceKeyStore keyStore;

    public RejectedIdentityCleaner(StateStore stateStore, WindowsDeviceKeyStore keyStore)
    {
        this.stateStore = stateStore;
        this.keyStore = keyStore;
    }

    public void Clear()
    {
        var state = stateStore.Load();
        var identity = state.ActiveIdentity;
        state.ActiveIdentity = null;
        state.PendingMutation = null;
        stateStore.Save(state);
        if (identity is not null)
        {
            keyStore.DeleteIdentity(identity);
        }
    }
}
