/*
 * Drives RemoteSession against FakeServer, with a FakeTimeProvider so that token lifetime can be
 * advanced by hand. The constructor installs working routes for the desktop config, the password
 * grant and a snapshot at revision 42. Each test overrides a route before or after signing in to
 * simulate refusals, redirects, lost answers, expiry or revocation. In these tests sign-in fetches
 * the config from the given server and then posts credentials to the database host that the config
 * names. So requests 0, 1 and 2 are config, login and the first API call, and assertions inspect
 * them for hosts, headers and JSON bodies.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using PresenceGateway.Client.Services;
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client.Tests;

public sealed class RemoteSessionTests
{
    private const string Server = "https://school.test";
    private readonly FakeServer _server = new();
    /// <summary>
    /// The clock starts at a fixed instant and only moves when a test calls Advance, so expiry
    /// arithmetic in the refresh tests is exact.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero));
    private readonly RemoteSession _session;

    public RemoteSessionTests()
    {
        // The session sends through the shared handler, so every call it makes lands in
        // _server.Requests in order.
        _session = new RemoteSession(_server, _time);
        // The web address in this config equals Server, so the default route passes validation; a
        // test replaces it to make validation fail.
        _server.Routes["/desktop-api/config"] = () => FakeServer.Json(Config("1", Server));
        _server.Routes["/auth/v1/token?grant_type=password"] = () => Tokens("access-1", "refresh-1");
        _server.Routes["/desktop-api/snapshot"] = () => FakeServer.Json(new RemoteSnapshot(42, "ready", "", DateTimeOffset.UnixEpoch,
            [], [], 0, [], [], [], new RemoteStatus(0, true, null, false), [], [], false));
    }

    /// <summary>
    /// The fourth and fifth values reappear in the tests as the host of auth and REST requests and
    /// as their apikey header.
    /// </summary>
    private static RemoteConfig Config(string apiVersion, string webUrl) => new(apiVersion, "Lycée", webUrl, "https://db.school.test", "anon");

    /// <summary>
    /// expires_in of 3600 seconds is the lifetime that the refresh tests count down against.
    /// </summary>
    private static HttpResponseMessage Tokens(string access, string refresh) =>
        FakeServer.Json(new { access_token = access, refresh_token = refresh, expires_in = 3600 });

    /// <summary>
    /// The surrounding spaces check that the email is trimmed both in the stored Email and in the
    /// login body.
    /// </summary>
    private Task SignIn() => _session.SignInAsync(Server, " admin@school.test ", "secret");

    /// <summary>
    /// Parses the recorded body of the request at that index; it throws for a request sent without
    /// a body.
    /// </summary>
    private JsonElement Body(int index) => JsonDocument.Parse(_server.Requests[index].Body!).RootElement;

    /// <summary>
    /// Without an explicit id it echoes the requestId of the latest recorded request, which is the
    /// command being answered because FakeServer records before routing. Passing some other Guid
    /// simulates a result for a different request.
    /// </summary>
    private HttpResponseMessage Result(string state, Guid? requestId = null) => FakeServer.Json(new RemoteCommandResult(
        requestId ?? Body(_server.Requests.Count - 1).GetProperty("requestId").GetGuid(), state, 43, "ok"));

    [Fact]
    public async Task SignInThenSnapshot()
    {
        await SignIn();
        var snapshot = await _session.SnapshotAsync();

        Assert.Equal(42, snapshot.Revision);
        Assert.True(_session.IsSignedIn);
        Assert.Equal("admin@school.test", _session.Email);
        Assert.Equal(new Uri(Server + "/"), _session.WebAddress);
        // Index 1 is the password grant because index 0 is the config fetch.
        var login = _server.Requests[1];
        Assert.Equal("https://db.school.test/auth/v1/token?grant_type=password", login.Uri.AbsoluteUri);
        Assert.Equal("anon", login.ApiKey);
        Assert.Equal("admin@school.test", Body(1).GetProperty("email").GetString());
        // Index 2 is the snapshot call, which must carry the access token from the grant.
        Assert.Equal("access-1", _server.Requests[2].Authorization);
    }

    [Fact]
    public async Task BadPasswordIsRefused()
    {
        _server.Routes["/auth/v1/token?grant_type=password"] = () => FakeServer.Json(new { error = "invalid_grant" }, HttpStatusCode.BadRequest);

        var error = await Assert.ThrowsAsync<ClientException>(SignIn);

        Assert.StartsWith("Connexion refusée", error.Message);
        Assert.False(_session.IsSignedIn);
    }

    /// <summary>
    /// Version "2" fails the compatibility check and a foreign web address fails the match. Either
    /// way, a single recorded request proves no credentials left the client.
    /// </summary>
    [Theory]
    [InlineData("2", Server, "n’est pas compatible")]
    [InlineData("1", "https://other.test", "ne correspond pas")]
    public async Task IncompatibleServerIsRefusedBeforeCredentialsAreSent(string apiVersion, string webUrl, string message)
    {
        _server.Routes["/desktop-api/config"] = () => FakeServer.Json(Config(apiVersion, webUrl));

        var error = await Assert.ThrowsAsync<ClientException>(SignIn);

        Assert.Contains(message, error.Message);
        Assert.Single(_server.Requests);
    }

    /// <summary>
    /// The default server accepts a config whose web address is a different host, and the method
    /// returns the config's database address with a trailing slash added.
    /// </summary>
    [Fact]
    public void CanonicalServerAcceptsItsPreviousPublicAlias()
    {
        var supabase = ServerAddress.ValidateConfiguration(ServerAddress.Parse(ServerAddress.Default),
            Config("1", "https://attendance.203.0.113.10.sslip.io"));

        Assert.Equal(new Uri("https://db.school.test/"), supabase);
    }

    [Fact]
    public async Task RedirectIsRefused()
    {
        // FakeServer never follows redirects, so the refusal must come from the session reading
        // the 302 itself. The single recorded request shows that the Location target was never
        // contacted.
        _server.Routes["/desktop-api/config"] = () => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://other.test/") } };

        var error = await Assert.ThrowsAsync<ClientException>(SignIn);

        Assert.Contains("redirection", error.Message);
        Assert.Single(_server.Requests);
    }

    [Fact]
    public async Task AddressThatIsNotAnHttpsOriginIsRefused()
    {
        // Plain http and an address with a path beyond the origin are both rejected before
        // anything is sent.
        await Assert.ThrowsAsync<ClientException>(() => _session.SignInAsync("http://school.test", "admin@school.test", "secret"));
        await Assert.ThrowsAsync<ClientException>(() => _session.SignInAsync(Server + "/app", "admin@school.test", "secret"));

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task TokenIsRefreshedWhenItNearsExpiry()
    {
        _server.Routes["/auth/v1/token?grant_type=refresh_token"] = () => Tokens("access-2", "refresh-2");
        await SignIn();

        _time.Advance(TimeSpan.FromSeconds(3000));
        await _session.SnapshotAsync();
        _time.Advance(TimeSpan.FromSeconds(550));
        await _session.SnapshotAsync();

        var refresh = Assert.Single(_server.Requests, request => request.Uri.Query == "?grant_type=refresh_token");
        Assert.Equal("refresh-1", JsonDocument.Parse(refresh.Body!).RootElement.GetProperty("refresh_token").GetString());
        Assert.Equal("access-2", _server.Requests[^1].Authorization);
    }

    [Fact]
    public async Task RefusedRefreshSignsOut()
    {
        _server.Routes["/auth/v1/token?grant_type=refresh_token"] = () => new HttpResponseMessage(HttpStatusCode.BadRequest);
        await SignIn();
        // At 3550 s the token is 50 s from expiry, inside the refresh window, so the snapshot
        // attempts a refresh that the route refuses with 400.
        _time.Advance(TimeSpan.FromSeconds(3550));

        var error = await Assert.ThrowsAsync<ClientException>(() => _session.SnapshotAsync());

        Assert.Contains("expiré", error.Message);
        Assert.False(_session.IsSignedIn);
    }

    [Fact]
    public async Task ForbiddenIsExplainedAndUnauthorizedSignsOut()
    {
        await SignIn();
        // A 403 yields an explanatory error but keeps the session, while the 401 that follows ends
        // it.
        _server.Routes["/desktop-api/snapshot"] = () => new HttpResponseMessage(HttpStatusCode.Forbidden);
        var forbidden = await Assert.ThrowsAsync<ClientException>(() => _session.SnapshotAsync());
        Assert.Contains("n’a pas accès", forbidden.Message);
        Assert.True(_session.IsSignedIn);

        _server.Routes["/desktop-api/snapshot"] = () => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        await Assert.ThrowsAsync<ClientException>(() => _session.SnapshotAsync());
        Assert.False(_session.IsSignedIn);
    }

    [Fact]
    public async Task ScansOfOneClockAreReadFromSupabaseWithMissingFields()
    {
        // The route has no query, so it matches whatever filter the session builds. The row lacks
        // received_at and a person name, carries a numeric id, and has room_id "none".
        _server.Routes["/rest/v1/device_events"] = () => FakeServer.Json(new object[]
        {
            new { id = 7, serial_number = "SN 1", user_identifier = "1001", occurred_at = "2026-12-01T08:00:00Z", room_id = "none" },
        });
        await SignIn();

        // The padded serial is trimmed, and its inner space is percent-encoded in the eq filter.
        var scan = Assert.Single(await _session.ScansAsync(" SN 1 "));

        var request = _server.Requests[^1];
        Assert.Equal("db.school.test", request.Uri.Host);
        Assert.Equal("anon", request.ApiKey);
        Assert.EndsWith("&serial_number=eq.SN%201", request.Uri.Query);
        // The numeric id 7 arrives as the string "7", and user_identifier becomes DevicePin.
        Assert.Equal(("7", "1001", "SN 1"), (scan.Id, scan.DevicePin, scan.SerialNumber));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero), scan.OccurredAt);
        // A missing received_at leaves the default MinValue rather than failing the read.
        Assert.Equal(DateTimeOffset.MinValue, scan.ReceivedAt);
        Assert.Null(scan.RoomId);
        Assert.Null(scan.PersonName);
    }

    [Fact]
    public async Task CommandIsSentWithTheSnapshotRevisionAndItsResultAccepted()
    {
        _server.Routes["/desktop-api/commands"] = () => Result("completed");
        await SignIn();
        // Taking a snapshot first is what lets the command carry revision 42.
        await _session.SnapshotAsync();

        var result = await _session.CommandAsync(7, "device.approve", new ApproveDeviceArgs("SN1", "Hall", "MB460", "192.0.2.1", 4370, null));

        var body = Body(_server.Requests.Count - 1);
        Assert.Equal(42, body.GetProperty("revision").GetInt64());
        Assert.Equal("device.approve", body.GetProperty("kind").GetString());
        Assert.Equal(4370, body.GetProperty("args").GetProperty("port").GetInt32());
        Assert.Equal("completed", result.State);
        // A completed result with the matching requestId clears the pending request.
        Assert.Null(_session.PendingRequestId);
    }

    [Fact]
    public async Task LostAnswerStaysPendingUntilChecked()
    {
        // Throwing from the route simulates a request whose answer never came back. CommandAsync
        // returns an uncertain result instead of throwing and keeps the id as pending.
        _server.Routes["/desktop-api/commands"] = () => throw new HttpRequestException("lost");
        await SignIn();

        var lost = await _session.CommandAsync(7, "storage.backup", new BackupArgs());
        Assert.Equal("uncertain", lost.State);
        Assert.Equal(lost.RequestId, _session.PendingRequestId);

        var check = $"/desktop-api/commands/{lost.RequestId:D}";
        // No route exists yet for the status path, so the 404 leaves the command uncertain and
        // still pending.
        var unknown = await _session.CheckPendingAsync();
        Assert.Equal(check, _server.Requests[^1].Uri.AbsolutePath);
        Assert.Equal("uncertain", unknown.State);
        Assert.Equal(lost.RequestId, _session.PendingRequestId);

        // Once the status route answers with the same id, the pending request is resolved and
        // cleared.
        _server.Routes[check] = () => Result("completed", lost.RequestId);
        Assert.Equal("completed", (await _session.CheckPendingAsync()).State);
        Assert.Null(_session.PendingRequestId);
    }

    [Fact]
    public async Task ResultForAnotherRequestIsRefused()
    {
        // A completed result carrying a foreign requestId is not trusted, so the command stays
        // uncertain and pending.
        _server.Routes["/desktop-api/commands"] = () => Result("completed", Guid.NewGuid());
        await SignIn();

        var result = await _session.CommandAsync(7, "storage.backup", new BackupArgs());

        Assert.Equal("uncertain", result.State);
        Assert.Equal(result.RequestId, _session.PendingRequestId);
    }

    [Fact]
    public async Task AccessIsListedAndChanged()
    {
        var user = new RemoteAccessUser(Guid.NewGuid(), "staff@school.test", "active", true, false);
        _server.Routes["/desktop-api/access"] = () => FakeServer.Json(new[] { user });
        // The per-user PUT path is built from the Guid in D format and answers 204 with no body.
        _server.Routes[$"/desktop-api/access/{user.UserId:D}"] = () => new HttpResponseMessage(HttpStatusCode.NoContent);
        await SignIn();

        Assert.Equal(user, Assert.Single(await _session.AccessUsersAsync()));
        await _session.SetAccessAsync(user.UserId, false);

        var change = _server.Requests[^1];
        Assert.Equal(HttpMethod.Put, change.Method);
        Assert.False(Body(_server.Requests.Count - 1).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task SignOutReportsWhetherTheServerRevokedTheSession()
    {
        // A failed logout makes SignOutAsync return false, yet the session is still cleared
        // locally. The last request shows logout went to the database host with the current access
        // token.
        _server.Routes["/auth/v1/logout?scope=local"] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        await SignIn();
        Assert.False(await _session.SignOutAsync());
        Assert.False(_session.IsSignedIn);
        Assert.Equal(("db.school.test", "access-1"), (_server.Requests[^1].Uri.Host, _server.Requests[^1].Authorization));

        _server.Routes["/auth/v1/logout?scope=local"] = () => new HttpResponseMessage(HttpStatusCode.NoContent);
        // Signing in again after a local sign-out works, and a 204 from logout makes the call
        // report true.
        await SignIn();
        Assert.True(await _session.SignOutAsync());
    }
}
