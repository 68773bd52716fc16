/*
 * Decides whether a device read back from the server still has an expected configuration. It
 * ignores the fields that change by themselves: serial casing, online state and last-seen time.
 * MatchesCompletedChange first applies a completed command's arguments to the baseline, so a
 * caller can confirm that the change took effect.
 */
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client.Services;

public static class DeviceConfiguration
{
    public static bool Matches(RemoteDevice baseline, RemoteDevice current) =>
        string.Equals(baseline.Serial, current.Serial, StringComparison.OrdinalIgnoreCase)
        && baseline with { Serial = current.Serial, Online = current.Online, LastSeenUtc = current.LastSeenUtc } == current;

    /// <summary>
    /// An unrecognised change type, or arguments naming another serial, gives false.
    /// </summary>
    public static bool MatchesCompletedChange(RemoteDevice baseline, RemoteDevice current, object? completedChange) =>
        completedChange switch
        {
            ApproveDeviceArgs approve when Same(baseline, approve.Serial) => Matches(baseline with
            {
                Name = approve.Name, Profile = baseline.Profile with { Model = approve.Model },
                IpAddress = approve.IpAddress, Port = approve.Port, RoomId = approve.RoomId, Approved = true,
            }, current),
            SetProfileArgs profile when Same(baseline, profile.Serial) =>
                Matches(baseline with { Profile = profile.Profile }, current),
            FingerprintRetryArgs retry when Same(baseline, retry.Serial) =>
                Matches(baseline with { RetryInterruptedFingerprintCapture = retry.Enabled }, current),
            _ => false,
        };

    private static bool Same(RemoteDevice device, string serial) =>
        string.Equals(device.Serial, serial.Trim(), StringComparison.OrdinalIgnoreCase);
}
