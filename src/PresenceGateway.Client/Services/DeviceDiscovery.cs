/*
 * Keeps only discovered devices that are not yet registered, matching by serial ignoring case, or
 * by IP address and port when discovery reported no serial.
 */
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client.Services;

public static class DeviceDiscovery
{
    public static RemoteDiscoveredDevice[] NewDevices(IEnumerable<RemoteDiscoveredDevice> discovered,
        IEnumerable<RemoteDevice> registered) =>
        discovered.Where(found => !registered.Any(device => string.IsNullOrWhiteSpace(found.Serial)
            ? device.IpAddress == found.IpAddress && device.Port == found.Port
            : string.Equals(device.Serial, found.Serial, StringComparison.OrdinalIgnoreCase))).ToArray();
}
