/*
 * Carries a login outcome; Error and ErrorCode default to null when omitted.
 */
namespace DashboardService.CidAuth;

public sealed record CidLoginResult(
    bool   Success,
    string? UserName,
    string? Datacenter,
    string? Error = null,
    string? ErrorCode = null);
