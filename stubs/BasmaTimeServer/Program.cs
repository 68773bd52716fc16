// Stand-in for the BasmaTime server: its desktop-api, its Supabase auth and REST endpoints and the client's
// update manifest. The real server commands the school's time clocks and can't be had here; this one keeps
// its state in memory, loaded from data.json, and serves only what RemoteSession and ClientUpdateService call.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PresenceGateway.Core.Remote;

var app = WebApplication.CreateBuilder(args).Build();
var json = JsonSerializerOptions.Web;
var data = JsonSerializer.Deserialize<StandInData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), json)!;
var installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, data.ClientUpdate.Installer));
var installerSha256 = Convert.ToHexString(SHA256.HashData(installer));
var accounts = data.Accounts.ToList();
var tokens = new Dictionary<string, (Guid Account, DateTimeOffset Expires)>();
var refreshTokens = new Dictionary<string, Guid>();
var devices = new List<RemoteDevice>();
var users = new List<RemoteUser>();
var jobs = new List<RemoteJob>();
var audit = new List<RemoteAuditEntry>();
var results = new Dictionary<Guid, RemoteCommandResult>();
string[] captureSources = [];
var automaticEnrollment = false;
long revision = 1;
var gate = new object();

string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
bool Super(Account account) => account.Role == "super_admin";

object Tokens(Guid account)
{
    string access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[access] = (account, DateTimeOffset.UtcNow.AddHours(1));
    refreshTokens[refresh] = account;
    // Token responses here carry only these four fields, whereas Supabase Auth also returns fields
    // such as expires_at and the user object.
    return new { access_token = access, refresh_token = refresh, expires_in = 3600, token_type = "bearer" };
}

Account? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && tokens.TryGetValue(header[7..], out var token) && token.Expires > DateTimeOffset.UtcNow
        ? accounts.FirstOrDefault(account => account.Id == token.Account) : null;
}

// Runs an action for a caller with Desktop access: 401 without a valid token, 403 without the access asked for.
IResult Authorized(HttpRequest request, Func<Account, IResult> action, bool superOnly = false)
{
    lock (gate)
    {
        if (Caller(request) is not { } account) return Results.Unauthorized();
        if (account.Status != "active" || !(account.Desktop || Super(account)) || (superOnly && !Super(account)))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        return action(account);
    }
}

// This stub requires a signed-in bearer token with Desktop access on REST routes in addition to
// the apikey header. Supabase itself accepts the anon key alone, subject to row-level security.
IResult Supabase(HttpRequest request, Func<IResult> action) =>
    request.Headers["apikey"] != data.AnonKey ? Results.Unauthorized()
        : Authorized(request, _ => action());

RemoteSnapshot Snapshot() => new(revision, "ready",
    "Serveur de remplacement : les pointeuses ne sont pas contactées.", DateTimeOffset.UtcNow,
    [.. devices], [.. users], 0, [.. Enumerable.Reverse(jobs)], [.. Enumerable.Reverse(audit).Take(50)], [],
    new RemoteStatus(0, true, DateTimeOffset.UtcNow, false),
    jobs.GroupBy(job => job.State).ToDictionary(group => group.Key, group => group.Count()),
    captureSources, automaticEnrollment);

RemoteDevice? Device(string serial) =>
    devices.FirstOrDefault(device => string.Equals(device.Serial, serial, StringComparison.OrdinalIgnoreCase));

void PutDevice(RemoteDevice device)
{
    devices.RemoveAll(known => string.Equals(known.Serial, device.Serial, StringComparison.OrdinalIgnoreCase));
    devices.Add(device);
}

(string State, string Message, string Target) Job(string kind, string target)
{
    jobs.Add(new RemoteJob(kind, target, "queued", DateTimeOffset.UtcNow));
    return ("completed", "Traitement mis en file.", target);
}

(string State, string Message, string Target) Execute(string kind, JsonElement args)
{
    T Args<T>() => args.Deserialize<T>(json)!;
    (string, string, string) NoDevice(string serial) => ("rejected", "Pointeuse inconnue : " + serial, serial);
    (string, string, string) NoUser(Guid id) => ("rejected", "Personne inconnue.", id.ToString());
    switch (kind)
    {
        case "device.approve":
        {
            var change = Args<ApproveDeviceArgs>();
            var known = Device(change.Serial);
            PutDevice(new RemoteDevice(change.Serial, change.Name, change.IpAddress, change.Port, true, change.RoomId,
                (known?.Profile ?? new RemoteProfile("", "", "", "")) with { Model = change.Model },
                known?.RetryInterruptedFingerprintCapture ?? false, known?.Online ?? false, known?.LastSeenUtc));
            return ("completed", $"Pointeuse {change.Serial} approuvée.", change.Serial);
        }
        case "device.profile":
        {
            var change = Args<SetProfileArgs>();
            if (Device(change.Serial) is not { } device) return NoDevice(change.Serial);
            PutDevice(device with { Profile = change.Profile });
            return ("completed", "Profil enregistré.", device.Serial);
        }
        case "device.fingerprint-retry":
        {
            var change = Args<FingerprintRetryArgs>();
            if (Device(change.Serial) is not { } device) return NoDevice(change.Serial);
            PutDevice(device with { RetryInterruptedFingerprintCapture = change.Enabled });
            return ("completed", "Relance des captures enregistrée.", device.Serial);
        }
        case "device.info" or "device.rebuild":
        {
            var serial = Args<DeviceArgs>().Serial;
            if (Device(serial) is not { } device) return NoDevice(serial);
            return kind == "device.rebuild" ? Job(kind, device.Serial) : ("completed",
                $"{device.Name} · {device.Profile.Model} · firmware {device.Profile.Firmware} · {device.IpAddress}:{device.Port}",
                device.Serial);
        }
        case "user.upsert":
        {
            var change = Args<UpsertUserArgs>();
            if (change.Id is { } id && users.All(user => user.Id != id)) return NoUser(id);
            var person = new RemoteUser(change.Id ?? Guid.NewGuid(), change.Pin, change.Name, change.SourceSerial,
                change.AuthorizedSerials);
            users.RemoveAll(user => user.Id == person.Id);
            users.Add(person);
            return ("completed", $"{person.Name} enregistré(e).", person.Pin);
        }
        case "user.import" or "user.sync" or "user.enroll":
        {
            var id = Args<UserArgs>().UserId;
            return users.FirstOrDefault(user => user.Id == id) is { } person ? Job(kind, person.Pin + " · " + person.Name) : NoUser(id);
        }
        case "capture.sources":
            captureSources = Args<CaptureSourcesArgs>().Serials;
            return ("completed", "Sources de capture enregistrées.", string.Join(", ", captureSources));
        case "capture.automatic":
            automaticEnrollment = Args<AutomaticEnrollmentArgs>().Enabled;
            return ("completed", automaticEnrollment ? "Enrôlement automatique activé." : "Enrôlement automatique désactivé.", "");
        case "storage.backup":
            return Job(kind, "stockage");
        default:
            return ("rejected", "Commande inconnue : " + kind, "");
    }
}

app.MapGet("/desktop-api/config", (HttpRequest request) =>
    new RemoteConfig("1", data.ServerName, Origin(request), Origin(request), data.AnonKey));

app.MapPost("/auth/v1/token", (HttpRequest request, [Microsoft.AspNetCore.Mvc.FromQuery(Name = "grant_type")] string grantType,
    JsonElement body) =>
{
    if (request.Headers["apikey"] != data.AnonKey) return Results.Unauthorized();
    string? Field(string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;
    lock (gate)
    {
        if (grantType == "password" && accounts.FirstOrDefault(account => account.Status == "active"
                && string.Equals(account.Email, Field("email"), StringComparison.OrdinalIgnoreCase)
                && account.Password == Field("password")) is { } account)
            return Results.Ok(Tokens(account.Id));
        if (grantType == "refresh_token" && Field("refresh_token") is { } refresh && refreshTokens.Remove(refresh, out var owner))
            return Results.Ok(Tokens(owner));
        return Results.BadRequest(new { error = "invalid_grant" });
    }
});

app.MapPost("/auth/v1/logout", (HttpRequest request) =>
{
    lock (gate)
        return tokens.Remove(request.Headers.Authorization.ToString().Replace("Bearer ", "")) ? Results.NoContent() : Results.Unauthorized();
});

app.MapGet("/desktop-api/session", (HttpRequest request) =>
    Authorized(request, account => Results.Ok(new RemoteSessionInfo(Super(account)))));

app.MapGet("/desktop-api/snapshot", (HttpRequest request) => Authorized(request, _ => Results.Ok(Snapshot())));

app.MapGet("/desktop-api/access", (HttpRequest request) => Authorized(request, _ => Results.Ok(accounts.Select(account =>
    new RemoteAccessUser(account.Id, account.Email, account.Status, account.Desktop || Super(account), Super(account)))), true));

app.MapPut("/desktop-api/access/{id:guid}", (HttpRequest request, Guid id, RemoteAccessChange change) =>
    Authorized(request, _ =>
    {
        var index = accounts.FindIndex(account => account.Id == id);
        if (index < 0) return Results.NotFound();
        if (Super(accounts[index]) || accounts[index].Status != "active") return Results.Conflict();
        accounts[index] = accounts[index] with { Desktop = change.Enabled };
        return Results.NoContent();
    }, true));

app.MapPost("/desktop-api/discovery", (HttpRequest request) => Authorized(request, _ =>
    Results.Ok(new RemoteDiscoveryResult(data.Discovery, data.Networks, "Détection simulée par le serveur de remplacement."))));

app.MapPost("/desktop-api/commands", (HttpRequest request, RemoteCommandRequest command) => Authorized(request, account =>
{
    if (results.TryGetValue(command.RequestId, out var kept)) return Results.Ok(kept);
    var (state, message, target) = command.Revision != revision
        ? ("rejected", "La configuration a changé sur le serveur. Actualisez puis recommencez.", "")
        : Execute(command.Kind, command.Args is JsonElement args ? args : default);
    if (command.Revision == revision)
    {
        if (state == "completed") revision++;
        audit.Add(new RemoteAuditEntry(command.Kind + " par " + account.Email, target, state, DateTimeOffset.UtcNow));
    }
    return Results.Ok(results[command.RequestId] = new RemoteCommandResult(command.RequestId, state, revision, message));
}));

app.MapGet("/desktop-api/commands/{id:guid}", (HttpRequest request, Guid id) =>
    Authorized(request, _ => results.TryGetValue(id, out var result) ? Results.Ok(result) : Results.NotFound()));

app.MapGet("/rest/v1/rooms", (HttpRequest request) =>
    Supabase(request, () => Results.Ok(data.Rooms.OrderBy(room => (string?)room["code"], StringComparer.Ordinal))));

app.MapGet("/rest/v1/device_events", (HttpRequest request, int? limit,
    [Microsoft.AspNetCore.Mvc.FromQuery(Name = "serial_number")] string? serial) =>
    Supabase(request, () => Results.Ok(data.DeviceEvents
        .Where(row => serial is null || (serial.StartsWith("eq.") && (string?)row["serial_number"] == serial[3..]))
        .OrderByDescending(row => DateTimeOffset.Parse((string)row["occurred_at"]!))
        .ThenByDescending(row => (long)row["id"]!)
        .Take(limit ?? 100))));

app.MapGet("/desktop-api/client-update", (HttpRequest request) => new
{
    version = data.ClientUpdate.Version,
    installerUrl = $"{Origin(request)}/downloads/{data.ClientUpdate.Installer}",
    sha256 = installerSha256,
});

app.MapGet("/downloads/" + data.ClientUpdate.Installer, () => Results.File(installer, "application/octet-stream"));

app.Run();

sealed record Account(Guid Id, string Email, string Password, string Role, string Status, bool Desktop);

sealed record StandInUpdate(string Version, string Installer);

sealed record StandInData(string ServerName, string AnonKey, StandInUpdate ClientUpdate, Account[] Accounts,
    string[] Networks, RemoteDiscoveredDevice[] Discovery, JsonObject[] Rooms,
    [property: System.Text.Json.Serialization.JsonPropertyName("device_events")] JsonObject[] DeviceEvents);
