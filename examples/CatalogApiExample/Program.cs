// The Catalog.Api library in short: a typed CatalogApiClient that signs in at the central API,
// a deduplicated chunked upload, and the credential that the dashboard stored.
// Usage: dotnet run --project examples/CatalogApiExample -- [--api=URL] [--user=name:password]
// (defaults: CATALOG_DASHBOARD_API_URL, alice:secret1).
using Catalog.Api;

// Base URL precedence is the --api= flag, then the environment variable, then the local default on
// port 61600.
var api = args.FirstOrDefault(a => a.StartsWith("--api="))?["--api=".Length..]
    ?? Environment.GetEnvironmentVariable("CATALOG_DASHBOARD_API_URL") ?? "http://127.0.0.1:61600";
// Split(':', 2) cuts at the first colon only, so the password may itself contain colons.
var user = (args.FirstOrDefault(a => a.StartsWith("--user="))?["--user=".Length..] ?? "alice:secret1").Split(':', 2);
// The URL is forced to end in one slash, so relative paths such as "auth/desktop/login" are
// appended to any path in the base URL instead of replacing its last segment.
using var http = new HttpClient { BaseAddress = new Uri(api.TrimEnd('/') + "/") };

var login = await new DesktopAuthClient(http).LoginAsync(user[0], user[1]);
Console.WriteLine($"login: user={login.User?.Name} personId={login.User?.PersonId} tokenTtl={login.TokenTtl}");

var bytes = System.Text.Encoding.UTF8.GetBytes($"example upload {DateTime.UtcNow:o}");
var uploader = new ChunkedUploadClient(http);
// Identical bytes are uploaded twice, so the phases and file ids printed for the two runs can be
// compared.
foreach (var attempt in new[] { "first", "second" })
{
    var phases = new List<UploadPhase>();
    // Every progress callback is recorded, and Distinct below prints each phase once in first-seen
    // order.
    var result = await uploader.UploadStreamAsync(new MemoryStream(bytes), bytes.Length, p => phases.Add(p.Phase));
    Console.WriteLine($"{attempt} upload: fileId={result.FileId} size={result.Size} phases={string.Join(",", phases.Distinct())}");
}

var credential = await new DashboardCredentialReader(devMode: true).GetCredentialAsync();
// A null credential is printed as "none".
Console.WriteLine(credential is null
    ? "stored credential: none"
    : $"stored credential: {credential.UserName} ({credential.DatacenterCode}), expires {credential.TokenExpiresAt:o}");

sealed class DesktopAuthClient(HttpClient http) : CatalogApiClient(http)
{
    /// <summary>
    /// Posts a JSON body with emailOrUsername and password to the relative route under the base
    /// address.
    /// </summary>
    public Task<LoginResponse> LoginAsync(string name, string password) =>
        PostAsync<object, LoginResponse>("auth/desktop/login", new { emailOrUsername = name, password });
}

sealed record LoginResponse(LoginUser? User, string? Token, int TokenTtl);

sealed record LoginUser(long PersonId, string Name);
