/*
 * Records used on both sides of the remote-administration API. They cover configuration and
 * session info, a full snapshot of devices, users, jobs and audit, and command requests with one
 * argument record per command kind. A request carries the snapshot Revision it was based on and an
 * Args object whose type depends on Kind. The result reports a State, a Revision and a message.
 */
namespace PresenceGateway.Core.Remote;

public sealed record RemoteConfig(string ApiVersion, string ServerName, string WebUrl, string SupabaseUrl, string AnonKey);

public sealed record RemoteSessionInfo(bool CanManageAccess);

public sealed record RemoteProfile(string Model, string Firmware, string FingerprintAlgorithm, string FaceAlgorithm);

/// <summary>
/// Online and LastSeenUtc change without any command, which is why DeviceConfiguration leaves them
/// out when comparing configurations.
/// </summary>
public sealed record RemoteDevice(string Serial, string Name, string? IpAddress, int Port, bool Approved, Guid? RoomId,
    RemoteProfile Profile, bool RetryInterruptedFingerprintCapture, bool Online, DateTimeOffset? LastSeenUtc);

public sealed record RemoteUser(Guid Id, string Pin, string Name, string SourceSerial, string[] AuthorizedSerials);

public sealed record RemoteStatus(int PendingScanFiles, bool GatewayStatusAvailable, DateTimeOffset? LastContactUtc,
    bool SynchronizationHasError);

public sealed record RemoteJob(string Kind, string Target, string State, DateTimeOffset CreatedUtc);

public sealed record RemoteAuditEntry(string Action, string Target, string Result, DateTimeOffset AtUtc);

public sealed record RemoteAutomaticEnrollment(string Serial, string Pin, string State, DateTimeOffset UpdatedUtc);

/// <summary>
/// Revision is the value a client copies into RemoteCommandRequest when acting on this snapshot.
/// </summary>
public sealed record RemoteSnapshot(long Revision, string State, string Message, DateTimeOffset ServerTimeUtc,
    RemoteDevice[] Devices, RemoteUser[] Users, int TemplateCount, RemoteJob[] Jobs, RemoteAuditEntry[] Audit,
    RemoteAutomaticEnrollment[] AutomaticEnrollments, RemoteStatus Status, Dictionary<string, int> JobCounts,
    string[] CaptureSources, bool AutomaticEnrollmentEnabled);

public sealed record RemoteAccessUser(Guid UserId, string Email, string Status, bool Enabled, bool Inherited);

public sealed record RemoteAccessChange(bool Enabled);

/// <summary>
/// Serial is null when discovery could not read one, and DeviceDiscovery then falls back to
/// matching by IP address and port.
/// </summary>
public sealed record RemoteDiscoveredDevice(string? Serial, string IpAddress, int Port, string Model);

public sealed record RemoteDiscoveryResult(RemoteDiscoveredDevice[] Devices, string[] Networks, string Message);

/// <summary>
/// RemoteCommandResult echoes RequestId, so a result can be matched to the request that produced
/// it.
/// </summary>
public sealed record RemoteCommandRequest(Guid RequestId, long Revision, string Kind, object? Args);

public sealed record RemoteCommandResult(Guid RequestId, string State, long Revision, string Message);

public sealed record ApproveDeviceArgs(string Serial, string Name, string Model, string IpAddress, int Port, Guid? RoomId);

public sealed record DeviceArgs(string Serial);

public sealed record SetProfileArgs(string Serial, RemoteProfile Profile, string Evidence);

public sealed record FingerprintRetryArgs(string Serial, bool Enabled);

public sealed record UpsertUserArgs(Guid? Id, string Pin, string Name, string SourceSerial, string[] AuthorizedSerials);

public sealed record UserArgs(Guid UserId);

public sealed record EnrollmentArgs(Guid UserId, string Modality, int Finger);

public sealed record CaptureSourcesArgs(string[] Serials);

public sealed record AutomaticEnrollmentArgs(bool Enabled);

public sealed record BackupArgs();
