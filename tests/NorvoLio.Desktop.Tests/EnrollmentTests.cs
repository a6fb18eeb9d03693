/*
 * Tests enrollment inputs and local persistence: state round trips, enrollment code formats,
 * server origin parsing and path resolution, and the coordinator's refusals before any request.
 * The coordinator shares the test's state file and uses a DPAPI secrets file in the same temporary
 * folder.
 */
using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Enrollment;
using NorvoLio.Desktop.Network;
using NorvoLio.Desktop.Security;

namespace NorvoLio.Desktop.Tests;

public sealed class EnrollmentTests : IDisposable
{
    /// <summary>
    /// Forty digits, the length a valid code must have; one fewer or one more fails below.
    /// </summary>
    private const string Code = "1234567890123456789012345678901234567890";
    private readonly TempFolder folder = new();
    private readonly StateStore state;
    private readonly EnrollmentCoordinator coordinator;

    public EnrollmentTests()
    {
        state = new StateStore(folder.File("state.json"));
        coordinator = new EnrollmentCoordinator(state, new SecretStateStore(folder.File("secrets.dpapi")), new WindowsDeviceKeyStore());
    }

    public void Dispose() => folder.Dispose();

    [Fact]
    public void StateStoreKeepsTheIdentityAndLoadsAMissingFileAsEmpty()
    {
        // No file exists yet, so Load returns an empty state rather than throwing.
        var empty = state.Load();
        Assert.Null(empty.ActiveIdentity);
        Assert.Null(empty.ServerOrigin);

        var identity = new InstalledIdentity(new DeviceKeyReference("key", true), "AB12", DateTimeOffset.Parse("2027-01-02T03:04:05Z"));
        state.Save(new DesktopState { ServerOrigin = "https://server.example", ActiveIdentity = identity });

        // A fresh store reads the same file, so these values come from disk and not from memory.
        var loaded = new StateStore(folder.File("state.json")).Load();
        Assert.Equal(identity, loaded.ActiveIdentity);
        Assert.Equal("https://server.example", loaded.ServerOrigin);
    }

    [Fact]
    public void EnrollmentCodeAcceptsBothFormsAndRejectsOthers()
    {
        var grouped = EnrollmentCodeFormat.Format(Code);
        // The forty digits are grouped into ten blocks of four joined by hyphens, and Normalize
        // accepts either form.
        Assert.Equal("1234-5678-9012-3456-7890-1234-5678-9012-3456-7890", grouped);
        Assert.Equal(Code, EnrollmentCodeFormat.Normalize(grouped));
        Assert.Equal(Code, EnrollmentCodeFormat.Normalize(Code));

        // Rejected codes: 39 digits, 41 digits, spaces instead of hyphens, a trailing hyphen in
        // place of the last digit, and a full-width first digit.
        foreach (var bad in new[] { Code[..39], Code + "1", grouped.Replace('-', ' '), grouped[..^1] + "-", "１" + Code[1..] })
        {
            Assert.False(EnrollmentCodeFormat.TryNormalize(bad, out _), bad);
        }
    }

    /// <summary>
    /// Each case breaks one rule: plain http, user info, a path, a query, a fragment, or no scheme.
    /// </summary>
    [Theory]
    [InlineData("http://server.example")]
    [InlineData("https://user@server.example")]
    [InlineData("https://server.example/api")]
    [InlineData("https://server.example/?a=1")]
    [InlineData("https://server.example/#top")]
    [InlineData("server.example")]
    public void EndpointParseRefusesAnythingButABareHttpsOrigin(string value)
    {
        Assert.Throws<ArgumentException>(() => ServerEndpoint.Parse(value));
    }

    [Fact]
    public void EndpointResolveStaysOnTheOrigin()
    {
        var endpoint = ServerEndpoint.Parse("https://server.example:8443/");
        // The trailing slash is dropped and the explicit port is kept.
        Assert.Equal("https://server.example:8443", endpoint.ToString());
        Assert.Equal(new Uri("https://server.example:8443/api/v1/nodes"), endpoint.Resolve("/api/v1/nodes"));
        // Protocol-relative and absolute forms would point at another host, and relative and blank
        // paths lack the leading slash.
        foreach (var path in new[] { "//other.example/x", "api/v1/nodes", " ", "https://other.example/" })
        {
            Assert.Throws<ArgumentException>(() => endpoint.Resolve(path));
        }
    }

    [Fact]
    public async Task StartRefusesARegisteredDeviceABlankNameAndAMalformedCode()
    {
        var blank = await Assert.ThrowsAsync<ArgumentException>(() => coordinator.StartAsync("  ", Code));
        // StartsWith leaves room for any text that ArgumentException appends after the message.
        Assert.StartsWith("端末名を入力してください。", blank.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.StartAsync("PC", "1234"));

        // A saved active identity alone makes Start refuse, even with a valid name and code.
        state.Save(new DesktopState
        {
            ActiveIdentity = new InstalledIdentity(new DeviceKeyReference("key", false), "AB12", DateTimeOffset.UtcNow.AddDays(90))
        });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.StartAsync("PC", Code));
        Assert.Equal("このWindows端末は既に登録済みです。", error.Message);
    }

    [Fact]
    public async Task RetryAndPollRefuseWhenNothingIsPending()
    {
        // With no draft or session saved there is no pending context, so both retry and poll
        // refuse.
        Assert.Null(coordinator.PendingContext());
        var retry = await Assert.ThrowsAsync<InvalidOperationException>(coordinator.RetryAsync);
        Assert.Equal("再送待ちの登録申請はありません。", retry.Message);
        var poll = await Assert.ThrowsAsync<InvalidOperationException>(coordinator.PollAsync);
        Assert.Equal("進行中の登録申請はありません。", poll.Message);
    }
}
