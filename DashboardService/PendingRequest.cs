/*
 * Immutable record of an outstanding request's sender, target service, expected response type,
 * expiry and focus flag.
 */
namespace DashboardService;

internal sealed record PendingRequest(
    string SenderConnId,
    string TargetServiceId,
    string ResponseType,
    DateTime ExpiresAt,
    bool AutoFocusOnResponse);
