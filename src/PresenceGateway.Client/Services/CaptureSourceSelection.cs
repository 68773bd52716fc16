/*
 * Builds the selectable capture-source list from the device catalogue, saved serials and rooms,
 * and reports whether the selection differs from what was saved. Serials compare
 * case-insensitively throughout.
 */
using PresenceGateway.Core.DTOs;
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client.Services;

public sealed class CaptureSourceSelection
{
    public CaptureSourceOption[] Options { get; private set; } = [];
    private HashSet<string> _saved = new(StringComparer.OrdinalIgnoreCase);

    public string[] SelectedSerials => Options.Where(option => option.IsSelected).Select(option => option.Serial).ToArray();
    public bool IsDirty => !_saved.SetEquals(SelectedSerials);

    public void Update(IEnumerable<RemoteDevice> devices, IEnumerable<string> savedSerials, IEnumerable<GatewayRoom> rooms)
    {
        // Must run before _saved is replaced, because IsDirty reads _saved. Unsaved picks survive
        // a refresh, and otherwise the saved serials are used.
        var selectedSet = (IsDirty ? SelectedSerials : savedSerials.ToArray()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _saved = savedSerials.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rooms without an Id are skipped. A duplicate Id makes ToDictionary throw.
        var roomNames = rooms.Where(room => room.Id.HasValue).ToDictionary(room => room.Id!.Value, room => room.DisplayName);
        // For repeated serials, the first device wins.
        var known = devices.DistinctBy(device => device.Serial, StringComparer.OrdinalIgnoreCase).ToArray();
        var options = known.Select(device => new CaptureSourceOption(device.Serial, device.Name, device.IpAddress,
            device.RoomId is { } roomId && roomNames.TryGetValue(roomId, out var name) ? name : "Sans salle",
            device.Approved, selectedSet.Contains(device.Serial))).ToList();
        // Selected serials with no matching device stay selected as placeholders. For example,
        // selected {A, B} with catalogue {a} adds B.
        foreach (var missing in selectedSet.Except(known.Select(device => device.Serial), StringComparer.OrdinalIgnoreCase))
            options.Add(new CaptureSourceOption(missing, "Pointeuse absente du catalogue", null, "—", false, true));
        Options = options.OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
}
