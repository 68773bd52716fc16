using System.Windows;

namespace PresenceGateway.Client;

public partial class App : Application
{
}
