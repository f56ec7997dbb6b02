/*
 * Logs a user in against a remote login endpoint, keeps the returned token in the first credential
 * row of the local database, and answers status, token and logout requests from that row.
 * LoginAsync posts the credentials, turns error flags into messages, and either updates the first
 * row or adds one. GetStatusAsync and GetAccessTokenAsync read the same first row; the latter asks
 * CidLoginService to refresh when the token is close to expiry. LogoutAsync deletes every
 * credential row. Exceptions during login are caught and returned as failed results rather than
 * thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Catalog.Api;
using DashboardService.CidAuth;
using DashboardService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DashboardService;

public class AuthService
{
    private readonly DashboardDbContext _db;
    private readonly HttpClient _httpClient;
    private readonly ApiSettings _apiSettings;
    private readonly CidLoginService _cidLogin;
    private readonly ILogger<AuthService> _logger;

    public AuthService(
        DashboardDbContext db,
        HttpClient httpClient,
        ApiSettings apiSettings,
        CidLoginService cidLogin,
        ILogger<AuthService> logger)
    {
        _db = db;
        _httpClient = httpClient;
        _apiSettings = apiSettings;
        _cidLogin = cidLogin;
        _logger = logger;
    }

    public async Task<LoginResult> LoginAsync(string username, string password)
    {
        try
        {
            var url = _apiSettings.GetLoginUrl();
            var response = await _httpClient.PostAsJsonAsync(url, new TerminalLoginRequest
            {
                EmailOrUsername = username,
                Password = password
            });

            // The body is read before the status check so the failure branch can log what the
            // server sent back.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Login failed: {StatusCode} - {Body}", response.StatusCode, body);
                return new LoginResult(false, null, null, $"Login failed: {response.StatusCode}");
            }

            var loginResponse = JsonSerializer.Deserialize<TerminalLoginResponse>(body, CatalogJsonOptions.Default);

            if (loginResponse == null)
                return new LoginResult(false, null, null, "Invalid server response");

            // Flags are tested in a fixed order and the first one set decides the message, so a
            // response with both WrongEmail and WrongPassword true reports "User not found". Any
            // other error object falls through to the generic "Login failed".
            if (loginResponse.Error != null)
            {
                if (loginResponse.Error.WrongEmail == true)
                    return new LoginResult(false, null, null, "User not found");
                if (loginResponse.Error.WrongPassword == true)
                    return new LoginResult(false, null, null, "Wrong password");
                if (loginResponse.Error.LockedForMinutes.HasValue)
                    return new LoginResult(false, null, null, $"Account locked for {loginResponse.Error.LockedForMinutes} minutes");
                if (loginResponse.Error.NotActivated == true)
                    return new LoginResult(false, null, null, "Account not activated");
                if (loginResponse.Error.GoTo.HasValue)
                    return new LoginResult(false, null, null, $"Please login to datacenter {loginResponse.Error.GoTo}");
                return new LoginResult(false, null, null, "Login failed");
            }

            // An empty token is treated like a missing one, so nothing is saved and the user stays
            // logged out.
            if (loginResponse.User == null || string.IsNullOrEmpty(loginResponse.Token))
                return new LoginResult(false, null, null, "Invalid server response");

            // TokenTtl is a count of seconds from now; for example, 3600 gives an expiry one hour
            // ahead. A TTL of 0 stores an expiry equal to the login time, so GetStatusAsync
            // reports the user as unauthenticated straight away.
            var tokenExpiresAt = DateTime.UtcNow.AddSeconds(loginResponse.TokenTtl);
            // GetDatacenterCode throws for any id other than 1. The general catch below turns that
            // into "Login failed: Unknown datacenter id: …" after nothing has been saved.
            var datacenterCode = GetDatacenterCode(loginResponse.User.DatacenterID);

            // Only the first row is reused, so repeated logins overwrite one credential instead of
            // adding more.
            var cred = await _db.Credentials.FirstOrDefaultAsync();
            if (cred == null)
            {
                cred = new Credential
                {
                    DatacenterCode = datacenterCode,
                    AccessToken = loginResponse.Token,
                    TokenExpiresAt = tokenExpiresAt,
                    UserID = (int)loginResponse.User.PersonID,
                    PersonID = loginResponse.User.PersonID,
                    Username = loginResponse.User.Name
                };
                _db.Credentials.Add(cred);
            }
            else
            {
                cred.DatacenterCode = datacenterCode;
                cred.AccessToken = loginResponse.Token;
                cred.TokenExpiresAt = tokenExpiresAt;
                cred.UserID = (int)loginResponse.User.PersonID;
                cred.PersonID = loginResponse.User.PersonID;
                cred.Username = loginResponse.User.Name;
                // UpdatedAt is set only on this update path; a new row is left with whatever
                // default Credential gives it.
                cred.UpdatedAt = DateTime.UtcNow;
            }
            await _db.SaveChangesAsync();

            _logger.LogInformation("User {UserName} logged in (datacenter: {Datacenter})", loginResponse.User.Name, datacenterCode);
            return new LoginResult(true, loginResponse.User.Name, datacenterCode, null);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("Auth: network error - {Message}", ex.Message);
            return new LoginResult(false, null, null, "Could not connect to server: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Catches everything else, including deserialization and database errors, so callers
            // always get a LoginResult rather than an exception.
            _logger.LogWarning("Auth: {Message}", ex.Message);
            return new LoginResult(false, null, null, "Login failed: " + ex.Message);
        }
    }

    public async Task<AuthStatus> GetStatusAsync()
    {
        var cred = await _db.Credentials.FirstOrDefaultAsync();
        if (cred == null)
            return new AuthStatus(false, null, null);

        if (string.IsNullOrEmpty(cred.AccessToken))
            return new AuthStatus(false, null, null);

        // A row with a token but no expiry counts as authenticated here, while GetAccessTokenAsync
        // treats the same row as needing a refresh.
        if (cred.TokenExpiresAt.HasValue && cred.TokenExpiresAt.Value <= DateTime.UtcNow)
            return new AuthStatus(false, null, null);

        return new AuthStatus(true, cred.Username, cred.DatacenterCode);
    }

    public async Task LogoutAsync()
    {
        var creds = await _db.Credentials.ToListAsync();
        _db.Credentials.RemoveRange(creds);
        await _db.SaveChangesAsync();
        _logger.LogInformation("User logged out");
    }

    public async Task<Credential?> GetCredentialAsync()
    {
        return await _db.Credentials.FirstOrDefaultAsync();
    }

    public async Task<string?> GetAccessTokenAsync()
    {
        var credential = await _db.Credentials.FirstOrDefaultAsync();
        if (credential == null)
            return null;

        // The token is returned as-is only if it has an expiry more than one minute ahead. That
        // margin keeps a token that would lapse mid-request from being handed out.
        if (credential.TokenExpiresAt.HasValue &&
            credential.TokenExpiresAt.Value > DateTime.UtcNow.AddMinutes(1) &&
            !string.IsNullOrEmpty(credential.AccessToken))
            return credential.AccessToken;

        // Token missing, without expiry or about to expire — try refreshing via CID.
        var refreshed = await _cidLogin.TryRefreshAsync(credential);
        if (refreshed)
        {
            // ReloadAsync reads the row from the database again and replaces the tracked values,
            // so the token returned is the stored one rather than the stale in-memory copy.
            await _db.Entry(credential).ReloadAsync();
            return credential.AccessToken;
        }

        return null;
    }

    /// <summary>
    /// Only id 1 is mapped, to "nl". Every other value throws ArgumentException.
    /// </summary>
    private static string GetDatacenterCode(byte datacenterId) => datacenterId switch
    {
        1 => "nl",
        _ => throw new ArgumentException($"Unknown datacenter id: {datacenterId}")
    };
}

public record LoginResult(bool Success, string? UserName, string? Datacenter, string? Error);
public record AuthStatus(bool Authenticated, string? UserName, string? Datacenter);
public record LoginRequest(string Username, string Password);

/// <summary>
/// LoginAsync sets only EmailOrUsername and Password, so RememberFor stays null and Strict stays
/// false in the request it sends.
/// </summary>
public class TerminalLoginRequest
{
    public string EmailOrUsername { get; set; } = "";
    public string Password { get; set; } = "";
    public string? RememberFor { get; set; }
    public bool Strict { get; set; }
}

public class TerminalLoginResponse
{
    public TerminalLoginUserInfo? User { get; set; }
    public TerminalLoginResponseError? Error { get; set; }
    public string? Token { get; set; }
    /// <summary>
    /// Lifetime in seconds, added to the current UTC time in LoginAsync to get TokenExpiresAt.
    /// </summary>
    public int TokenTtl { get; set; }
}

public class TerminalLoginUserInfo
{
    public long PersonID { get; set; }
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public byte DatacenterID { get; set; }
    public string? Username { get; set; }
    public bool IsEmailConfirmed { get; set; }
    public bool CanWork { get; set; }
    public bool CanEmploy { get; set; }
    public int? MailNodeID { get; set; }
}

/// <summary>
/// LoginAsync checks only WrongEmail, WrongPassword, LockedForMinutes, NotActivated and GoTo. The
/// five CID-related flags all end up with the generic failure message.
/// </summary>
public class TerminalLoginResponseError
{
    public bool? WrongEmail { get; set; }
    public bool? WrongPassword { get; set; }
    public int? LockedForMinutes { get; set; }
    public bool? NotActivated { get; set; }
    public short? GoTo { get; set; }
    public bool? InvalidCidToken { get; set; }
    public bool? CidNotLinked { get; set; }
    public bool? CidAlreadyLinked { get; set; }
    public bool? PersonAlreadyLinked { get; set; }
    public bool? CidNotHuman { get; set; }
}
