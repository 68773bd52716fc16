/*
 * Records for rooms and attendance scans exchanged with the gateway.
 */
namespace PresenceGateway.Core.DTOs;

public sealed record GatewayRoom(Guid? Id, string Code, string Name, string? Building)
{
    /// <summary>
    /// A room with an empty code shows only its name. Otherwise, code B12 and name Lab give "B12 ·
    /// Lab".
    /// </summary>
    public string DisplayName => Code.Length == 0 ? Name : $"{Code} · {Name}";
}

public sealed record GatewayScan(
    string Id, string? SourceEventId, DateTimeOffset OccurredAt, DateTimeOffset ReceivedAt,
    string SerialNumber, string? DeviceName, Guid? RoomId, string? RoomCode, string? RoomName,
    Guid? PersonId, string? PersonRole, string? PersonName, string? DevicePin, string? CardUid,
    string? VerificationMethod, string? ProcessingStatus, string? AttendanceStatus, string? ErrorMessage);
