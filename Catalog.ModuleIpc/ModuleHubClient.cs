using System.Text.Json;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Cross-module signed-envelope RPC client over the dashboard's WS hub. Owns an inner
/// <see cref="HubConnection"/> for raw transport (connect / send-and-await-by-correlation /
/// reconnect) and adds the cross-module-crypto layer on top: signed request
/// envelopes, signed response verification, and the per-peer
/// "peer-doesn't-recognise-us-recover-and-retry-once" path.
///
/// Each backend module constructs one of these, RegisterHandler(...)s its mode-handler set,
/// and disposes it via <see cref="DisposeAsync"/> when it stops.
///
/// Outbound RPCs use the provided <see cref="ICrossModulePublicKeyDirectory"/> for peer
/// pubkey bookkeeping, so tests can inject an isolated instance.
/// </summary>
public sealed class ModuleHubClient : IAsyncDisposable
{
    private const string RequestType = "registry-request";
    private const string ResponseType = "registry-response";

    private readonly string _localServiceId;
    private readonly ModuleIdentity _identity;
    private readonly ICrossModulePublicKeyDirectory _peerDirectory;
    private readonly Func<string, string, bool, Exception> _exceptionFactory;
    private readonly CatalogLogger _log;
    private readonly HubConnection _hub;
    private readonly RegisterModuleHandler _registerModuleHandler;

    private readonly Dictionary<string, IInboundRequestHandler> _handlers =
        new(StringComparer.Ordinal);

    // Per-peer cache of "our register-module has succeeded against this peer". We
    // can't reuse _peerDirectory for this — that map also persists across our
    // own reconnects (it's a pubkey directory, not per-wire state), so a fresh WS
    // to the same peer wouldn't re-do the register-module handshake.
    private readonly Dictionary<string, bool> _moduleRegisteredOnPeer = new(StringComparer.Ordinal);

    // Guards EnsureModuleRegisteredAsync against concurrent first-call
    // RPCs to the same peer racing through the lazy register-module handshake.
    private readonly SemaphoreSlim _moduleRegisterGate = new(1, 1);

    /// <summary><paramref name="dashboardPort"/> is passed straight to the
    /// inner <see cref="HubConnection"/> for the loopback dial. When
    /// <paramref name="handleInboundRequests"/> is set, inbound requests are dispatched to
    /// the built-in register-module handler or to the registered mode handlers.</summary>
    public ModuleHubClient(int dashboardPort,
                           string localServiceId,
                           ModuleIdentity identity,
                           ICrossModulePublicKeyDirectory peerDirectory,
                           CatalogLogger log,
                           Func<string, string, bool, Exception> exceptionFactory,
                           bool handleInboundRequests,
                           TimeProvider? time = null,
                           bool disableLoop = false)
    {
        _localServiceId = localServiceId;
        _identity = identity;
        _peerDirectory = peerDirectory;
        _exceptionFactory = exceptionFactory;
        _log = log;
        _registerModuleHandler = new RegisterModuleHandler(localServiceId, identity, peerDirectory, log, time);
        _hub = new HubConnection(
            dashboardPort,
            localServiceId,
            RequestType,
            ResponseType,
            true,
            log,
            exceptionFactory,
            handleInboundRequests
                ? HandleInboundRequestAsync
                : null,
            time,
            disableLoop);
        // Drop cached per-peer register state on any transport flap —
        // peer's per-connection state is gone after the WS closes. The next
        // RPC will re-run register-module on the fresh connection.
        _hub.Connected += ResetPeerRegistrations;
        _hub.Disconnected += ResetPeerRegistrations;
    }

    public bool IsConnected => _hub.IsConnected;

    public void RegisterHandler(IInboundRequestHandler handler) => _handlers[handler.Mode] = handler;

    private void ResetPeerRegistrations()
    {
        lock (_moduleRegisteredOnPeer) _moduleRegisteredOnPeer.Clear();
    }


    /// <summary>
    /// Send a signed request-type envelope to peer and await the correlated response.
    /// The caller supplies a canonical-bytes builder closure invoked AFTER the requestId /
    /// requestedAt are minted.
    /// <paramref name="timeout"/> overrides the inner connection's default response-await.
    /// </summary>
    public async Task<JsonElement> SendRequestAsync(string peer,
                                                    string mode,
                                                    Func<string /*requestId*/, string /*requestedAt*/, byte[]> canonicalBuilder,
                                                    IReadOnlyDictionary<string, object?>? extras,
                                                    CancellationToken ct = default,
                                                    TimeSpan? timeout = null)
    {
        // Lazy register-module on this peer the first time we talk to them
        // this wire lifetime.
        await EnsureModuleRegisteredAsync(peer, ct);

        var response = await SendSignedAsync(peer, mode, canonicalBuilder, extras, ct, timeout);

        // Recovery path for "peer restarted and no longer knows us". If the peer
        // rejects with sender-not-registered OR module-not-registered, drop our
        // cached register state and re-run the register + retry once.
        bool retry = TryGetString(response, "status") != "approved" &&
                     TryGetString(response, "reason") is
                         "sender-not-registered"
                         or "module-not-registered";
        if (retry)
        {
            _log.Info($"Dashboard hub: '{peer}' no longer recognises this module (peer restart?) — re-running register-module and retrying once");
            lock (_moduleRegisteredOnPeer) _moduleRegisteredOnPeer.Remove(peer);
            await EnsureModuleRegisteredAsync(peer, ct);
            response = await SendSignedAsync(peer, mode, canonicalBuilder, extras, ct, timeout);
        }

        ThrowIfNotApproved(response);
        return response;
    }

    /// <summary>Single attempt — mints envelope, sends, awaits correlated response.</summary>
    private async Task<JsonElement> SendSignedAsync(string peer,
                                                    string mode,
                                                    Func<string /*requestId*/, string /*requestedAt*/, byte[]> canonicalBuilder,
                                                    IReadOnlyDictionary<string, object?>? extras,
                                                    CancellationToken ct,
                                                    TimeSpan? timeout = null)
    {
        var (requestId, requestedAt) = _hub.NewRequestEnvelope();
        byte[] canonical = canonicalBuilder(requestId, requestedAt);
        var envelope = NewEnvelope(peer, mode, requestId, requestedAt, canonical, extras);
        return await _hub.SendAndAwaitAsync(requestId, peer, envelope, ct, timeout);
    }

    private Dictionary<string, object?> NewEnvelope(string peer,
                                                     string mode,
                                                     string requestId,
                                                     string requestedAt,
                                                     byte[] canonical,
                                                     IReadOnlyDictionary<string, object?>? extras)
    {
        var envelope = new Dictionary<string, object?>
        {
            ["type"] = RequestType,
            ["to"] = peer,
            ["requestId"] = requestId,
            ["requesterId"] = _localServiceId,
            ["mode"] = mode,
            ["requestedAt"] = requestedAt,
            ["signature"] = _identity.SignBase64(canonical),
            ["signerPubkey"] = _identity.PublicKeyBase64,
        };
        if (extras is not null)
        {
            foreach (var (k, v) in extras)
                if (!envelope.ContainsKey(k)) envelope[k] = v;
        }
        return envelope;
    }

    /// <summary>
    /// Ensure this module has completed the one-time register-module on <paramref name="peerServiceId"/>
    /// (cached for the wire lifetime).
    ///
    /// Once-per-peer-per-wire flow:
    ///   - Send <c>register-module</c> (requesterId=_localServiceId, signerPubkey=ourPubB64,
    ///     signed over the canonical request including signerPubkey).
    ///   - Peer verifies the bundled pubkey against the signed request and records it
    ///     keyed by our connectionId.
    ///   - Peer responds {status, respondedAt, responderPubkey, signature} signed
    ///     under the request's requestId; verify against the response's bundled
    ///     responderPubkey.
    ///   - We populate our pubkey directory entry for the peer under the hub-stamped
    ///     _senderConnectionId.
    /// </summary>
    public async Task EnsureModuleRegisteredAsync(string peerServiceId,
                                                  CancellationToken ct = default)
    {
        if (IsPeerRegistered(peerServiceId)) return;

        await _moduleRegisterGate.WaitAsync(ct);
        try
        {
            if (IsPeerRegistered(peerServiceId)) return;

            var (requestId, requestedAt) = _hub.NewRequestEnvelope();
            string ourPubB64 = _identity.PublicKeyBase64;

            byte[] canonical = CrossModuleCanonical
                .BuildRegisterModuleRequest(peerServiceId,
                    requestId, _localServiceId, requestedAt, ourPubB64);
            var requestEnvelope = NewEnvelope(peerServiceId, "register-module",
                requestId, requestedAt, canonical,
                new Dictionary<string, object?> { ["requiresUserInteraction"] = false });

            JsonElement response = await _hub.SendAndAwaitAsync(
                requestId, peerServiceId, requestEnvelope, ct);
            ThrowIfNotApproved(response);

            // Parse + verify response.
            string? respPub = TryGetString(response, "responderPubkey");
            string? respondedAt = TryGetString(response, "respondedAt");
            string? respSig = TryGetString(response, "signature");
            if (string.IsNullOrEmpty(respPub) || string.IsNullOrEmpty(respondedAt) || string.IsNullOrEmpty(respSig))
                throw _exceptionFactory("malformed-response",
                    $"register-module response from '{peerServiceId}' missing responderPubkey / respondedAt / signature",
                    false);

            byte[] respPubBytes;
            byte[] respSigBytes;
            try
            {
                respPubBytes = Convert.FromBase64String(respPub);
                respSigBytes = Convert.FromBase64String(respSig);
            }
            catch (FormatException)
            {
                throw _exceptionFactory("bad-base64",
                    $"register-module response from '{peerServiceId}' carries malformed base64",
                    false);
            }
            if (respPubBytes.Length != 32)
                throw _exceptionFactory("bad-pubkey-length",
                    $"register-module response pubkey from '{peerServiceId}' is {respPubBytes.Length} bytes (expected 32)",
                    false);

            byte[] respCanon = CrossModuleCanonical
                .BuildRegisterModuleResponse(_localServiceId, requestId,
                    peerServiceId, respondedAt, respPub);
            if (!Ed25519Verifier.Verify(respPubBytes, respCanon, respSigBytes))
                throw _exceptionFactory("bad-signature",
                    $"register-module response from '{peerServiceId}' signature does not verify against declared pubkey",
                    false);

            // Server stamps _senderConnectionId on the wrapped response frame.
            // Populate the pubkey directory keyed by connectionId.
            string? peerConnId = TryGetString(response, "_senderConnectionId");
            if (string.IsNullOrEmpty(peerConnId))
                throw _exceptionFactory("malformed-response",
                    $"register-module response from '{peerServiceId}' missing hub-stamped _senderConnectionId",
                    false);
            _peerDirectory.Set(peerConnId, peerServiceId, respPubBytes);

            lock (_moduleRegisteredOnPeer) _moduleRegisteredOnPeer[peerServiceId] = true;
            _log.Info($"Dashboard hub: register-module handshake with '{peerServiceId}' complete");
        }
        finally { _moduleRegisterGate.Release(); }
    }

    private bool IsPeerRegistered(string peerServiceId)
    {
        lock (_moduleRegisteredOnPeer)
            return _moduleRegisteredOnPeer.TryGetValue(peerServiceId, out bool registered) && registered;
    }

    private async Task HandleInboundRequestAsync(JsonElement root, CancellationToken ct)
    {
        string? mode = TryGetString(root, "mode");
        string requestId = TryGetString(root, "requestId") ?? "";
        string requesterId = TryGetString(root, "requesterId") ?? "";

        // register-module (signed-envelope handshake to record the sender's
        // pubkey under their connectionId) is dispatched through
        // RegisterModuleHandler before the per-Mode IInboundRequestHandler registry.
        if (mode == "register-module")
        {
            var regResult = _registerModuleHandler.Handle(root);
            Dictionary<string, object?>? approvalFields = null;
            if (regResult.Approved)
            {
                approvalFields = new Dictionary<string, object?>
                {
                    ["respondedAt"] = regResult.RespondedAt,
                    ["responderPubkey"] = regResult.ResponderPubkeyBase64,
                    ["signature"] = regResult.SignatureBase64,
                };
            }
            await SendResponseAsync(
                regResult.RequestId ?? requestId,
                regResult.RequesterId ?? requesterId,
                regResult.Approved ? "approved" : "unavailable",
                regResult.Reason,
                approvalFields,
                ct);
            return;
        }

        if (mode is not null && _handlers.TryGetValue(mode, out var handler))
        {
            var response = await handler.HandleAsync(root);
            await SendResponseAsync(requestId, requesterId,
                response.Status, response.Reason, response.Fields, ct);
        }
        else
        {
            _log.Warn($"Dashboard hub: unsupported inbound mode='{mode}', responding malformed-envelope");
            await SendResponseAsync(requestId, requesterId,
                "unavailable", "malformed-envelope", null, ct);
        }
    }

    private Task SendResponseAsync(string requestId,
                                   string requesterId,
                                   string status,
                                   string? reason,
                                   IReadOnlyDictionary<string, object?>? fields,
                                   CancellationToken ct)
    {
        var envelope = new Dictionary<string, object?>
        {
            ["type"] = ResponseType,
            ["to"] = requesterId,
            ["requestId"] = requestId,
            ["status"] = status,
        };
        if (reason is not null) envelope["reason"] = reason;
        if (fields is not null)
        {
            foreach (var (k, v) in fields)
                envelope[k] = v;
        }
        return _hub.SendRawAsync(envelope, ct);
    }

    public void ThrowIfNotApproved(JsonElement response)
    {
        string? status = TryGetString(response, "status");
        if (status == "approved") return;
        string? reason = TryGetString(response, "reason");
        throw _exceptionFactory(reason ?? status ?? "unavailable",
            $"hub IPC not approved (status={status})",
            ParseBeforePersist(response));
    }

    private static bool ParseBeforePersist(JsonElement response)
    {
        string? phase = TryGetString(response, "phase");
        return phase == "before-persist";
    }

    private static string? TryGetString(JsonElement obj, string field) =>
        obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public async ValueTask DisposeAsync()
    {
        // Closing the hub fails a handshake that is waiting on its answer; the gate goes once
        // that handshake, and any caller queued behind it, has let go of it.
        await _hub.DisposeAsync();
        await _moduleRegisterGate.WaitAsync();
        _moduleRegisterGate.Dispose();
    }
}
