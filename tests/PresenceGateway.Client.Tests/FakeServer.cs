/*
 * Stands in for the network in the client tests. Each SendAsync first appends a Request to
 * Requests, then calls the matching factory in Routes, or returns 404 when no route matches, so a
 * test can still assert on a request that had no route.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace PresenceGateway.Client.Tests;

// Answers by path (with its query first, then without) and records each request with its body.
public sealed class FakeServer : HttpMessageHandler
{
    public record Request(HttpMethod Method, Uri Uri, string? Authorization, string? ApiKey, string? Body);

    public List<Request> Requests { get; } = [];
    public Dictionary<string, Func<HttpResponseMessage>> Routes { get; } = [];

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, JsonSerializerOptions.Web), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Recording happens before routing, so a route factory can read the request it is
        // answering from Requests. Authorization keeps only the token after the scheme, and a
        // repeated apikey header makes Single throw.
        Requests.Add(new(request.Method, request.RequestUri!, request.Headers.Authorization?.Parameter,
            request.Headers.TryGetValues("apikey", out var key) ? key.Single() : null,
            request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
        // A key that carries a query, such as the password grant, matches only that exact query,
        // while a bare-path key matches whatever query the caller built.
        return Routes.TryGetValue(request.RequestUri!.PathAndQuery, out var route)
            || Routes.TryGetValue(request.RequestUri.AbsolutePath, out route)
            ? route() : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}
