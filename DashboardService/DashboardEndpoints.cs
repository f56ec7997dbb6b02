/*
 * Registers the dashboard's HTTP API on a WebApplication as minimal-API routes: GUI status and
 * show/hide, service listing and rescan, deep-link navigation, version, status notifications from
 * services, module start/stop, a loopback-only shutdown, log retrieval, setup status, and
 * password- and CID-based login. Each handler gets its collaborators (the WebSocket hub, service
 * discovery, module host, log store, auth services) as injected parameters, forwards the work to
 * them and turns their results into JSON responses. Anything that should change the GUI is pushed
 * to connected clients through the hub. The service list passes through WithModuleStates, which
 * adds each module's current state to the discovery JSON before it is returned.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using DashboardService.CidAuth;
using DashboardService.ModuleHosting;
using Microsoft.AspNetCore.Http;

namespace DashboardService;

public static class DashboardEndpoints
{
    /// <summary>
    /// Handler parameters are filled by ASP.NET Core from registered services, the HttpContext, or,
    /// for LoginRequest, the JSON request body; the same app is returned so the call can be
    /// chained.
    /// </summary>
    public static WebApplication MapDashboardEndpoints(this WebApplication app)
    {
        // ====================================================================
        // SERVICE STATUS
        // ====================================================================

        app.MapGet("/api/status", (DashboardWebSocketHub hub) =>
        {
            // Only the three flags of the hub's GUI state snapshot are exposed.
            var status = hub.GetGuiState();
            return Results.Ok(new
            {
                available = status.Available,
                visible = status.Visible,
                minimized = status.Minimized
            });
        });

        // ====================================================================
        // SHOW/HIDE GUI
        // ====================================================================

        app.MapGet("/api/show", async (DashboardWebSocketHub hub) =>
        {
            // success only reflects that the send call returned without throwing, not that a
            // window actually appeared.
            await hub.SendGuiCommandAsync(new { type = "show" });
            return Results.Ok(new { success = true });
        });

        app.MapGet("/api/hide", async (DashboardWebSocketHub hub) =>
        {
            await hub.SendGuiCommandAsync(new { type = "hide" });
            return Results.Ok(new { success = true });
        });

        // ====================================================================
        // SERVICES DISCOVERY
        // ====================================================================

        app.MapGet("/api/services", (ServiceDiscovery discovery, IModuleHost moduleHost) =>
        {
            // Results.Content writes the string unchanged with the given content type, so the
            // already-serialized JSON is not encoded a second time.
            return Results.Content(WithModuleStates(discovery.GetServicesJson(), moduleHost), "application/json");
        });

        app.MapMethods("/api/rescan", new[] { "GET", "POST" }, async (ServiceDiscovery discovery, DashboardWebSocketHub hub, IModuleHost moduleHost) =>
        {
            // The service list is computed before the broadcast, and the response embeds it by
            // string interpolation; if WithModuleStates fell back to the raw discovery text, that
            // text is embedded as is.
            var services = WithModuleStates(discovery.GetServicesJson(), moduleHost);
            // Connected clients are notified through the hub before the HTTP response is written.
            await hub.BroadcastServicesUpdatedAsync();
            return Results.Content($"{{\"success\":true,\"services\":{services}}}", "application/json");
        });

        // ====================================================================
        // OPEN SERVICE (Deep linking from Vue)
        // ====================================================================

        app.MapGet("/api/open", async (HttpContext ctx, DashboardWebSocketHub hub) =>
        {
            // Only the first "service" query value is used; a missing or empty value returns 400
            // before any command reaches the GUI.
            var service = ctx.Request.Query["service"].FirstOrDefault();
            if (string.IsNullOrEmpty(service))
            {
                return Results.BadRequest(new { success = false, error = "service parameter required" });
            }

            // Show the window first, then navigate
            await hub.SendGuiCommandAsync(new { type = "show" });

            await hub.BroadcastNavigateAsync(service);

            return Results.Ok(new { success = true });
        });

        // ====================================================================
        // VERSION INFO
        // ====================================================================

        app.MapGet("/api/version", (ServiceDiscovery discovery) =>
        {
            var info = discovery.GetVersionInfo();
            return Results.Ok(info);
        });

        // ====================================================================
        // SERVICE STATUS NOTIFICATION
        // ====================================================================

        app.MapPost("/api/notify-status", async (HttpContext ctx, DashboardWebSocketHub hub) =>
        {
            ServiceStatusNotification? notification;
            try
            {
                // ReadFromJsonAsync throws on malformed JSON or a non-JSON content type; the bare
                // catch turns any such failure into a 400.
                notification = await ctx.Request.ReadFromJsonAsync<ServiceStatusNotification>();
            }
            catch
            {
                return Results.BadRequest(new { success = false, error = "Invalid JSON body" });
            }

            // A body of literal null deserializes to null without throwing, so it is rejected here
            // along with a missing serviceId.
            if (notification == null || string.IsNullOrEmpty(notification.ServiceId))
            {
                return Results.BadRequest(new { success = false, error = "serviceId is required" });
            }

            // A missing status defaults to "online", so a body carrying only a serviceId marks
            // that service online.
            var status = notification.Status ?? "online";

            // The alert path needs both the "critical-alert" type and a non-empty message; a
            // critical-alert with no message falls through to a plain status broadcast.
            if (notification.Type == "critical-alert" && !string.IsNullOrEmpty(notification.Message))
            {
                // Critical alert - show to user
                Console.WriteLine($"Critical alert from {notification.ServiceId}: {notification.Message}");
                // The alert goes to the GUI first, then the status broadcast carries the same
                // message so the service entry shows it too.
                await hub.SendGuiCommandAsync(new
                {
                    type = "alert",
                    serviceId = notification.ServiceId,
                    message = notification.Message
                });
                // Also update status
                await hub.BroadcastServiceStatusAsync(notification.ServiceId, status, notification.Message);
            }
            else
            {
                Console.WriteLine($"Service status: {notification.ServiceId} is {status}");
                await hub.BroadcastServiceStatusAsync(notification.ServiceId, status);
            }

            return Results.Ok(new { success = true });
        });

        // ====================================================================
        // MODULE START/STOP
        // ====================================================================

        app.MapPost("/api/start-service", async (HttpContext ctx, IModuleHost moduleHost) =>
        {
            // Although this is a POST, the module name comes from the query string, not the body.
            var service = ctx.Request.Query["service"].FirstOrDefault();
            if (string.IsNullOrEmpty(service))
            {
                return Results.BadRequest(new { success = false, error = "service parameter required" });
            }

            var result = await moduleHost.StartAsync(service, ctx.RequestAborted);
            // success is false only for the "not-found" status; every other outcome still returns
            // 200 with success true, and running and status carry the detail.
            return Results.Ok(new { success = result.Status != "not-found", running = result.Running, status = result.Status });
        });

        app.MapPost("/api/stop-service", async (HttpContext ctx, IModuleHost moduleHost) =>
        {
            var service = ctx.Request.Query["service"].FirstOrDefault();
            if (string.IsNullOrEmpty(service))
            {
                return Results.BadRequest(new { success = false, error = "service parameter required" });
            }

            // Unlike StartAsync, no request-abort token is passed here.
            var result = await moduleHost.StopAsync(service);
            // The stop response has no success field; callers read stopped and status instead.
            return Results.Ok(new { stopped = result.Stopped, status = result.Status });
        });

        // ====================================================================
        // SHUTDOWN — graceful full-app shutdown
        // ====================================================================
        //
        // Auth: loopback-only. Anything from a non-loopback IP gets 403; browser-origin
        // requests (Origin header present) get 403 as defence in depth.

        app.MapPost("/api/shutdown", (HttpContext ctx, IHostApplicationLifetime lifetime) =>
        {
            var remote = ctx.Connection.RemoteIpAddress;
            // A null remote address, which can occur when there is no network connection behind
            // the request, is treated like a non-loopback caller and refused.
            if (remote is null || !IPAddress.IsLoopback(remote))
            {
                return Results.StatusCode(403);
            }
            // Browsers attach an Origin header to cross-origin POSTs, so any request carrying one
            // is refused even when it arrives from loopback.
            if (ctx.Request.Headers.ContainsKey("Origin"))
            {
                return Results.StatusCode(403);
            }

            // Fire-and-forget with a small delay — lets the 202 response flush through
            // Kestrel before we tear down the host.
            _ = Task.Run(async () =>
            {
                // The handler returns at once while this task waits 150 ms, so the response can be
                // sent before StopApplication begins tearing down the host.
                await Task.Delay(150);
                lifetime.StopApplication();
            });

            // 202 signals that shutdown has been scheduled, not that it has finished.
            return Results.Accepted();
        });

        // ====================================================================
        // LOG ENDPOINT
        // ====================================================================

        app.MapGet("/api/logs", (HttpContext ctx, LogStore logStore) =>
        {
            var service = ctx.Request.Query["service"].FirstOrDefault();
            var level = ctx.Request.Query["level"].FirstOrDefault();
            var tailStr = ctx.Request.Query["tail"].FirstOrDefault();
            // Without a parseable tail the default of 100 is used: tail=abc yields 100, while
            // tail=-5 parses and is passed on as -5.
            var tail = 100;
            if (tailStr != null && int.TryParse(tailStr, out var t))
            {
                tail = t;
            }

            // service and level stay null when absent and are passed through as such.
            var entries = logStore.GetEntries(service, tail, level);
            return Results.Ok(new { entries, count = entries.Length });
        });

        // ====================================================================
        // SETUP ENDPOINTS
        // ====================================================================

        app.MapGet("/api/setup/status", (Catalog.DatabaseSetup.SetupStatus status) =>
        {
            // The SetupStatus instance is resolved from DI and serialized directly as the body.
            return Results.Ok(status);
        });

        // ====================================================================
        // AUTHENTICATION ENDPOINTS
        // ====================================================================

        app.MapPost("/api/auth/login", async (LoginRequest request, AuthService authService) =>
        {
            // IsNullOrWhiteSpace also rejects credentials made only of spaces.
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            {
                return Results.BadRequest(new { error = "Username and password are required" });
            }

            var result = await authService.LoginAsync(request.Username, request.Password);

            // Results.Json is used so the 401 can carry the auth service's error text, which
            // Results.Unauthorized cannot.
            if (!result.Success)
            {
                // Use 401 (Unauthorized) for invalid credentials
                return Results.Json(new { success = false, error = result.Error }, statusCode: 401);
            }

            return Results.Ok(new
            {
                success = true,
                userName = result.UserName,
                datacenter = result.Datacenter
            });
        });

        app.MapGet("/api/auth/status", async (AuthService authService) =>
        {
            var status = await authService.GetStatusAsync();
            return Results.Ok(new
            {
                authenticated = status.Authenticated,
                userName = status.UserName,
                datacenter = status.Datacenter
            });
        });

        app.MapPost("/api/auth/logout", async (AuthService authService) =>
        {
            await authService.LogoutAsync();
            // Logout reports success whenever LogoutAsync completes without throwing.
            return Results.Ok(new { success = true });
        });

        // ====================================================================
        // CID-BASED AUTHENTICATION ENDPOINTS
        // ====================================================================

        app.MapPost("/api/auth/cid-login", async (CidLoginService cidLogin, HttpContext ctx) =>
        {
            // CID login takes no credentials from the request; the abort token cancels the attempt
            // if the client disconnects.
            var result = await cidLogin.LoginWithCidAsync(ctx.RequestAborted);
            if (!result.Success)
            {
                // Failures add errorCode next to the error text.
                return Results.Json(
                    new { success = false, error = result.Error, errorCode = result.ErrorCode },
                    statusCode: 401);
            }
            return Results.Ok(new
            {
                success = true,
                userName = result.UserName,
                datacenter = result.Datacenter
            });
        });

        app.MapPost("/api/auth/cid-link", async (LoginRequest request, CidLoginService cidLogin, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            {
                return Results.BadRequest(new { error = "Username and password are required" });
            }

            // Linking uses the same username/password validation as a normal login, but the
            // request goes to the CID service and failures also carry errorCode.
            var result = await cidLogin.LinkAsync(request.Username, request.Password, ctx.RequestAborted);
            if (!result.Success)
            {
                return Results.Json(
                    new { success = false, error = result.Error, errorCode = result.ErrorCode },
                    statusCode: 401);
            }
            return Results.Ok(new
            {
                success = true,
                userName = result.UserName,
                datacenter = result.Datacenter
            });
        });

        return app;
    }

    /// <summary>
    /// Adds a "state" property to each service object; for example [{"code":"abc"}] becomes
    /// [{"code":"abc","state":...}], where the value is the ToString text of
    /// moduleHost.GetState("abc").
    /// </summary>
    private static string WithModuleStates(string servicesJson, IModuleHost moduleHost)
    {
        try
        {
            // JSON whose top level is not an array is returned unchanged.
            if (JsonNode.Parse(servicesJson) is not JsonArray array)
            {
                return servicesJson;
            }

            foreach (var node in array)
            {
                // Non-object entries are skipped but stay in the array.
                if (node is not JsonObject obj)
                {
                    continue;
                }

                // GetValue<string> throws when "code" is not a JSON string, such as a number; the
                // outer catch then drops the states for every entry and returns the original text.
                var code = obj["code"]?.GetValue<string>();
                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }

                // Any "state" already present in the discovery data is overwritten.
                obj["state"] = moduleHost.GetState(code).ToString();
            }

            return array.ToJsonString();
        }
        catch
        {
            // On any failure, including invalid JSON or GetState throwing, callers get the
            // discovery text unchanged.
            return servicesJson;
        }
    }
}
