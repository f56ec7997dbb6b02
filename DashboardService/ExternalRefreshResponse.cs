using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DashboardService;

/// <summary>
/// Represents the response from an external refresh token endpoint.
/// </summary>
/// <param name="AccessToken">The new access token</param>
/// <param name="ExpiresAt">When the new access token expires</param>
public record ExternalRefreshResponse(string AccessToken, DateTime ExpiresAt);
