/*
 * Holds one capture source the user can tick in a list. The device's serial, name, address, room
 * and approval are fixed at construction, and only IsSelected can change, raising PropertyChanged
 * so bound views refresh.
 */
using System.ComponentModel;

namespace PresenceGateway.Client.Services;

public sealed class CaptureSourceOption(string serial, string name, string? ipAddress, string roomName,
    bool approved, bool isSelected) : INotifyPropertyChanged
{
    public string Serial { get; } = serial;
    public string Name { get; } = name;
    public string? IpAddress { get; } = ipAddress;
    public string RoomName { get; } = roomName;
    public bool Approved { get; } = approved;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Assigning the current value returns early, so bindings are not notified for a change
            // that did not happen.
            if (isSelected == value) return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
