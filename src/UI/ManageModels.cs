/*
 * Immutable rows for the desktop UI: service statuses with their actions, and enrollment and
 * device lists holding preformatted text plus permission flags.
 */
namespace NorvoLio.Desktop.UI;

/// <summary>
/// Action may be null, and SpecialAction defaults to null when omitted.
/// </summary>
public sealed record ServiceActionView(string Label, NorvoLio.Desktop.Network.ControlApiClient.ServiceAction? Action, string? SpecialAction = null);

public sealed record ServiceStatusView(
    string Node,
    string Service,
    string Name,
    string StatusText,
    bool IsHealthy,
    IReadOnlyList<ServiceActionView> Actions);

public sealed record EnrollmentListItem(
    string EnrollmentId,
    string DisplayName,
    string Platform,
    string State,
    string StateText,
    string CreatedAtText,
    string ExpiresAtText,
    bool CanDecide,
    bool IsArchived);

/// <summary>
/// Same shape as EnrollmentListItem, with last-seen text and a revoke flag in place of expiry and
/// decide.
/// </summary>
public sealed record DeviceListItem(
    string DeviceId,
    string DisplayName,
    string Platform,
    string State,
    string StateText,
    string CreatedAtText,
    string LastSeenAtText,
    bool CanRevoke,
    bool IsArchived);
