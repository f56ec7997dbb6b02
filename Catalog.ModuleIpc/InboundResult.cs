namespace Catalog.ModuleIpc;

/// <summary>
/// Answer of an <see cref="IInboundRequestHandler"/>: the response status, the rejection reason
/// and the fields added to the response envelope.
/// </summary>
public sealed record InboundResult(string Status, string? Reason, IReadOnlyDictionary<string, object?>? Fields);
