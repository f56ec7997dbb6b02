/*
 * Gives typed API clients shared GET and POST helpers that all send through one injected
 * HttpClient. Each helper throws on a non-success status and reads JSON with
 * CatalogJsonOptions.Default, so every client reads and writes bodies by the same conventions. The
 * query-string variants turn a request object into a query string with QueryStringSerializer and
 * append it only when it is non-empty. GetOrDefaultAsync is the one helper that turns a 404 into
 * null instead of an exception.
 */
using System.Net;
using System.Net.Http.Json;

namespace Catalog.Api;

/// <summary>
/// Base class for all typed API clients.
/// Owns the HttpClient interaction — subclasses define the endpoint methods.
/// </summary>
public abstract class CatalogApiClient(HttpClient httpClient)
{
    /// <summary>GET with no query parameters.</summary>
    protected async Task<TResponse> GetAsync<TResponse>(
        string path,
        CancellationToken ct = default)
    {
        var response = await httpClient.GetAsync(path, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(CatalogJsonOptions.Default, ct);
    }

    /// <summary>GET with request object as query parameters.</summary>
    protected async Task<TResponse> GetAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        CancellationToken ct = default)
    {
        var qs = QueryStringSerializer.Serialize(request);
        // An empty query string leaves the path bare, with no dangling "?"; for example "items"
        // with "a=1&b=2" becomes "items?a=1&b=2".
        var url = string.IsNullOrEmpty(qs) ? path : $"{path}?{qs}";
        var response = await httpClient.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(CatalogJsonOptions.Default, ct);
    }

    protected async Task<TResponse?> GetOrDefaultAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        CancellationToken ct = default)
        where TResponse : class
    {
        var qs = QueryStringSerializer.Serialize(request);
        var url = string.IsNullOrEmpty(qs) ? path : $"{path}?{qs}";
        var response = await httpClient.GetAsync(url, ct);
        // The 404 check comes before EnsureSuccessStatusCode, so a missing resource returns null
        // while every other failure status still throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(CatalogJsonOptions.Default, ct);
    }

    /// <summary>POST with JSON body, discard response body.</summary>
    protected async Task PostAsync<TRequest>(
        string path,
        TRequest request,
        CancellationToken ct = default)
    {
        // The request body is written with the same shared options used for reading, so outgoing
        // values follow the same converters and null properties are omitted.
        var response = await httpClient.PostAsJsonAsync(path, request, CatalogJsonOptions.Default, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>POST with JSON body, deserialize response body.</summary>
    protected async Task<TResponse> PostAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        CancellationToken ct = default)
    {
        var response = await httpClient.PostAsJsonAsync(path, request, CatalogJsonOptions.Default, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(CatalogJsonOptions.Default, ct);
    }

    /// <summary>POST with no request body, deserialize response body.</summary>
    protected async Task<TResponse> PostAsync<TResponse>(
        string path,
        CancellationToken ct = default)
    {
        // Passing null content sends a POST with no body and no content headers.
        var response = await httpClient.PostAsync(path, null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(CatalogJsonOptions.Default, ct);
    }
}
