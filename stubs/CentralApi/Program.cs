// Stand-in for the central Catalog API (a sign-in service, not rebuilt). It serves the desktop's
// password login, Catalog ID login and link routes for the users given as --user=name:password
// (person ids 1, 2, … in order, datacenter 1), and the prepare-or-complete chunked upload
// protocol, with every SHA-512 checked. Everything is kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

var port = args.FirstOrDefault(a => a.StartsWith("--port="))?["--port=".Length..] ?? "61600";
var users = args.Where(a => a.StartsWith("--user="))
    .Select((a, i) => (PersonId: i + 1, Parts: a["--user=".Length..].Split(':', 2)))
    .Select(u => new User(u.PersonId, u.Parts[0], u.Parts.ElementAtOrDefault(1) ?? ""))
    .ToList();
var cidLinks = new ConcurrentDictionary<string, long>();   // Catalog ID subject → person id
var chunks = new ConcurrentDictionary<string, byte[]>();   // SHA-512 → chunk bytes
var blobs = new ConcurrentDictionary<string, (string FileId, long Size)>();   // root → assembled file

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapPost("/auth/desktop/login", ([FromBody] JsonElement body) =>
    Results.Ok(CheckPassword(body, out var user) ?? SignedIn(user!)));

app.MapPost("/auth/desktop/cid-login", ([FromBody] JsonElement body) =>
{
    if (Subject(Str(body, "cidToken")) is not { } subject)
        return Results.Ok(new { error = new { invalidCidToken = true } });
    return cidLinks.TryGetValue(subject, out var personId)
        ? Results.Ok(SignedIn(users.First(u => u.PersonId == personId)))
        : Results.Ok(new { error = new { cidNotLinked = true } });
});

app.MapPost("/auth/desktop/cid-link", ([FromBody] JsonElement body) =>
{
    if (Subject(Str(body, "cidToken")) is not { } subject)
        return Results.Ok(new { error = new { invalidCidToken = true } });
    if (CheckPassword(body, out var user) is { } refused)
        return Results.Ok(refused);
    if (cidLinks.TryGetValue(subject, out var linked) && linked != user!.PersonId)
        return Results.Ok(new { error = new { cidAlreadyLinked = true } });
    if (cidLinks.Any(l => l.Value == user!.PersonId && l.Key != subject))
        return Results.Ok(new { error = new { personAlreadyLinked = true } });
    cidLinks[subject] = user!.PersonId;
    return Results.Ok(SignedIn(user));
});

app.MapPost("/uploads/blobs/{root}", (string root, [FromBody] JsonElement body) =>
{
    var hashes = body.GetProperty("chunks").EnumerateArray().Select(h => h.GetString() ?? "").ToArray();
    if (Sha512(Encoding.UTF8.GetBytes(string.Join(":", hashes))) != root)
        return Results.BadRequest(new { error = "root does not match the chunk list" });
    if (!blobs.ContainsKey(root))
    {
        var missing = hashes.Where(h => !chunks.ContainsKey(h)).Distinct().ToArray();
        if (missing.Length > 0)
            return Results.Ok(new { status = "pending", missingChunks = missing });
        blobs.TryAdd(root, (Guid.NewGuid().ToString("N"), hashes.Sum(h => (long)chunks[h].Length)));
    }
    var blob = blobs[root];
    return Results.Ok(new { status = "complete", fileId = blob.FileId, size = blob.Size });
});

app.MapPut("/uploads/chunks/{hash}", async (string hash, HttpRequest request) =>
{
    using var data = new MemoryStream();
    await request.Body.CopyToAsync(data);
    if (Sha512(data.ToArray()) != hash)
        return Results.BadRequest(new { error = "chunk does not match its hash" });
    chunks[hash] = data.ToArray();
    return Results.Ok(new { stored = hash });
});

Console.WriteLine($"READY:{port}");
app.Run();

// The error object of a refused sign-in, or null with the user when name and password match.
object? CheckPassword(JsonElement body, out User? user)
{
    user = users.FirstOrDefault(u => string.Equals(u.Name, Str(body, "emailOrUsername"), StringComparison.OrdinalIgnoreCase));
    if (user is null)
        return new { error = new { wrongEmail = true } };
    return user.Password == Str(body, "password") ? null : new { error = new { wrongPassword = true } };
}

object SignedIn(User user) => new
{
    user = new { personID = user.PersonId, name = user.Name, username = user.Name, datacenterID = 1 },
    token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
    tokenTtl = 3600
};

// The id_token is base64url JSON; its "sub" is the Catalog ID subject.
static string? Subject(string? idToken)
{
    try
    {
        var b64 = idToken!.Replace('-', '+').Replace('_', '/');
        var json = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        return Str(JsonDocument.Parse(json).RootElement, "sub");
    }
    catch (Exception)
    {
        return null;
    }
}

static string? Str(JsonElement obj, string name) =>
    obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static string Sha512(byte[] data) => Convert.ToHexStringLower(SHA512.HashData(data));

record User(long PersonId, string Name, string Password);
