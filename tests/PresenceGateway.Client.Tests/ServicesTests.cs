using System.Net;
using System.Security.Cryptography;
using PresenceGateway.Client.Services;
using PresenceGateway.Core.DTOs;
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client.Tests;

public sealed class ClientUpdateServiceTests
{
    private static readonly byte[] Installer = [1, 2, 3, 4];
    private readonly FakeServer _server = new();
    private readonly ClientUpdateService _updates;

    public ClientUpdateServiceTests()
    {
        _updates = new ClientUpdateService(new Uri("https://school.test/desktop-api/client-update"), _server);
        // The manifest gives a relative installer path and the hex SHA-256 of the four installer
        // bytes, so the real download verifies unless a test alters the hash or the file.
        _server.Routes["/desktop-api/client-update"] = () => FakeServer.Json(new
        {
            version = "1.2.0", installerUrl = "/downloads/setup.exe", sha256 = Convert.ToHexString(SHA256.HashData(Installer)),
        });
        _server.Routes["/downloads/setup.exe"] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) };
    }

    [Fact]
    public async Task OnlyANewerVersionIsOffered()
    {
        var update = await _updates.CheckAsync(new Version(1, 0, 0), default);

        Assert.Equal(new Version(1, 2, 0), update!.Version);
        // The relative installerUrl is resolved against the manifest's own address.
        Assert.Equal(new Uri("https://school.test/downloads/setup.exe"), update.InstallerAddress);
        // An equal version gets null back, so only a strictly newer one is offered.
        Assert.Null(await _updates.CheckAsync(new Version(1, 2, 0), default));
    }

    [Fact]
    public async Task DownloadWhoseHashDoesNotMatchIsDeleted()
    {
        // Replacing the hash with one that differs from the installer's forces verification to
        // fail after download.
        var update = (await _updates.CheckAsync(new Version(1, 0, 0), default))! with { Sha256 = new string('0', 64) };
        // DownloadAsync throws here and so returns no path, so counting matching temp files before
        // and after is how the test shows that the failed download left nothing behind.
        var before = Directory.GetFiles(Path.GetTempPath(), "BasmaTimeClient-*").Length;

        await Assert.ThrowsAsync<InvalidDataException>(() => _updates.DownloadAsync(update, default));

        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "BasmaTimeClient-*").Length);
    }

    [Fact]
    public async Task FileChangedAfterItsDownloadIsRefused()
    {
        var update = (await _updates.CheckAsync(new Version(1, 0, 0), default))!;
        var path = await _updates.DownloadAsync(update, default);
        // VerifyDownloadAsync re-reads the file on disk, so it passes right after download and
        // fails once the content changes.
        await ClientUpdateService.VerifyDownloadAsync(path, update, default);

        await File.AppendAllTextAsync(path, "x");

        await Assert.ThrowsAsync<InvalidDataException>(() => ClientUpdateService.VerifyDownloadAsync(path, update, default));
        ClientUpdateService.DeleteDownload(path);
        Assert.False(File.Exists(path));
    }
}

public sealed class DeviceRulesTests
{
    private static readonly Guid Hall = Guid.NewGuid();
    private static readonly RemoteDevice Device = new("SN1", "Hall", "192.0.2.1", 4370, true, Hall,
        new RemoteProfile("MB460", "6.6", "ZK10", "ZK7"), false, true, DateTimeOffset.UnixEpoch);

    [Fact]
    public void NewDevicesHideRegisteredClocksBySerialAndByAddress()
    {
        // sameSerial differs from SN1 only in case and address. sameAddress has no serial but the
        // registered address and port. otherPort changes only the port. other has a new serial at
        // the registered address.
        RemoteDiscoveredDevice sameSerial = new("sn1", "192.0.2.9", 4370, "MB460"), sameAddress = new(null, "192.0.2.1", 4370, "MB460"),
            otherPort = new(null, "192.0.2.1", 4371, "MB460"), other = new("SN2", "192.0.2.1", 4370, "MB460");

        // Only the first two are hidden, so here the serial match ignores case and an address
        // match hides only a device reporting no serial.
        Assert.Equal([otherPort, other], DeviceDiscovery.NewDevices([sameSerial, sameAddress, otherPort, other], [Device]));
    }

    [Fact]
    public void MatchesIgnoresLiveStatusAndCatchesAChangedRoom()
    {
        // Serial case, Online and LastSeenUtc do not count as differences, but a different RoomId
        // does.
        Assert.True(DeviceConfiguration.Matches(Device, Device with { Serial = "sn1", Online = false, LastSeenUtc = null }));
        Assert.False(DeviceConfiguration.Matches(Device, Device with { RoomId = Guid.NewGuid() }));
    }

    [Fact]
    public void CompletedApprovalMatchesOnlyForItsOwnClock()
    {
        var approval = new ApproveDeviceArgs("SN1", "Entrée", "SpeedFace", "192.0.2.5", 4371, null);
        // The approved clock takes every value from the approval, including the null room.
        var approved = Device with { Name = "Entrée", Profile = Device.Profile with { Model = "SpeedFace" }, IpAddress = "192.0.2.5", Port = 4371, RoomId = null };

        Assert.True(DeviceConfiguration.MatchesCompletedChange(Device, approved, approval));
        // The same change counts as completed only when the approval's serial is the clock's
        // serial.
        Assert.False(DeviceConfiguration.MatchesCompletedChange(Device, approved, approval with { Serial = "SN2" }));
    }

    [Fact]
    public void CaptureSourcesListAMissingSavedClockAndKeepAnUnsavedSelection()
    {
        var selection = new CaptureSourceSelection();
        RemoteDevice[] devices = [Device, Device with { Serial = "SN2", Name = "Cour" }];
        // The room's Guid is Hall, the one Device points to, and its two names combine as "A1 ·
        // Hall" in the option.
        GatewayRoom[] rooms = [new(Hall, "A1", "Hall", null)];

        // SN9 is saved but absent from the device list, so it still appears as an option, marked
        // not approved.
        selection.Update(devices, ["SN1", "SN9"], rooms);
        Assert.Equal(["SN1", "SN9"], selection.SelectedSerials);
        Assert.Equal("A1 · Hall", selection.Options.Single(option => option.Serial == "SN1").RoomName);
        Assert.False(selection.Options.Single(option => option.Serial == "SN9").Approved);

        var changed = 0;
        var cour = selection.Options.Single(option => option.Serial == "SN2");
        cour.PropertyChanged += (_, _) => changed++;
        // Selecting the option raises exactly one PropertyChanged.
        cour.IsSelected = true;
        Assert.Equal(1, changed);
        // Updating again with the same saved list keeps the unsaved SN2 selection, placed before
        // the saved ones, and marks the selection dirty.
        selection.Update(devices, ["SN1", "SN9"], rooms);
        Assert.Equal(["SN2", "SN1", "SN9"], selection.SelectedSerials);
        Assert.True(selection.IsDirty);
    }
}
