/*
 * Unit tests for the shared libraries: module identity files, the nonce replay window,
 * register-module envelope checks, manifest lookup, the Catalog JSON options, the API client's
 * query strings and the chunked uploader. RegisterModuleRequest builds a correctly signed
 * envelope, and single tests then spoil one field of it. RecordingHandler records request paths
 * and either answers by itself or forwards to a real handler. Only the chunked upload test starts
 * a process, the central API, through RunningProcess.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog.Api;
using Catalog.Dashboard;
using Catalog.Desktop.Discovery;
using Catalog.ModuleIpc;

namespace DashboardService.Tests;

/// <summary>The parts of the libraries that need no hub or program.</summary>
public class LibraryTests
{
    private static readonly CatalogLogger Log = new("test");

    [Fact]
    public void ModuleIdentity_IsCreatedThenReloaded_AndACorruptFileIsRefused()
    {
        // The nested folder doesn't exist yet, so LoadOrCreate is expected to create it along with
        // the file.
        var path = Path.Combine(Repo.TempDir(), "nested", "module-id.bin");
        var created = ModuleIdentity.LoadOrCreate(path, Log);
        // A second load reads the saved key instead of making a new one. Both loads then share the
        // public key, and a signature from one verifies with the other.
        var reloaded = ModuleIdentity.LoadOrCreate(path, Log);
        Assert.Equal(created.PublicKeyBase64, reloaded.PublicKeyBase64);
        var message = Encoding.UTF8.GetBytes("payload");
        Assert.True(Ed25519Verifier.Verify(created.PublicKeyBytes.ToArray(), message, Convert.FromBase64String(reloaded.SignBase64(message))));

        // The file is first cut to 40 bytes, then restored at full length with one bit of byte 40
        // flipped. Both forms must be refused with InvalidDataException.
        var bytes = File.ReadAllBytes(path);
        File.WriteAllBytes(path, bytes[..40]);
        Assert.Throws<InvalidDataException>(() => ModuleIdentity.LoadOrCreate(path, Log));
        bytes[40] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => ModuleIdentity.LoadOrCreate(path, Log));
    }

    [Fact]
    public void NonceWindow_RefusesRepeats_UntilTheyExpire_AndEvictsTheOldest()
    {
        var time = new ManualTime();
        // One-minute lifetime and room for two nonces, on a clock the test moves by hand.
        var window = new NonceWindow(TimeSpan.FromMinutes(1), maxEntries: 2, time);
        Assert.True(window.TryAccept("a"));
        Assert.False(window.TryAccept("a"));
        // An empty nonce is refused outright.
        Assert.False(window.TryAccept(""));

        // Two minutes later the first a has expired and is accepted again.
        time.Now += TimeSpan.FromMinutes(2);
        Assert.True(window.TryAccept("a"));
        time.Now += TimeSpan.FromSeconds(1);
        Assert.True(window.TryAccept("b"));
        time.Now += TimeSpan.FromSeconds(1);
        // Trace: a is taken at t, b at t+1s, and c at t+2s overflows the two slots and evicts a,
        // the oldest. a is then accepted again and evicts b, while c is still held and is refused.
        Assert.True(window.TryAccept("c"));
        Assert.True(window.TryAccept("a"));
        Assert.False(window.TryAccept("c"));
    }

    /// <summary>
    /// Each row either removes a field (null) or sets a bad value, and expects the matching reason.
    /// The last row changes requestId after signing, so only the signature check fails. A rejected
    /// envelope must leave no key in the directory.
    /// </summary>
    [Theory]
    [InlineData("requestId", null, "missing-field")]
    [InlineData("_senderServiceId", "someone-else", "requester-mismatch")]
    [InlineData("_senderConnectionId", null, "missing-sender-connection-id")]
    [InlineData("requestedAt", "yesterday-ish", "bad-timestamp")]
    [InlineData("requestedAt", "2000-01-01T00:00:00Z", "clock-skew")]
    [InlineData("signature", "%%%", "bad-base64")]
    [InlineData("signerPubkey", "AAAA", "bad-pubkey-length")]
    [InlineData("requestId", "req-2", "bad-signature")]
    public void RegisterModule_RejectsBadEnvelopes(string field, string? value, string reason)
    {
        var (handler, directory, envelope) = RegisterModuleRequest();
        if (value is null) envelope.Remove(field);
        else envelope[field] = value;

        var result = handler.Handle(JsonDocument.Parse(envelope.ToJsonString()).RootElement);

        Assert.Equal((false, reason), (result.Approved, result.Reason));
        Assert.Null(directory.Get("conn-1", "desktop"));
    }

    [Fact]
    public void RegisterModule_AcceptsASignedRequest_AndSignsItsAnswer()
    {
        var (handler, directory, envelope) = RegisterModuleRequest();
        var result = handler.Handle(JsonDocument.Parse(envelope.ToJsonString()).RootElement);

        // Acceptance stores the requester's key under its connection id and requester id.
        Assert.True(result.Approved);
        Assert.NotNull(directory.Get("conn-1", "desktop"));
        // The answer's signature is checked against canonical bytes rebuilt from the requester,
        // request id, responder, timestamp and responder key, using the key that the result
        // reports.
        var answer = CrossModuleCanonical.BuildRegisterModuleResponse("desktop", "req-1", "cid", result.RespondedAt!, result.ResponderPubkeyBase64!);
        Assert.True(Ed25519Verifier.Verify(Convert.FromBase64String(result.ResponderPubkeyBase64!), answer, Convert.FromBase64String(result.SignatureBase64!)));
    }

    [Fact]
    public void ManifestResolver_MatchesCodeBeforeFileName_IgnoringCase_AndSkipsUnreadableFiles()
    {
        var dir = Repo.TempDir();
        // exams.json has the code EX, while ex.json's own code is other. A lookup of ex therefore
        // shows whether the code wins over the file name.
        File.WriteAllText(Path.Combine(dir, "exams.json"), """{"code":"EX","port":1}""");
        File.WriteAllText(Path.Combine(dir, "ex.json"), """{"code":"other","port":2}""");
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{");

        // ex matches exams by its code, ignoring case, even though ex.json exists. The key
        // returned is the matched file's name without its extension.
        Assert.Equal("exams", ModuleManifestResolver.Resolve(dir, "ex")!.ModuleKey);
        Assert.Equal("exams", ModuleManifestResolver.Resolve(dir, "EXAMS")!.ModuleKey);
        // Other matches ex.json by its code, whose port is 2.
        Assert.Equal(2, ModuleManifestResolver.Resolve(dir, "Other")!.Manifest.Port);
        // broken.json cannot be parsed, so not even its file name gives a match.
        Assert.Null(ModuleManifestResolver.Resolve(dir, "broken"));
        // The install folder name is expected to be the key with a capital first letter.
        Assert.Equal("Exams", ModuleManifestResolver.InstallDirName("exams"));
    }

    [Fact]
    public void JsonOptions_WritePrefixedNumbersAndFixedDates_AndReadEveryAcceptedForm()
    {
        // The optional members are left null so that the written JSON shows them omitted.
        var value = new Sample(42, 7, 12.5m, null, new DateTime(2026, 12, 18, 9, 30, 0, 123, DateTimeKind.Utc), null,
            new DateOnly(2026, 1, 2), null, [1, 2, 3]);
        var json = JsonSerializer.Serialize(value, CatalogJsonOptions.Default);
        // Expected form: longs as Big:: strings, decimals as Dec:: strings, DateTime in UTC with
        // exactly three fraction digits, DateOnly as a plain date, and null members left out.
        Assert.Equal("""{"big":"Big::42","bigOrNull":"Big::7","amount":"Dec::12.5","when":"2026-12-18T09:30:00.123Z","day":"2026-01-02","bytes":"AQID"}""", json);
        // The round trip must match apart from Bytes. Bytes is cleared on both sides because
        // records compare arrays by reference.
        Assert.Equal(value with { Bytes = null }, JsonSerializer.Deserialize<Sample>(json, CatalogJsonOptions.Default)! with { Bytes = null });

        // Reading also accepts bare numbers and unprefixed numeric strings. An empty string reads
        // as null for a nullable member.
        var loose = JsonSerializer.Deserialize<Sample>("""
            {"big":42,"bigOrNull":"","amount":"3","amountOrNull":1.5,"when":"2026-12-18T09:30:00.000Z","whenOrNull":"",
             "day":"2026-01-02","dayOrNull":null,"bytes":null}
            """, CatalogJsonOptions.Default)!;
        Assert.Equal((42L, (long?)null, 3m, (decimal?)1.5m, (DateTime?)null, (DateOnly?)null, (byte[]?)null),
            (loose.Big, loose.BigOrNull, loose.Amount, loose.AmountOrNull, loose.WhenOrNull, loose.DayOrNull, loose.Bytes));
        // A date without the three fraction digits is refused with FormatException, so dates are
        // read more strictly than numbers.
        Assert.Throws<FormatException>(() => JsonSerializer.Deserialize<Sample>("""{"when":"2026-12-18T09:30:00Z"}""", CatalogJsonOptions.Default));
    }

    [Fact]
    public async Task ApiClient_BuildsQueryStrings_AndReads404AsNull()
    {
        var handler = new RecordingHandler();
        var client = new ItemsClient(new HttpClient(handler) { BaseAddress = new Uri("http://api.test/") });

        // The handler answers every call with count 5 unless the URL contains missing or broken.
        Assert.Equal(5, (await client.FindAsync(new Query("a b", 2)))!.Count);
        Assert.Equal(5, (await client.FindAsync(new Query(null, null)))!.Count);
        // A 404 becomes null; a 500 throws.
        Assert.Null(await client.FindAsync(new Query("missing", null)));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.FindAsync(new Query("broken", null)));
        await client.FindAsync(new Stamp(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), TimeSpan.FromMinutes(90),
            new DateTimeOffset(2026, 12, 18, 9, 30, 0, TimeSpan.FromHours(1))));
        // Property names keep their case and null properties are left out, so a query of only
        // nulls leaves no question mark. Values are percent-encoded: space as %20, colon as %3A
        // and plus as %2B.
        Assert.Equal(["/items?Name=a%20b&Page=2", "/items", "/items?Name=missing", "/items?Name=broken",
            "/items?Id=0f8fad5b-d9cb-469f-a165-70867728950e&Span=01%3A30%3A00&At=2026-12-18T09%3A30%3A00.0000000%2B01%3A00"], handler.Urls);
    }

    [Fact]
    public async Task ChunkedUpload_SendsOnlyMissingChunks_AndDeduplicatesAWholeFile()
    {
        // Runs the central API on a free port, so the uploader talks to a real server.
        await using var api = await RunningProcess.StartAsync(Repo.CentralApiExe, Repo.FreePort(), []);
        var handler = new RecordingHandler { InnerHandler = new HttpClientHandler() };
        var uploader = new ChunkedUploadClient(new HttpClient(handler) { BaseAddress = new Uri($"http://127.0.0.1:{api.Port}") });
        // One full chunk of random bytes is shared by every file. Each file adds a short tail, so
        // each file spans two chunks: the shared chunk and its tail.
        var shared = new byte[ChunkedUploadConstants.ChunkSize];
        Random.Shared.NextBytes(shared);
        byte[] File(string tail) => [.. shared, .. Encoding.UTF8.GetBytes(tail)];
        // Clears the recorded URLs, uploads, and counts the requests to the chunk route, which is
        // the number of chunks actually sent.
        async Task<(string FileId, int Puts)> UploadAsync(byte[] data)
        {
            handler.Urls.Clear();
            var result = await uploader.UploadStreamAsync(new MemoryStream(data), data.Length);
            Assert.Equal(data.Length, result.Size);
            return (result.FileId, handler.Urls.Count(u => u.StartsWith("/uploads/chunks/")));
        }

        // The first upload sends both chunks. The second already finds the shared chunk on the
        // server and sends one. Repeating the first file sends none and gets the same file id
        // back.
        var first = await UploadAsync(File("one"));
        var second = await UploadAsync(File("two"));
        var again = await UploadAsync(File("one"));

        Assert.Equal(2, first.Puts);
        Assert.Equal(1, second.Puts);
        Assert.Equal((first.FileId, 0), again);
        Assert.NotEqual(first.FileId, second.FileId);

        // A stream that stands after a header: the chunks are read again from there.
        var afterHeader = new MemoryStream([.. Encoding.UTF8.GetBytes("header"), .. File("three")]) { Position = 6 };
        // The size passed leaves out the 6-byte header, and the result must report that size.
        Assert.Equal(File("three").Length, (await uploader.UploadStreamAsync(afterHeader, File("three").Length)).Size);
    }

    /// <summary>
    /// Builds a register-module handler for cid with a fresh identity, and a desktop envelope
    /// signed over the canonical request bytes. The envelope carries the current time in round-trip
    /// format and the sender fields that the hub stamps.
    /// </summary>
    private static (RegisterModuleHandler, ICrossModulePublicKeyDirectory, JsonObject) RegisterModuleRequest()
    {
        var directory = new InMemoryCrossModulePublicKeyDirectory();
        var handler = new RegisterModuleHandler("cid", ModuleIdentity.LoadOrCreate(Path.Combine(Repo.TempDir(), "cid.bin"), Log), directory, Log);
        var requester = ModuleIdentity.LoadOrCreate(Path.Combine(Repo.TempDir(), "desktop.bin"), Log);
        var at = DateTimeOffset.UtcNow.ToString("o");
        var canonical = CrossModuleCanonical.BuildRegisterModuleRequest("cid", "req-1", "desktop", at, requester.PublicKeyBase64);
        return (handler, directory, new JsonObject
        {
            ["requestId"] = "req-1", ["requesterId"] = "desktop", ["requestedAt"] = at,
            ["signerPubkey"] = requester.PublicKeyBase64, ["signature"] = requester.SignBase64(canonical),
            ["_senderServiceId"] = "desktop", ["_senderConnectionId"] = "conn-1"
        });
    }

    private sealed record Sample(long Big, long? BigOrNull, decimal Amount, decimal? AmountOrNull, DateTime When,
        DateTime? WhenOrNull, DateOnly Day, DateOnly? DayOrNull, byte[]? Bytes);

    private sealed record Query(string? Name, int? Page);

    private sealed record Stamp(Guid Id, TimeSpan Span, DateTimeOffset At);

    private sealed record Found(int Count);

    /// <summary>
    /// Exposes the base class's GET helper, so tests can pass any record as the query object.
    /// </summary>
    private sealed class ItemsClient(HttpClient http) : CatalogApiClient(http)
    {
        public Task<Found?> FindAsync<TQuery>(TQuery query) => GetOrDefaultAsync<TQuery, Found>("items", query);
    }

    /// <summary>Records every URL; answers itself (404 for "missing", 500 for "broken") unless it wraps a real handler.</summary>
    private sealed class RecordingHandler : DelegatingHandler
    {
        public List<string> Urls { get; } = [];

        /// <summary>
        /// With a wrapped handler the request passes through to it; otherwise the answer is chosen
        /// from the URL just recorded.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Urls.Add(request.RequestUri!.PathAndQuery);
            if (InnerHandler is not null)
                return base.SendAsync(request, ct);
            var status = Urls[^1].Contains("missing") ? HttpStatusCode.NotFound
                : Urls[^1].Contains("broken") ? HttpStatusCode.InternalServerError : HttpStatusCode.OK;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent("""{"count":5}""", Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Clock whose current time the test sets directly. Only GetUtcNow is overridden.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
