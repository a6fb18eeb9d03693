/*
 * Tests the control client's local rules and the renewal entry checks against a state file in a
 * temporary folder, with no server involved. Each test saves the state it needs through the shared
 * StateStore, then calls ControlApiClient or RenewalService, which read that same file.
 */
using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Network;
using NorvoLio.Desktop.Renewal;
using NorvoLio.Desktop.Security;
using NorvoLio.Desktop.UI;

namespace NorvoLio.Desktop.Tests;

public sealed class ControlTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty folder
    /// and no saved state.
    /// </summary>
    private readonly TempFolder folder = new();
    private readonly StateStore state;
    private readonly ControlApiClient control;

    public ControlTests()
    {
        state = new StateStore(folder.File("state.json"));
        control = new ControlApiClient(state, new WindowsDeviceKeyStore());
    }

    public void Dispose() => folder.Dispose();

    [Fact]
    public void EachServiceRowGetsExactlyItsAllowedActions()
    {
        // Both inputs list no services, yet seven rows come back in a fixed order, so the rows and
        // their actions do not depend on the reply contents.
        var rows = ManagementModels.ParseServices("{\"services\":[]}", "{\"services\":[]}");

        var actions = rows.ToDictionary(row => row.Service, row => string.Join(",", row.Actions.Select(action => action.Label)));
        Assert.Equal(
            ["apache", "ssh", "gatekeeper", "mysql", "norvolio", "ddns", "vpn"],
            rows.Select(row => row.Service));
        Assert.Equal("再起動", actions["apache"]);
        Assert.Equal("", actions["ssh"]);
        Assert.Equal("再起動", actions["gatekeeper"]);
        Assert.Equal("開始,停止,再起動", actions["mysql"]);
        Assert.Equal("", actions["norvolio"]);
        Assert.Equal("今すぐ更新", actions["ddns"]);
        Assert.Equal("開始,停止,再起動", actions["vpn"]);

        // The DDNS row's single action is a special action with no service action behind it.
        var ddns = Assert.Single(rows.Single(row => row.Service == "ddns").Actions);
        Assert.Equal("ddns-update", ddns.SpecialAction);
        Assert.Null(ddns.Action);
        // Index 2 is the third label, the restart that follows start and stop.
        var vpnRestart = rows.Single(row => row.Service == "vpn").Actions[2].Action;
        Assert.Equal(new ControlApiClient.ServiceAction("vpn", "vpn", "restart", "VPN / SoftEther 再起動"), vpnRestart);
    }

    [Fact]
    public async Task ADifferentMutationIsRefusedWhileOneIsPendingUntilItIsDiscarded()
    {
        var pending = new PendingMutation("/api/v1/nodes/vpn/wake", "{}", "key-1");
        // The pending mutation is stored with an identity ninety days from expiry, so only the
        // pending entry can cause the refusal.
        state.Save(Registered(DateTimeOffset.UtcNow.AddDays(90), pending));

        Assert.Equal(pending, control.PendingMutation());
        // Rebooting is a different mutation from the pending wake, so it is refused, and the
        // message names the pending path.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(control.RebootMainAsync);
        Assert.Contains("/api/v1/nodes/vpn/wake", error.Message);
        Assert.Contains("応答不明操作の再確認", error.Message);

        // Discarding clears only the pending entry; the identity survives.
        control.DiscardPendingMutation();
        Assert.Null(control.PendingMutation());
        Assert.NotNull(state.Load().ActiveIdentity);
    }

    [Fact]
    public async Task CallsNeedAnActiveIdentityAndAnAllowedServiceAction()
    {
        // No state was saved, so calls that need an identity fail before sending any request.
        await Assert.ThrowsAsync<InvalidOperationException>(control.NodesAsync);
        await Assert.ThrowsAsync<InvalidOperationException>(control.WakeVpnAsync);
        // This uses Assert.Throws, not ThrowsAsync, because a disallowed action is rejected
        // synchronously, before a task is returned.
        Assert.Throws<ArgumentException>(() =>
        {
            _ = control.RunServiceActionAsync(new ControlApiClient.ServiceAction("main", "ssh", "stop", "MAIN / SSH 停止"));
        });
    }

    [Fact]
    public async Task ARejectionIsConfirmedOnlyForACertificateRejectionOfAnExpiredIdentity()
    {
        // Without an identity, even a 401 does not count as a confirmed rejection.
        Assert.False(await control.IsRejectedIdentityConfirmedAsync(new ApiException(401, "unauthorized")));

        // The identity expired a minute ago. Only 401 and 403 replies then confirm a rejection;
        // other errors and statuses do not.
        state.Save(Registered(DateTimeOffset.UtcNow.AddMinutes(-1), null));
        Assert.False(await control.IsRejectedIdentityConfirmedAsync(new InvalidDataException("bad reply")));
        Assert.False(await control.IsRejectedIdentityConfirmedAsync(new ApiException(500, "server error")));
        Assert.True(await control.IsRejectedIdentityConfirmedAsync(new ApiException(401, "unauthorized")));
        Assert.True(await control.IsRejectedIdentityConfirmedAsync(new ApiException(403, "forbidden")));
    }

    [Fact]
    public async Task RenewalRunsOnlyForARegisteredIdentityNearItsExpiry()
    {
        var renewal = new RenewalService(state, new WindowsDeviceKeyStore());
        Assert.Equal(RenewalOutcome.NotRegistered, await renewal.RunIfDueAsync());

        // An expiry 31 days away lies just outside the 30-day window, so no key is made and no
        // request is sent.
        state.Save(Registered(DateTimeOffset.UtcNow.AddDays(31), null));
        Assert.Equal(RenewalOutcome.NotDue, await renewal.RunIfDueAsync());
    }

    /// <summary>
    /// Builds a registered state on the main origin with the given expiry and an optional pending
    /// mutation.
    /// </summary>
    private static DesktopState Registered(DateTimeOffset notAfter, PendingMutation? pending) => new()
    {
        ServerOrigin = ServerEndpoint.MainOrigin,
        ActiveIdentity = new InstalledIdentity(new DeviceKeyReference("key", true), "AB12", notAfter),
        PendingMutation = pending
    };
}
