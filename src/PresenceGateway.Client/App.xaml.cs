using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace PresenceGateway.Client;

public partial class App : Application
{
}
