/*
 * Sets process-wide culture and Npgsql timestamp behaviour, then turns the command-line flags
 * (--port, --db-port, --dev, --services-path, --webroot) into ports and paths, falling back to
 * dev-mode or per-platform defaults. Console.Out is replaced by a LogWriter built over the
 * original stdout and a 10,000-entry LogBuffer. The database is checked, and migrated when ready,
 * before the web host is built, so the setup status that is registered as a singleton is fixed at
 * startup. The host then registers discovery, the WebSocket hub, the module host, the CID sign-in
 * services, named HttpClients and the EF Core context. Middleware runs in this order: exception
 * logging, the origin check, CORS, WebSockets, static files, the API, /ws and the SPA fallback.
 * READY:port goes to the raw stdout just before app.Run blocks, and the log store is disposed only
 * after the host stops.
 */
using System.Net.WebSockets;
using Catalog.Api;
using Catalog.DatabaseSetup;
using DashboardService;
using DashboardService.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using DashboardService.CidAuth;
using DashboardService.ModuleHosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Catalog.Dashboard;

// Force legacy timestamp behavior for Npgsql (timestamp without time zone)
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

// Threads that set no culture of their own format and parse numbers and dates invariantly, so log
// text and parsed values do not depend on the machine's locale.
System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

var portArg = args.FirstOrDefault(a => a.StartsWith("--port="));
var dbPortArg = args.FirstOrDefault(a => a.StartsWith("--db-port="));
int? dbPort = null;
// AsSpan(10) skips the ten characters of "--db-port=", so "--db-port=5433" gives 5433; a value
// that is not an integer leaves dbPort null, the same as passing no flag.
if (dbPortArg != null && int.TryParse(dbPortArg.AsSpan(10), out var parsedDbPort))
    dbPort = parsedDbPort;
// Only the exact argument "--dev" counts; "--dev=true" does not turn dev mode on.
var devMode = args.Contains("--dev");
int port;
// AsSpan(7) skips "--port=". A missing or unparsable value falls back by mode: "--port=abc" with
// --dev gives 61501, and without --dev gives 61001.
if (portArg != null && int.TryParse(portArg.AsSpan(7), out var p))
    port = p;
else
    port = devMode ? 61501 : 61001;

var servicesPathArg = args.FirstOrDefault(a => a.StartsWith("--services-path="));
string servicesPath;
// Precedence is the explicit flag, then services.d beside the binaries in dev mode, then the
// per-platform system location.
if (servicesPathArg != null)
    servicesPath = servicesPathArg["--services-path=".Length..];
else if (devMode)
    servicesPath = Path.Combine(AppContext.BaseDirectory, "services.d");
else if (OperatingSystem.IsWindows())
    servicesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Catalog", "Desktop", "services.d");
else
    servicesPath = "/var/libexec/catalog/desktop/services.d";

var webrootArg = args.FirstOrDefault(a => a.StartsWith("--webroot="));
string webRoot;
if (webrootArg != null)
    webRoot = webrootArg["--webroot=".Length..];
else if (devMode)
    webRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "client", "build"));
else
    webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");

var logDirectory = devMode
    ? Path.Combine(AppContext.BaseDirectory, "logs")
    : OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Catalog", "Logs")
        : "/var/log/catalog";

// The original stdout is kept before SetOut replaces it, so the READY line below can bypass the
// LogWriter.
var rawStdout = Console.Out;
var logBuffer = new LogBuffer(maxEntries: 10000);
Console.SetOut(new LogWriter(rawStdout, logBuffer));
var logStore = new LogStore(logDirectory);

// Database setup check
var dbName = devMode ? "catalog_dashboard_dev" : "catalog_dashboard";
var connectionString = DatabaseInitializer.BuildConnectionString(dbName, dbPort);
var dbInitializer = new DatabaseInitializer();
// Database progress messages go through Console.WriteLine and therefore through the LogWriter
// installed above.
var setupStatus = await dbInitializer.EnsureDatabaseReadyAsync(dbName, connectionString, dbPort, TimeSpan.FromSeconds(30),
    log: m => Console.WriteLine($"[Dashboard] {m}"));

// Startup continues when setup is required; endpoints get the status through the singleton
// registered further down.
Console.WriteLine(setupStatus.State == SetupState.Ready
    ? $"[Dashboard] Database: ready ({dbName})"
    : $"[Dashboard] Database: setup required - {setupStatus.Error}");

// Run migrations if database is ready
if (setupStatus.State == SetupState.Ready)
{
    // ProcessPath can be null, so the directory falls back to AppContext.BaseDirectory.
    var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    var migrationSource = Path.Combine(exeDir, "db");

    // Migrations are looked for in "db" beside the executable, then beside the base directory,
    // then, on non-Windows only, at the fixed system path; if none of these exists, migration is
    // skipped without a message.
    if (!Directory.Exists(migrationSource))
        migrationSource = Path.Combine(AppContext.BaseDirectory, "db");
    if (!Directory.Exists(migrationSource) && !OperatingSystem.IsWindows())
        migrationSource = "/var/libexec/catalog/desktop/db";

    if (Directory.Exists(migrationSource))
    {
        Console.WriteLine($"[Dashboard] Database: checking schema migrations from {migrationSource}...");
        var migrator = new SchemaMigrator();
        var result = await migrator.MigrateAsync(connectionString, migrationSource);
        // A failed migration is only logged, and the service starts anyway.
        if (result.Success)
            Console.WriteLine($"[Dashboard] Database: {result.Message}");
        else
            Console.WriteLine($"[Dashboard] Database: schema migration failed - {result.Error}");
    }
}

// Set content root to exe's directory so local appsettings.json is always found
var exeDirContent = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
// Content root is the executable's directory rather than the working directory, so starting the
// process from another folder does not change where configuration files are read from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = exeDirContent
});

// Configure logging - suppress ASP.NET Core's connection/request logging
builder.Logging.ClearProviders();
// One line per entry with no timestamp.
builder.Logging.AddSimpleConsole(options =>
{
    options.SingleLine = true;
    options.TimestampFormat = null;
});
// Only framework log entries of Warning and above are shown; Console.WriteLine output is not
// affected by this level.
builder.Logging.SetMinimumLevel(LogLevel.Warning);

// CORS
builder.Services.AddCors();

// Service discovery
var serviceDiscovery = new ServiceDiscovery(servicesPath);
// Hub and module host are built before the container so that the same instances are registered as
// singletons, handed to ModuleHost, and used by the shutdown callback.
var wsHub = new DashboardWebSocketHub();
wsHub.SetLogStore(logStore);
builder.Services.AddSingleton(serviceDiscovery);
builder.Services.AddSingleton(wsHub);

// Module host (service supervision)
var moduleHost = new ModuleHost(new ModuleHostOptions
{
    ServicesPath = servicesPath,
    DevMode = devMode,
    DbPort = dbPort
}, wsHub);
// Registered under the interface because the CID server locator resolves it as IModuleHost.
builder.Services.AddSingleton<IModuleHost>(moduleHost);

// Module auto-start
builder.Services.AddHostedService<AutoStartService>();

// Allow up to 45 s for a graceful shutdown
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(45));

// Log store
builder.Services.AddSingleton(logStore);

// Database setup status (injected for endpoints)
builder.Services.AddSingleton(setupStatus);

// API settings (dev/prod mode)
builder.Services.AddSingleton(new ApiSettings(devMode));

// Auth service
builder.Services.AddScoped<AuthService>();

// CID OAuth 2.0 integration
var desktopIdentityPath = devMode
    ? Path.Combine(AppContext.BaseDirectory, "module-id.bin")
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Catalog", "Desktop", "module-id.bin");
builder.Services.AddSingleton(new CidOidcOptions(devMode));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<CidLinkTokenCache>();
// Factory runs on first resolution and captures the port already chosen above.
builder.Services.AddSingleton<ICidConsentBroker>(_ =>
    new HubCidConsentBroker(port, desktopIdentityPath, new CatalogLogger("desktop")));
builder.Services.AddSingleton<ICidServerLocator>(sp =>
    new CidServerLocator(
        servicesPath,
        sp.GetRequiredService<IModuleHost>(),
        sp.GetRequiredService<IHttpClientFactory>().CreateClient("cid-locator")));
// Scoped because it takes DashboardDbContext, which AddDbContext registers as scoped.
builder.Services.AddScoped<CidLoginService>(sp => new CidLoginService(
    sp.GetRequiredService<DashboardDbContext>(),
    sp.GetRequiredService<IHttpClientFactory>().CreateClient("cid-noredirect"),
    sp.GetRequiredService<ICidServerLocator>(),
    sp.GetRequiredService<ICidConsentBroker>(),
    sp.GetRequiredService<ApiSettings>(),
    sp.GetRequiredService<CidOidcOptions>(),
    sp.GetRequiredService<CidLinkTokenCache>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CidLoginService>>()));

// Named HttpClient for central API calls (dev mode: skip TLS validation for the local dev host)
if (devMode)
{
    // Name "" is the default client name, so this configures the client that CreateClient()
    // returns with no name; in dev mode it accepts any server certificate.
    builder.Services.AddHttpClient("", client => client.DefaultRequestHeaders.UserAgent.ParseAdd("Catalog Dashboard Agent"))
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        });
}
else
{
    builder.Services.AddHttpClient("", client => client.DefaultRequestHeaders.UserAgent.ParseAdd("Catalog Dashboard Agent"));
}

// The locator gives up on a request after 3 seconds.
builder.Services.AddHttpClient("cid-locator", client => client.Timeout = TimeSpan.FromSeconds(3));

// AllowAutoRedirect = false hands a 3xx response back to the caller instead of following it.
builder.Services.AddHttpClient("cid-noredirect", client =>
{
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Catalog Dashboard Agent");
    client.Timeout = TimeSpan.FromSeconds(15);
})
.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
{
    AllowAutoRedirect = false,
    ServerCertificateCustomValidationCallback = devMode ? (_, _, _, _) => true : null
});

// Dashboard database
builder.Services.AddDbContext<DashboardDbContext>(options =>
    options.UseNpgsql(connectionString));

// Plain HTTP, listening on localhost only.
builder.WebHost.UseUrls($"http://localhost:{port}");

builder.Environment.WebRootPath = webRoot;

var app = builder.Build();

// Log unhandled exceptions in endpoint handlers
app.Use(async (ctx, next) =>
{
    // Registered first, so it wraps every later middleware and endpoint; the response holds only
    // the exception message, while the type and request line go to stderr.
    try { await next(ctx); }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"[ERROR] Unhandled exception in {ctx.Request.Method} {ctx.Request.Path}");
        Console.Error.WriteLine($"[ERROR] {ex.GetType().Name}: {ex.Message}");
        ctx.Response.StatusCode = 500;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsJsonAsync(new { error = ex.Message });
    }
});

// CORS: only pages served from this machine (the dashboard's own, its modules'). A page of any
// other site gets 403 for every request, the /ws hub's upgrade included, so it can neither call
// the API nor join the hub.
static bool IsLocalOrigin(string origin) => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers.Origin.ToString() is { Length: > 0 } origin && !IsLocalOrigin(origin))
    {
        ctx.Response.StatusCode = 403;
        return;
    }
    await next(ctx);
});
// Still needed to add the Access-Control headers and answer preflights for the local origins that
// got past the check above.
app.UseCors(policy => policy
    .SetIsOriginAllowed(IsLocalOrigin)
    .AllowAnyMethod()
    .AllowAnyHeader());

// WebSocket
app.UseWebSockets();

// Static files
app.UseDefaultFiles();
// UseDefaultFiles must come before this so that "/" is rewritten to index.html before the file is
// looked up.
app.UseStaticFiles();

// API endpoints
DashboardEndpoints.MapDashboardEndpoints(app);

// WebSocket endpoint
app.Map("/ws", async (HttpContext ctx, DashboardWebSocketHub hub) =>
{
    if (ctx.WebSockets.IsWebSocketRequest)
    {
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // RequestAborted ends the hub loop when the client disconnects or the server aborts the
        // request.
        await hub.HandleConnectionAsync(ws, ctx.RequestAborted);
    }
    else
    {
        // A plain HTTP request to /ws is refused with 400.
        ctx.Response.StatusCode = 400;
    }
});

// SPA fallback — serve index.html for any unmatched GET requests
app.MapFallbackToFile("index.html");

// Close all WebSocket connections when the app is shutting down so ASP.NET Core
// doesn't wait for clients to disconnect on their own (browsers keep sockets alive).
app.Lifetime.ApplicationStopping.Register(() => { wsHub.CloseAllAsync(); });

// READY signal (always via raw stdout)
rawStdout.WriteLine($"READY:{port}");
// Flushed at once so that whoever reads stdout sees the line without waiting for the writer's
// buffer.
rawStdout.Flush();

Console.WriteLine($"[Dashboard] Log directory: {logDirectory}");
Console.WriteLine($"[Dashboard] Centralized log store ready (ring: 10K entries, files: {logDirectory})");

// Blocks until the host shuts down; the log store below is disposed only after that.
app.Run();
await logStore.DisposeAsync();
