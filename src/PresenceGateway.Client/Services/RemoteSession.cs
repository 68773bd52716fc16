/*
 * Keeps a signed-in session against a remote HTTPS server and wraps its desktop endpoints and a
 * separate authentication and REST host in typed calls. SignInAsync must run first. It validates
 * the server origin, fetches a configuration that names the authentication host and its API key,
 * then stores tokens. Every data call goes through EnsureToken, which refreshes the access token
 * under a semaphore before it nears expiry. It then goes through RequireSuccess or
 * RequireAuthorizedSuccess, which turn HTTP failures into ClientException and drop the tokens on
 * 401. Commands carry a request id that stays pending until the server reports them completed or
 * rejected.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PresenceGateway.Core.DTOs;
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client.Services;

/// <summary>
/// Only the token refresh is serialized; the other fields are read and written without locks.
/// </summary>
public sealed class RemoteSession : IDisposable
{
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    /// <summary>
    /// Single-slot gate, so concurrent callers that find the token near expiry trigger one refresh
    /// while the others wait and then see the new expiry.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);
    /// <summary>
    /// _server is the validated desktop origin and _authentication the origin announced by the
    /// configuration for token and REST calls; both end in a slash, so relative paths append to
    /// them.
    /// </summary>
    private Uri? _server, _authentication;
    private RemoteConfig? _configuration;
    private RemoteSnapshot? _snapshot;
    private string? _accessToken, _refreshToken;
    /// <summary>
    /// Local clock time derived from expires_in; after ClearAuthentication it is the default value,
    /// which always counts as expired.
    /// </summary>
    private DateTimeOffset _expiresAt;
    private bool _disposed;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; the two Respect flags make
    /// a null for a non-nullable member or a missing constructor parameter throw JsonException
    /// instead of yielding null or default.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// With the flags above, a token response lacking any of the three fields fails deserialization
    /// rather than producing an empty token.
    /// </summary>
    private sealed record AuthTokens(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>
    /// Redirects are turned off so a 3xx reaches RequireSuccess and is rejected instead of being
    /// followed silently.
    /// </summary>
    public RemoteSession() : this(new HttpClientHandler { AllowAutoRedirect = false })
    { }

    public RemoteSession(HttpMessageHandler handler, TimeProvider? time = null)
    {
        // The 25 s timeout covers each whole request, and a response body larger than 8 MiB fails
        // instead of being buffered.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25),
            MaxResponseContentBufferSize = 8L * 1024 * 1024,
        };
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Only the access token matters here: it is cleared on sign-out, on a 401 and on a refused
    /// refresh.
    /// </summary>
    public bool IsSignedIn => _accessToken is not null;
    public string? Email { get; private set; }
    public RemoteSessionInfo? SessionInfo { get; private set; }
    /// <summary>
    /// Falls back to a fixed name until a configuration has been read.
    /// </summary>
    public string ServerName => _configuration?.ServerName ?? "BasmaTime";
    public Uri? WebAddress => _server;
    /// <summary>
    /// Set by CommandAsync and cleared only when a result says completed or rejected;
    /// ClearAuthentication leaves it, so an unconfirmed command can still be checked after signing
    /// in again.
    /// </summary>
    public Guid? PendingRequestId { get; private set; }

    public async Task SignInAsync(string server, string email, string password,
        CancellationToken cancellationToken = default)
    {
        // Clearing first means a sign-in that fails at any later step leaves the session signed
        // out rather than on the previous account.
        ClearAuthentication();
        _server = ServerAddress.Parse(server);
        // Reset before the bootstrap request so a failure never pairs the new server with an old
        // configuration or authentication host.
        _configuration = null;
        _authentication = null;
        using HttpRequestMessage bootstrap = new(HttpMethod.Get,
            new Uri(_server, "desktop-api/config"));
        using var response = await SendAsync(bootstrap, cancellationToken);
        await RequireSuccess(response);
        _configuration = await ReadAsync<RemoteConfig>(response, cancellationToken);
        // The authentication origin is set only once the announced web address matches the chosen
        // server, and AuthRequest below depends on it.
        _authentication = ServerAddress.ValidateConfiguration(_server, _configuration);
        using var request = AuthRequest("token?grant_type=password",
            new { email = email.Trim(), password });
        using var login = await SendAsync(request, cancellationToken);
        // These two statuses mean bad credentials, so they get a specific message; other failures
        // fall through to the generic check.
        if (login.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            throw new ClientException("Connexion refusée. Vérifiez votre adresse e-mail et votre mot de passe.");
        await RequireSuccess(login);
        SetTokens(await ReadAsync<AuthTokens>(login, cancellationToken));
        Email = email.Trim();
    }

    public async Task<RemoteSnapshot> SnapshotAsync(CancellationToken cancellationToken = default)
    {
        // Dropped first so that a failed fetch leaves no stale revision for CommandAsync to send.
        _snapshot = null;
        using var request = await AuthorizedRequest(HttpMethod.Get, "desktop-api/snapshot",
            cancellationToken);
        using var response = await SendAsync(request, cancellationToken);
        await RequireAuthorizedSuccess(response);
        _snapshot = await ReadAsync<RemoteSnapshot>(response, cancellationToken);
        return _snapshot;
    }

    public async Task<RemoteSessionInfo> SessionInfoAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedRequest(HttpMethod.Get,
            "desktop-api/session", cancellationToken);
        using var response = await SendAsync(request, cancellationToken);
        await RequireAuthorizedSuccess(response);
        SessionInfo = await ReadAsync<RemoteSessionInfo>(response, cancellationToken);
        return SessionInfo;
    }

    public async Task<RemoteAccessUser[]> AccessUsersAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedRequest(HttpMethod.Get,
            "desktop-api/access", cancellationToken);
        using var response = await SendAsync(request, cancellationToken);
        await RequireAuthorizedSuccess(response);
        return await ReadAsync<RemoteAccessUser[]>(response, cancellationToken);
    }

    public async Task<RemoteDiscoveryResult> DiscoverAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedRequest(HttpMethod.Post,
            "desktop-api/discovery", cancellationToken);
        using var response = await SendAsync(request, cancellationToken);
        await RequireAuthorizedSuccess(response);
        return await ReadAsync<RemoteDiscoveryResult>(response, cancellationToken);
    }

    public async Task<GatewayRoom[]> RoomsAsync(CancellationToken cancellationToken = default)
    {
        using JsonDocument result = await SupabaseGetAsync(
            "rest/v1/rooms?select=id,code,name,building&order=code.asc", cancellationToken);
        // A row whose id is missing or not a GUID yields a null id; a missing code or name becomes
        // an empty string.
        return result.RootElement.EnumerateArray().Select(row =>
            new GatewayRoom(Guid.TryParse(Optional(row, "id"), out Guid id) ? id : null,
                Optional(row, "code") ?? "",
                Optional(row, "name") ?? "",
                Optional(row, "building"))).ToArray();
    }

    public async Task<GatewayScan[]> ScansAsync(string? serial = null,
        CancellationToken cancellationToken = default)
    {
        // Newest first by occurrence time with id as tie-breaker, capped at 100 rows.
        string path = "rest/v1/device_events?select=id,source_event_id,occurred_at,received_at,"
            + "serial_number,device_name,room_id,room_code,room_name,person_id,person_role,"
            + "person_name,user_identifier,card_uid,verification_method,processing_status,"
            + "attendance_status,error_message&order=occurred_at.desc,id.desc&limit=100";
        // The serial is trimmed and URL-escaped before the equality filter is appended, and blank
        // input adds no filter.
        if (!string.IsNullOrWhiteSpace(serial))
            path += "&serial_number=eq." + Uri.EscapeDataString(serial.Trim());
        using JsonDocument result = await SupabaseGetAsync(path, cancellationToken);
        // Missing required text becomes "", bad timestamps DateTimeOffset.MinValue and bad GUIDs
        // null, so a malformed row still maps instead of throwing.
        return result.RootElement.EnumerateArray().Select(row => new GatewayScan(
                Value(row, "id"),
                Optional(row, "source_event_id"),
                Date(row, "occurred_at"),
                Date(row, "received_at"),
                Value(row, "serial_number"),
                Optional(row, "device_name"),
                GuidValue(row, "room_id"),
                Optional(row, "room_code"),
                Optional(row, "room_name"),
                GuidValue(row, "person_id"),
                Optional(row, "person_role"),
                Optional(row, "person_name"),
                Optional(row, "user_identifier"),
                Optional(row, "card_uid"),
                Optional(row, "verification_method"),
                Optional(row, "processing_status"),
                Optional(row, "attendance_status"),
                Optional(row, "error_message")))
            .ToArray();
    }

    public async Task SetAccessAsync(Guid userId, bool enabled,
        CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedRequest(HttpMethod.Put,
            $"desktop-api/access/{userId:D}", cancellationToken);
        request.Content = JsonContent.Create(new RemoteAccessChange(enabled), options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await RequireAuthorizedSuccess(response);
    }

    public async Task<RemoteCommandResult> CommandAsync<T>(long revision, string kind,
        T args, CancellationToken cancellationToken = default)
    {
        // Reusing the pending id means a retry after an uncertain outcome is sent under the same
        // request id as before.
        Guid requestId = PendingRequestId ?? Guid.NewGuid();
        PendingRequestId = requestId;
        try
        {
            using var request = await AuthorizedRequest(HttpMethod.Post,
                "desktop-api/commands", cancellationToken);
            // The revision of the last fetched snapshot takes precedence; the caller's value is
            // used only when no snapshot is cached.
            request.Content = JsonContent.Create(new RemoteCommandRequest(requestId,
                _snapshot?.Revision ?? revision, kind, args), options: Json);
            using var response = await SendAsync(request, cancellationToken);
            await RequireAuthorizedSuccess(response);
            var result = await ReadAsync<RemoteCommandResult>(response, cancellationToken);
            AcceptResult(requestId, result);
            return result;
        }
        catch (ClientException) when (PendingRequestId is not null)
        {
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException or JsonException)
        {
            return Uncertain(requestId, revision);
        }
    }

    public async Task<RemoteCommandResult> CheckPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // Valid only while a command is pending, because a completed or rejected result clears the
        // id.
        if (PendingRequestId is not { } requestId)
            throw new ClientException("Aucune commande en attente de vérification.");
        using var request = await AuthorizedRequest(HttpMethod.Get,
            $"desktop-api/commands/{requestId:D}", cancellationToken);
        using var response = await SendAsync(request, cancellationToken);
        // A 404 is reported as uncertain with revision 0 and keeps the id pending rather than
        // failing.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new RemoteCommandResult(requestId, "uncertain", 0,
                "Le serveur ne retrouve pas encore cette commande. Elle n’a pas été renvoyée. "
                + "Conservez sa référence pour vérification.");
        await RequireAuthorizedSuccess(response);
        var result = await ReadAsync<RemoteCommandResult>(response, cancellationToken);
        AcceptResult(requestId, result);
        return result;
    }

    public async Task<bool> SignOutAsync()
    {
        // Captured before ClearAuthentication wipes it, since the logout call still needs it.
        string? token = _accessToken;
        ClearAuthentication();
        // Local sign-out has already happened, so with no token or no configuration this returns
        // true without a network call.
        if (token is null || _authentication is null || _configuration is null) return true;
        try
        {
            using var request = AuthRequest("logout?scope=local", null);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // CancellationToken.None keeps the logout request from being cancelled by any caller.
            using var response = await SendAsync(request, CancellationToken.None);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException)
        {
            // The local tokens stay cleared either way; false only reports that the server call
            // failed.
            return false;
        }
    }

    private async Task<HttpRequestMessage> AuthorizedRequest(HttpMethod method, string path,
        CancellationToken cancellationToken)
    {
        await EnsureToken(cancellationToken);
        // _server is non-null here because EnsureToken passed, which requires a completed sign-in.
        return new HttpRequestMessage(method, new Uri(_server!, path))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _accessToken) },
        };
    }

    private async Task<JsonDocument> SupabaseGetAsync(string path, CancellationToken cancellationToken)
    {
        await EnsureToken(cancellationToken);
        // Targets the authentication origin, not the desktop server, and sends the configured API
        // key next to the bearer token.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_authentication!, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Add("apikey", _configuration!.AnonKey);
        using var response = await SendAsync(request, cancellationToken);
        await RequireAuthorizedSuccess(response);
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// Missing and null properties become null, and strings are unwrapped. Any other kind returns
    /// its raw JSON, so a numeric 42 comes back as "42" and true as "true".
    /// </summary>
    private static string? Optional(JsonElement row, string name) =>
        !row.TryGetProperty(name, out JsonElement value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? null
            : value.ValueKind is JsonValueKind.String ? value.GetString() : value.GetRawText();

    private static string Value(JsonElement row, string name) => Optional(row, name) ?? "";

    private static Guid? GuidValue(JsonElement row, string name) =>
        Guid.TryParse(Optional(row, name), out Guid value) ? value : null;

    private static DateTimeOffset Date(JsonElement row, string name) =>
        DateTimeOffset.TryParse(Optional(row, name), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset value)
            ? value : DateTimeOffset.MinValue;

    /// <summary>
    /// Double-checked: the first test skips the semaphore when the token is fresh, and the second,
    /// after acquiring it, skips a refresh another caller has just done.
    /// </summary>
    private async Task EnsureToken(CancellationToken cancellationToken)
    {
        if (!IsSignedIn) throw new ClientException("Reconnectez-vous pour accéder au serveur.");
        // A token counts as expired 60 s early, so with expires_in 3600 the refresh starts about
        // 3540 s after it was issued.
        if (_expiresAt > _time.GetUtcNow().AddSeconds(60)) return;
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            if (!IsSignedIn) throw new ClientException("Reconnectez-vous pour accéder au serveur.");
            if (_expiresAt > _time.GetUtcNow().AddSeconds(60)) return;
            using var request = AuthRequest("token?grant_type=refresh_token",
                new { refresh_token = _refreshToken });
            using var response = await SendAsync(request, cancellationToken);
            // These statuses mean the refresh token is no longer accepted, so the session is
            // cleared; other error statuses throw below but keep the tokens.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden)
            {
                ClearAuthentication();
                throw new ClientException("Votre session a expiré. Reconnectez-vous.");
            }
            await RequireSuccess(response);
            SetTokens(await ReadAsync<AuthTokens>(response, cancellationToken));
        }
        finally
        {
            // Released in finally so a thrown exception or cancellation never leaves the gate
            // held.
            _refresh.Release();
        }
    }

    private HttpRequestMessage AuthRequest(string path, object? body)
    {
        // Every auth call is a POST under auth/v1 on the authentication origin, carrying the API
        // key from the configuration.
        var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(_authentication!, "auth/v1/" + path));
        request.Headers.Add("apikey", _configuration!.AnonKey);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        return request;
    }

    private void SetTokens(AuthTokens tokens)
    {
        // Blank tokens or a lifetime below one second clear the session, so a bad response can't
        // leave half-set credentials.
        if (string.IsNullOrWhiteSpace(tokens.AccessToken)
            || string.IsNullOrWhiteSpace(tokens.RefreshToken) || tokens.ExpiresIn < 1)
        {
            ClearAuthentication();
            throw new ClientException("La réponse de connexion du serveur est invalide.");
        }
        _accessToken = tokens.AccessToken;
        _refreshToken = tokens.RefreshToken;
        // The lifetime is capped at one day: expires_in 200000 is stored as now plus 86400 s.
        _expiresAt = _time.GetUtcNow().AddSeconds(Math.Min(tokens.ExpiresIn, 86400));
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
        => _http.SendAsync(request, cancellationToken);

    /// <summary>
    /// A JSON null body raises JsonException, which CommandAsync treats as an uncertain outcome.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response,
        CancellationToken cancellationToken)
        => await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
           ?? throw new JsonException("Réponse vide.");

    private static Task RequireSuccess(HttpResponseMessage response)
    {
        int status = (int)response.StatusCode;
        // 3xx statuses get their own message; with redirects disabled in the default constructor,
        // they arrive here unfollowed.
        if (status is >= 300 and < 400)
            throw new ClientException("Le serveur a demandé une redirection inattendue. Aucun identifiant n’a été transmis à cette autre adresse.");
        if (!response.IsSuccessStatusCode)
            throw new ClientException(
                $"Le serveur est indisponible ou non configuré pour le client (HTTP {status}).");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A 401 clears all tokens before throwing, while a 403 keeps the session because only this
    /// function is refused.
    /// </summary>
    private Task RequireAuthorizedSuccess(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            ClearAuthentication();
            throw new ClientException("La session est expirée ou refusée. Reconnectez-vous.");
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new ClientException("Votre compte BasmaTime n’a pas accès à cette fonction Desktop.");
        return RequireSuccess(response);
    }

    private void AcceptResult(Guid requestId, RemoteCommandResult result)
    {
        // The result must echo the id that was sent and use one of three known states; anything
        // else is treated as malformed JSON.
        if (result.RequestId != requestId || result.State is not ("completed" or "rejected" or "uncertain"))
            throw new JsonException("Résultat de commande incohérent.");
        // A final state ends the pending command and drops the snapshot, whose revision is now out
        // of date; "uncertain" leaves both.
        if (result.State is "completed" or "rejected")
        {
            PendingRequestId = null;
            _snapshot = null;
        }
    }

    private static RemoteCommandResult Uncertain(Guid requestId, long revision)
        => new(requestId, "uncertain", revision,
            "La réponse de cette commande n’est pas confirmée. Elle n’a pas été renvoyée. "
            + "Utilisez Vérifier la commande avant toute autre action.");

    /// <summary>
    /// Server, configuration and PendingRequestId are kept, so SignOutAsync can still reach the
    /// logout endpoint afterwards.
    /// </summary>
    private void ClearAuthentication()
    {
        _accessToken = null;
        _refreshToken = null;
        _expiresAt = default;
        Email = null;
        SessionInfo = null;
        _snapshot = null;
    }

    public void Dispose()
    {
        // Guarded so a second call does not dispose the client and semaphore again.
        if (_disposed) return;
        _disposed = true;
        ClearAuthentication();
        _configuration = null;
        _authentication = null;
        _server = null;
        _http.Dispose();
        _refresh.Dispose();
    }
}

public static class ServerAddress
{
    /// <summary>
    /// Canonical is this value with a trailing slash, the only server for which the alias below is
    /// accepted.
    /// </summary>
    public const string Default = "https://attendance.example";
    private static readonly Uri Canonical = new(Default + "/", UriKind.Absolute);
    private static readonly Uri PreviousPublicAlias = new(
        "https://attendance.203.0.113.10.sslip.io/", UriKind.Absolute);

    public static Uri Parse(string value)
    {
        // Only a bare HTTPS origin passes: no user info, query, fragment, or path other than the
        // root.
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.AbsolutePath is not ("/" or ""))
            throw new ClientException(
                "L’adresse du serveur doit être une origine HTTPS, sans chemin ni identifiants.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/", UriKind.Absolute);
    }

    public static Uri ValidateConfiguration(Uri server, RemoteConfig configuration)
    {
        // Only API version "1" with a non-blank API key is accepted.
        if (configuration.ApiVersion != "1" || string.IsNullOrWhiteSpace(configuration.AnonKey))
            throw new ClientException("La configuration de ce serveur n’est pas compatible avec ce client.");
        Uri web = Parse(configuration.WebUrl);
        // The announced web address must equal the chosen server; the one exception is the
        // canonical server announcing the fixed alias origin.
        if (web != server && (server != Canonical || web != PreviousPublicAlias))
            throw new ClientException("L’adresse web annoncée ne correspond pas au serveur choisi.");
        // The authentication URL passes the same HTTPS-origin checks and becomes the base for all
        // auth and REST calls.
        return Parse(configuration.SupabaseUrl);
    }
}

/// <summary>
/// Carries a message for failures this client detects itself, such as error statuses, invalid
/// addresses or a missing session.
/// </summary>
public sealed class ClientException(string message) : Exception(message);
