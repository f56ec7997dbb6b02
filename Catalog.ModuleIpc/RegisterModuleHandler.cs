using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Catalog.Dashboard;
using System.Text.Json;

namespace Catalog.ModuleIpc;

/// <summary>
/// Core handler for the <c>register-module</c> hub action — handles inbound
/// register-module requests arriving over the <see cref="HubConnection"/>.
///
/// Each peer's <see cref="ModuleHubClient"/> sends one signed <c>register-module</c> envelope
/// per peer before its first signed request. This type's <see cref="Handle"/> validates the
/// request and returns a typed <see cref="Result"/> the wire layer turns into a response envelope.
///
/// Wire contract:
/// <code>
///   request:  mode=register-module, requesterId, signerPubkey, signature, requestedAt.
///   response: status, respondedAt, responderPubkey, signature.
/// </code>
/// </summary>
public sealed class RegisterModuleHandler
{
    private readonly string _localServiceId;
    private readonly ModuleIdentity _localIdentity;
    private readonly ICrossModulePublicKeyDirectory _peerDirectory;
    private readonly TimeSpan _maxClockSkew;
    private readonly TimeProvider _time;
    private readonly CatalogLogger _log;

    public RegisterModuleHandler(string localServiceId,
                                 ModuleIdentity localIdentity,
                                 ICrossModulePublicKeyDirectory peerDirectory,
                                 CatalogLogger log,
                                 TimeProvider? time = null,
                                 TimeSpan? maxClockSkew = null)
    {
        _localServiceId = localServiceId;
        _localIdentity = localIdentity;
        _peerDirectory = peerDirectory;
        _log = log;
        _time = time ?? TimeProvider.System;
        _maxClockSkew = maxClockSkew ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>Result of <see cref="Handle"/>. On success, <see cref="ResponderPubkeyBase64"/>,
    /// <see cref="RespondedAt"/>, and <see cref="SignatureBase64"/> are populated and the caller
    /// constructs a response envelope with them. On failure, status=unavailable
    /// and <see cref="Reason"/> carries the rejection reason.
    /// Echoes <c>requesterId</c> + <c>requestId</c> back so the caller can re-route the
    /// response even when the inbound envelope was malformed in some other way.</summary>
    public sealed record Result(bool Approved,
                                string? Reason,
                                string? RequesterId,
                                string? RequestId,
                                string? RespondedAt,
                                string? ResponderPubkeyBase64,
                                string? SignatureBase64)
    {
        public static Result Approve(string requesterId,
                                     string requestId,
                                     string respondedAt,
                                     string responderPubkey,
                                     string signature) =>
            new(Approved: true,
                Reason: null,
                RequesterId: requesterId,
                RequestId: requestId,
                RespondedAt: respondedAt,
                ResponderPubkeyBase64: responderPubkey,
                SignatureBase64: signature);

        public static Result Reject(string reason,
                                    string? requesterId = null,
                                    string? requestId = null) =>
            new(Approved: false,
                Reason: reason,
                RequesterId: requesterId,
                RequestId: requestId,
                RespondedAt: null,
                ResponderPubkeyBase64: null,
                SignatureBase64: null);
    }

    /// <summary>
    /// Validate an inbound <c>register-module</c> envelope.
    /// </summary>
    public Result Handle(JsonElement envelope)
    {
        string? requestId = TryReadString(envelope, "requestId");
        string? requesterId = TryReadString(envelope, "requesterId");
        string? requestedAt = TryReadString(envelope, "requestedAt");
        string? signerPubB64 = TryReadString(envelope, "signerPubkey");
        string? signatureB64 = TryReadString(envelope, "signature");
        string? senderServiceId = TryReadString(envelope, "_senderServiceId");
        string? senderConnectionId = TryReadString(envelope, "_senderConnectionId");

        if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(requesterId)
            || string.IsNullOrEmpty(requestedAt)
            || string.IsNullOrEmpty(signerPubB64) || string.IsNullOrEmpty(signatureB64))
        {
            _log.Warn("register-module: rejected — missing-field");
            return Result.Reject("missing-field", requesterId, requestId);
        }

        // Destination binding. The hub-server stamps _senderServiceId on inbound
        // frames; if a peer lies about requesterId, we catch it here
        // before signature-checking.
        if (!string.IsNullOrEmpty(senderServiceId) && senderServiceId != requesterId)
        {
            _log.Warn($"register-module: rejected — requesterId='{requesterId}' but _senderServiceId='{senderServiceId}'");
            return Result.Reject("requester-mismatch", requesterId, requestId);
        }

        // _senderConnectionId is required for the per-socket pubkey directory
        // key. A missing value means the envelope was not stamped by the hub.
        if (string.IsNullOrEmpty(senderConnectionId))
        {
            _log.Warn($"register-module: rejected — missing _senderConnectionId for requesterId='{requesterId}'");
            return Result.Reject("missing-sender-connection-id", requesterId, requestId);
        }

        // Clock-skew window (5 minutes by default) on requestedAt vs our TimeProvider clock.
        if (!DateTimeOffset.TryParse(requestedAt, out var reqAt))
        {
            _log.Warn("register-module: rejected — bad-timestamp");
            return Result.Reject("bad-timestamp", requesterId, requestId);
        }
        DateTimeOffset now = _time.GetUtcNow();
        if ((now - reqAt).Duration() > _maxClockSkew)
        {
            _log.Warn($"register-module: rejected — clock-skew (request={reqAt:o}, now={now:o})");
            return Result.Reject("clock-skew", requesterId, requestId);
        }

        byte[] signerPub;
        byte[] signature;
        try
        {
            signerPub = Convert.FromBase64String(signerPubB64);
            signature = Convert.FromBase64String(signatureB64);
        }
        catch (FormatException)
        {
            _log.Warn("register-module: rejected — bad-base64");
            return Result.Reject("bad-base64", requesterId, requestId);
        }
        if (signerPub.Length != 32)
        {
            _log.Warn($"register-module: rejected — bad-pubkey-length ({signerPub.Length})");
            return Result.Reject("bad-pubkey-length", requesterId, requestId);
        }

        // Reconstruct the canonical bytes the requester signed over and verify.
        byte[] canon = CrossModuleCanonical
            .BuildRegisterModuleRequest(_localServiceId, requestId,
                requesterId, requestedAt, signerPubB64);
        if (!Ed25519Verifier.Verify(signerPub, canon, signature))
        {
            _log.Warn($"register-module: rejected — bad-signature for requesterId='{requesterId}'");
            return Result.Reject("bad-signature", requesterId, requestId);
        }

        // Populate the pubkey directory keyed by sender's connectionId so
        // subsequent signed traffic from it can be validated. Idempotent.
        _peerDirectory.Set(senderConnectionId, requesterId, signerPub);
        _log.Info($"register-module: accepted for requesterId='{requesterId}' on connection='{senderConnectionId}'");

        // Build + sign the response under our identity.
        string respondedAt = _time.GetUtcNow().ToString("o");
        string ourPubB64 = _localIdentity.PublicKeyBase64;
        byte[] respCanon = CrossModuleCanonical
            .BuildRegisterModuleResponse(requesterId, requestId,
                _localServiceId, respondedAt, ourPubB64);
        string respSig = _localIdentity.SignBase64(respCanon);

        return Result.Approve(requesterId, requestId, respondedAt, ourPubB64, respSig);
    }

    private static string? TryReadString(JsonElement obj, string field)
    {
        if (!obj.TryGetProperty(field, out var el)) return null;
        if (el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }
}
