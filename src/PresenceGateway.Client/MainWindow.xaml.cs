/*
 * Runs a WPF desktop client that signs in to a remote attendance server, shows a server snapshot
 * of time clocks ("pointeuses"), people, jobs, audit entries and scans, and sends management
 * commands. Sign-in loads session info and a snapshot, then rooms, scans and, for
 * super-administrators, the access list; Refresh and every command end by rendering a new
 * snapshot. Command<T> sends each command and ShowCommandAndRefreshAsync reports the result and
 * re-renders. SetBusy and UpdateActions gate the buttons, while the _editing and _rendering flags
 * keep code-driven selection changes from firing the user handlers. The window also checks for,
 * downloads, verifies and runs client updates.
 */
using System.Diagnostics;
using System.Windows;
using PresenceGateway.Client.Services;
using PresenceGateway.Core.DTOs;
using PresenceGateway.Core.Remote;

namespace PresenceGateway.Client;

public partial class MainWindow : Window
{
    private readonly ClientUpdateService _updates = new();
    /// <summary>
    /// Set by CheckForUpdatesAsync. Null means no newer version was found, so Update_Click runs a
    /// new check instead of a download.
    /// </summary>
    private ClientUpdate? _availableUpdate;
    /// <summary>
    /// Path of the downloaded installer. When it is set, the next update click installs instead of
    /// downloading. It is deleted when an update step fails and when the window closes.
    /// </summary>
    private string? _downloadedInstaller;
    /// <summary>
    /// Re-entrancy guard shared by the automatic check and the update button, so a check and a
    /// download never overlap.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Not readonly because sign-out disposes the session and replaces it with a fresh one.
    /// </summary>
    private RemoteSession _session = new();
    /// <summary>
    /// Cancelled when the window closes, which ends every server and update call that was given its
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// After a room load, this starts with a "Sans salle" entry whose Id is null. SelectDeviceRoom
    /// may append extra entries for assigned rooms that are missing from the catalogue.
    /// </summary>
    private GatewayRoom[] _rooms = [];
    private GatewayScan[] _scans = [];
    /// <summary>
    /// The last rendered snapshot. Failures set it to null, and UpdateActions then disables the
    /// command groups until a new snapshot is rendered.
    /// </summary>
    private RemoteSnapshot? _snapshot;
    private RemoteDiscoveredDevice[] _discovered = [];
    private Guid? _selectedUser;
    private CaptureSourceSelection _captureSources = new();
    /// <summary>
    /// True while the checkbox differs from the server value, so Render does not overwrite the
    /// user's unsaved choice.
    /// </summary>
    private bool _automaticEnrollmentDirty;
    /// <summary>
    /// The server's device as it was when loaded into the form. Each ready snapshot is compared
    /// with it to detect edits made elsewhere.
    /// </summary>
    private RemoteDevice? _deviceBaseline;
    /// <summary>
    /// While true, Command&lt;T&gt; refuses approve, profile and fingerprint-retry commands until
    /// the device is reselected.
    /// </summary>
    private bool _deviceConflict;
    /// <summary>
    /// Arguments of the device command awaiting a final result, matched to it through
    /// _pendingDeviceChangeRequestId.
    /// </summary>
    private object? _pendingDeviceChange;
    /// <summary>
    /// Set when the pending device command completes, then consumed by the next
    /// CheckDeviceConfiguration so the user's own change is not reported as a conflict.
    /// </summary>
    private object? _completedDeviceChange;
    private Guid? _pendingDeviceChangeRequestId;
    private const string DeviceConflictMessage =
        "Cette pointeuse a été modifiée sur le serveur. Votre saisie est conservée. " +
        "Resélectionnez-la dans la liste pour charger sa configuration actuelle avant d’enregistrer.";
    /// <summary>
    /// _editingDevice and _editingUser make the selection handlers return early during code-driven
    /// selection. _renderingScans does the same for the scan device filter.
    /// </summary>
    private bool _busy, _editingDevice, _editingUser, _renderingScans;

    /// <summary>
    /// Assembly version. ToString(3) shows only major.minor.build, for example 2.4.1.
    /// </summary>
    private static Version ClientVersion => typeof(MainWindow).Assembly.GetName().Version!;

    public MainWindow()
    {
        InitializeComponent();
        var workArea = SystemParameters.WorkArea;
        // MinWidth and MinHeight are clamped before Width and Height because WPF coerces a size up
        // to its minimum. On a 1280-pixel-wide work area with MinWidth 1400, MinWidth becomes 1280
        // first, so Width can then also be 1280.
        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        ServerInput.Text = ServerAddress.Default;
        InitializeUpdates();
        // The token is cancelled before the session is disposed, so in-flight calls see
        // cancellation. Any typed password is cleared as the window goes away.
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            _session.Dispose();
            _lifetime.Dispose();
            PasswordInput.Clear();
        };
    }

    private void InitializeUpdates()
    {
        VersionLabel.Text = "BasmaTime Client " + ClientVersion.ToString(3) + " · Connexion HTTPS · Données centralisées";
        // The update check starts only after the window has been shown, so a slow network does not
        // delay the first display.
        Loaded += async (_, _) => await CheckForUpdatesAsync();
        // A second Closed handler releases the update service and removes any installer that was
        // downloaded but not run.
        Closed += (_, _) =>
        {
            _updates.Dispose();
            ClientUpdateService.DeleteDownload(_downloadedInstaller);
        };
    }

    /// <summary>
    /// Shows one status line and one button label for each outcome. The finally block re-enables
    /// the button whatever happens. Exceptions that UpdateError does not list are not caught here.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_updating) return;
        _updating = true;
        UpdateButton.IsEnabled = false;
        UpdateStatus.Text = "Recherche d’une mise à jour…";
        try
        {
            _availableUpdate = await _updates.CheckAsync(ClientVersion, _lifetime.Token);
            UpdateStatus.Text = _availableUpdate == null
                ? "Votre application est à jour."
                : "La version " + _availableUpdate.Version.ToString(3) + " est disponible.";
            UpdateButton.Content = _availableUpdate == null ? "Vérifier les mises à jour" : "Télécharger la mise à jour";
        }
        catch (Exception exception) when (UpdateError(exception))
        {
            UpdateStatus.Text = "Vérification indisponible. Vous pouvez continuer à utiliser BasmaTime et réessayer.";
            UpdateButton.Content = "Réessayer";
        }
        finally
        {
            _updating = false;
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A three-step button. With no known update it checks again. With an update but no file it
    /// downloads and stops, so the user can save work first. With a file ready it verifies and runs
    /// the installer.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        if (_availableUpdate == null)
        {
            await CheckForUpdatesAsync();
            return;
        }

        _updating = true;
        UpdateButton.IsEnabled = false;
        try
        {
            if (_downloadedInstaller == null)
            {
                UpdateStatus.Text = "Téléchargement et vérification de la mise à jour…";
                _downloadedInstaller = await _updates.DownloadAsync(_availableUpdate, _lifetime.Token);
                UpdateStatus.Text = "Version " + _availableUpdate.Version.ToString(3) + " prête. Enregistrez votre travail avant l’installation.";
                UpdateButton.Content = "Installer la mise à jour";
                return;
            }

            UpdateStatus.Text = "Installation en cours. Cette fenêtre se fermera une fois l’installation réussie.";
            // The file is checked against the update again just before it runs, because it has
            // stayed on disk since the download.
            await ClientUpdateService.VerifyDownloadAsync(_downloadedInstaller, _availableUpdate, _lifetime.Token);
            // Shell execution lets Windows open the installer as it would from Explorer. A null
            // process is turned into an IOException so the catch below handles it.
            using var installer = Process.Start(new ProcessStartInfo(_downloadedInstaller) { UseShellExecute = true })
                ?? throw new System.IO.IOException("Impossible de démarrer l’installateur.");
            // Waits for the installer to finish. The client shuts down only on exit code 0; any
            // other code leaves the current version running and reports an error.
            await installer.WaitForExitAsync(_lifetime.Token);
            if (installer.ExitCode != 0)
                throw new System.IO.IOException("L’installation a été interrompue. Votre version actuelle est conservée.");
            Application.Current.Shutdown();
        }
        catch (Exception exception) when (UpdateError(exception))
        {
            // Any handled failure discards the downloaded file, so the next click downloads again
            // instead of reusing a file that may be bad.
            ClientUpdateService.DeleteDownload(_downloadedInstaller);
            _downloadedInstaller = null;
            // An InvalidDataException message is shown as it stands. Every other handled error
            // gets the generic interruption text.
            UpdateStatus.Text = exception is System.IO.InvalidDataException
                ? exception.Message
                : "Mise à jour interrompue. Votre version actuelle est conservée. Réessayez lorsque la connexion est disponible.";
            UpdateButton.Content = "Réessayer le téléchargement";
        }
        finally
        {
            _updating = false;
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Exception types that the update paths treat as recoverable. Win32Exception covers
    /// Process.Start failing to launch the installer.
    /// </summary>
    private static bool UpdateError(Exception error) =>
        error is System.Net.Http.HttpRequestException or System.IO.IOException or System.IO.InvalidDataException
            or System.Text.Json.JsonException or OperationCanceledException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception;

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await SignInAsync();
    private async void Password_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) await SignInAsync();
    }

    /// <summary>
    /// Enter in the password box and the button both end here. The _busy check stops a second
    /// sign-in while one is running.
    /// </summary>
    private async Task SignInAsync()
    {
        if (_busy) return;
        // The password is copied and the box is cleared at once, so it does not stay in the
        // control even when validation fails below.
        var password = PasswordInput.Password;
        PasswordInput.Clear();
        if (string.IsNullOrWhiteSpace(EmailInput.Text) || string.IsNullOrEmpty(password))
        {
            LoginMessage.Text = "Renseignez votre adresse e-mail et votre mot de passe.";
            return;
        }

        SetBusy(true);
        LoginMessage.Text = "Connexion au serveur…";
        try
        {
            await _session.SignInAsync(ServerInput.Text, EmailInput.Text, password, _lifetime.Token);
            password = string.Empty;
            // Session info and the first snapshot are both fetched before the workspace is shown.
            // If either fails, the login panel stays and the session is signed out.
            var sessionInfo = await _session.SessionInfoAsync(_lifetime.Token);
            var snapshot = await _session.SnapshotAsync(_lifetime.Token);
            LoginPanel.Visibility = Visibility.Collapsed;
            Workspace.Visibility = Visibility.Visible;
            SessionPanel.Visibility = Visibility.Visible;
            SessionLabel.Text = sessionInfo.CanManageAccess
                ? $"{_session.Email} · Super-administrateur"
                : _session.Email;
            // The access tab exists only for accounts that can manage access. RefreshAccess_Click
            // and UpdateActions check the same flag.
            AccessTab.Visibility = sessionInfo.CanManageAccess ? Visibility.Visible : Visibility.Collapsed;
            LoginMessage.Text = string.Empty;
            Render(snapshot);
            // Rooms, scans and access catch their own expected errors, so a failure here shows in
            // their status text instead of sending the user back to login.
            await LoadRoomsAsync();
            await LoadScansAsync();
            if (sessionInfo.CanManageAccess) await LoadAccessAsync();
        }
        catch (Exception exception) when (Expected(exception))
        {
            password = string.Empty;
            // Clears whatever partial session the failed sign-in left before the error is
            // explained.
            await _session.SignOutAsync();
            LoginMessage.Text = Explain(exception);
        }
        finally
        {
            password = string.Empty;
            SetBusy(false);
        }
    }

    /// <summary>
    /// There is no try block. The result of SignOutAsync only chooses the final message, and the
    /// local reset runs in every case.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        var serverConfirmedDeletion = await _session.SignOutAsync();
        // A new session object replaces the old one, so nothing from the previous account can be
        // reused by the next sign-in.
        _session.Dispose();
        _session = new RemoteSession();
        _snapshot = null;
        DevicesGrid.ItemsSource = null;
        DiscoveryGrid.ItemsSource = null;
        UsersGrid.ItemsSource = null;
        AccessGrid.ItemsSource = null;
        ScansGrid.ItemsSource = null;
        JobsGrid.ItemsSource = null;
        AuditGrid.ItemsSource = null;
        AutomaticEnrollmentsGrid.ItemsSource = null;
        _rooms = [];
        _scans = [];
        _discovered = [];
        _selectedUser = null;
        _pendingDeviceChange = null;
        _completedDeviceChange = null;
        _pendingDeviceChangeRequestId = null;
        _captureSources = new();
        CaptureSourcesGrid.ItemsSource = null;
        CaptureSourcesSummary.Text = string.Empty;
        _automaticEnrollmentDirty = false;
        AutomaticEnrollment.IsChecked = false;
        // ClearDeviceForm also drops the device baseline and any conflict. The pending and
        // completed device changes are cleared just above.
        ClearDeviceForm();
        PersonName.Clear(); PersonPin.Clear(); PersonSource.Clear(); PersonAuthorized.Clear();
        DeviceRoom.ItemsSource = null; DeviceRoom.SelectedItem = null;
        AccessTab.Visibility = Visibility.Collapsed;
        AccessMessage.Text = string.Empty;
        Workspace.Visibility = Visibility.Collapsed;
        SessionPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        ShowAction(string.Empty);
        // Distinguishes a revocation the server confirmed from a session that was only wiped
        // locally.
        LoginMessage.Text = serverConfirmedDeletion
            ? "Vous êtes déconnecté."
            : "Session effacée de ce PC. Le serveur n’a pas confirmé sa révocation ; elle expirera normalement.";
        PasswordInput.Clear();
        SetBusy(false);
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
    {
        // Nothing opens when the session has no web address, for example before sign-in.
        var address = _session.WebAddress;
        if (address != null)
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Reloads the snapshot, rooms, scans and, when allowed, the access list, all under the busy
    /// flag.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_busy || !_session.IsSignedIn) return;
        SetBusy(true);
        try
        {
            Render(await _session.SnapshotAsync(_lifetime.Token));
            await LoadRoomsAsync();
            await LoadScansAsync();
            if (_session.SessionInfo?.CanManageAccess == true) await LoadAccessAsync();
        }
        catch (Exception exception) when (Expected(exception))
        {
            // Clearing the snapshot disables all command groups, so nothing is sent on the basis
            // of stale data. The title tells whether the session is still valid.
            _snapshot = null;
            StateTitle.Text = _session.IsSignedIn ? "Serveur injoignable" : "Reconnexion nécessaire";
            StateTitle.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            StateMessage.Text = Explain(exception);
            SnapshotInfo.Text = "Les informations affichées précédemment ne sont plus confirmées. Aucune action disponible.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task LoadRoomsAsync()
    {
        try
        {
            var rooms = await _session.RoomsAsync(_lifetime.Token);
            // Keeps the room currently chosen in the combo box, which may be an unsaved edit. Only
            // when none is chosen does it fall back to the selected device's room.
            var currentRoom = DeviceRoom.SelectedItem is GatewayRoom selectedRoom
                ? selectedRoom.Id
                : (DevicesGrid.SelectedItem as RemoteDevice)?.RoomId;
            // The null-Id entry stands for "no room" and is always first, so ClearDeviceForm and
            // SelectDeviceRoom can find it by Id == null.
            _rooms = [new GatewayRoom(null, "", "Sans salle", null), .. rooms];
            SelectDeviceRoom(currentRoom);
            // True when the device's room Id is absent from the server list. SelectDeviceRoom has
            // then added a placeholder with that Id, so saving keeps the assignment.
            var missingCurrentRoom = currentRoom != null && !rooms.Any(room => room.Id == currentRoom);
            RoomStatus.Foreground = rooms.Length == 0 || missingCurrentRoom
                ? System.Windows.Media.Brushes.DarkGoldenrod
                : (System.Windows.Media.Brush)FindResource("Green");
            RoomStatus.Text = missingCurrentRoom
                ? "La salle affectée n’est pas disponible dans le catalogue actuel. Son affectation est conservée."
                : rooms.Length == 0
                    ? "Aucune salle configurée. Ajoutez les salles sur le site BasmaTime, puis actualisez."
                    : $"{rooms.Length} salle(s) disponible(s) sur le serveur.";
            // Capture source options are built from _rooms, so they are rebuilt after every room
            // load.
            RenderCaptureSources();
        }
        catch (Exception exception) when (Expected(exception))
        {
            // On failure the existing room list is kept. The combo box is only seeded with the
            // placeholder when no list was ever loaded.
            if (_rooms.Length == 0) SelectDeviceRoom((DevicesGrid.SelectedItem as RemoteDevice)?.RoomId);
            RoomStatus.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            RoomStatus.Text = "Salles non actualisées : " + Explain(exception);
        }
    }

    /// <summary>
    /// Sets no busy flag of its own. Callers such as RefreshScansAsync and SignInAsync hold it.
    /// </summary>
    private async Task LoadScansAsync()
    {
        if (!_session.IsSignedIn) return;
        try
        {
            // Shows the current list under the current filters while the new list loads.
            FilterScans();
            ScanMessage.Text = "Chargement des passages depuis le site BasmaTime…";
            var serial = ScanDevice.SelectedValue as string;
            // The "all devices" entry has an empty serial, which becomes null, so scans from every
            // device are requested.
            _scans = await _session.ScansAsync(string.IsNullOrWhiteSpace(serial) ? null : serial, _lifetime.Token);
            FilterScans();
            ScanMessage.Text = $"{_scans.Length} passage(s) chargé(s) depuis le site BasmaTime à {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception exception) when (Expected(exception))
        {
            FilterScans();
            ScanMessage.Text = "Journal non actualisé : " + Explain(exception);
        }
    }

    private void FilterScans()
    {
        // Change events declared in XAML can fire before all named controls are assigned, so the
        // filter does nothing until they exist.
        if (ScanSearch == null || ScanRole == null || ScansGrid == null) return;
        var search = ScanSearch.Text.Trim();
        // The role filter comes from the Tag of the chosen item. "unknown" keeps only scans with
        // no matched person, and any other tag keeps every role.
        var role = (ScanRole.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        var serial = ScanDevice?.SelectedValue as string;
        ScansGrid.ItemsSource = _scans.Where(scan =>
        {
            if (!string.IsNullOrWhiteSpace(serial) && !string.Equals(scan.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                return false;
            if (role == "student" && scan.PersonRole != "student") return false;
            if (role == "teacher" && scan.PersonRole != "teacher") return false;
            if (role == "unknown" && scan.PersonId != null) return false;
            // All searchable fields are joined into one string. Null fields become empty, and a
            // case-insensitive substring match on any part keeps the scan. For example, "b12"
            // matches a room code "B12".
            var haystack = $"{scan.PersonName} {scan.DevicePin} {scan.CardUid} {scan.DeviceName} {scan.SerialNumber} {scan.RoomCode} {scan.RoomName}";
            return search.Length == 0 || haystack.Contains(search, StringComparison.OrdinalIgnoreCase);
        }).ToArray();
    }

    private async void Discover_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_session.IsSignedIn) return;
        SetBusy(true);
        DiscoveryMessage.Text = "Détection des nouvelles pointeuses depuis le serveur de scolarité…";
        try
        {
            // The snapshot is refreshed first, so devices registered elsewhere are hidden by the
            // filter in RenderDiscovery.
            Render(await _session.SnapshotAsync(_lifetime.Token));
            var discovery = await _session.DiscoverAsync(_lifetime.Token);
            _discovered = discovery.Devices;
            RenderDiscovery();
            // Counts rows left after RenderDiscovery has hidden registered devices, not the raw
            // discovery result.
            var found = DiscoveryGrid.Items.Count;
            DiscoveryMessage.Text = (found == 0
                ? "Aucune nouvelle pointeuse trouvée."
                : $"{found} nouvelle(s) pointeuse(s). Sélectionnez une ligne pour remplir le formulaire et attribuer sa salle.")
                + " Les pointeuses déjà enregistrées sont masquées. "
                + discovery.Message + " Réseaux scannés : " + string.Join(", ", discovery.Networks) + ".";
        }
        catch (Exception exception) when (Expected(exception))
        {
            DiscoveryMessage.Text = Explain(exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Fills the form for registering a discovered device. The device grid is deselected while
    /// _editingDevice is set, so Device_Selected does not reload the form.
    /// </summary>
    private void Discovery_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_editingDevice || DiscoveryGrid.SelectedItem is not RemoteDiscoveredDevice device) return;
        _editingDevice = true;
        DevicesGrid.SelectedItem = null;
        // Clearing the form also drops the baseline, so no conflict is tracked for a device that
        // the server does not know yet.
        ClearDeviceForm();
        DeviceSerial.Text = device.Serial ?? string.Empty;
        DeviceName.Text = string.IsNullOrWhiteSpace(device.Serial) ? "Pointeuse " + device.IpAddress : device.Serial;
        DeviceIp.Text = device.IpAddress;
        DevicePort.Text = device.Port.ToString();
        DeviceModel.Text = device.Model;
        _editingDevice = false;
        DeviceDetailsScroll.ScrollToTop();
        DeviceActions.BringIntoView();
    }

    private async void RefreshScans_Click(object sender, RoutedEventArgs e) => await RefreshScansAsync();

    private async Task RefreshScansAsync()
    {
        if (_busy || !_session.IsSignedIn) return;
        SetBusy(true);
        try { await LoadScansAsync(); }
        finally { SetBusy(false); }
    }

    private void ScanFilter_Changed(object sender, RoutedEventArgs e) => FilterScans();

    private async void ScanDevice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignored while Render rebuilds the device list, which would otherwise reload scans in the
        // middle of a snapshot render.
        if (_renderingScans || !_session.IsSignedIn) return;
        await RefreshScansAsync();
    }

    /// <summary>
    /// Called for every snapshot. It updates the state banner and grids, keeps selections across
    /// refreshes, then runs the conflict check and recomputes which actions are enabled.
    /// </summary>
    private void Render(RemoteSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Any state not listed, including new ones, shows as temporarily unavailable. Only "ready"
        // is green and allows commands.
        StateTitle.Text = snapshot.State switch
        {
            "ready" => "Gestion disponible sur le serveur",
            "migration_pending" => "Migration des pointeuses en attente",
            "read_only" => "Serveur en consultation uniquement",
            "command_review_required" => "Une commande nécessite une vérification",
            _ => "Gestion momentanément indisponible",
        };
        StateTitle.Foreground = snapshot.State == "ready"
            ? (System.Windows.Media.Brush)FindResource("Green") : System.Windows.Media.Brushes.DarkGoldenrod;
        StateMessage.Text = snapshot.Message;
        SnapshotInfo.Text = $"{_session.ServerName} · Actualisé à {snapshot.ServerTimeUtc.ToLocalTime():HH:mm:ss} · {snapshot.Devices.Length} pointeuse(s) · {snapshot.Users.Length} personne(s) · {snapshot.TemplateCount} gabarit(s)";

        // The selection is remembered by serial, not by object, because each snapshot brings new
        // device objects. If the serial is gone, FirstOrDefault returns null and the selection is
        // cleared.
        var selectedDevice = (DevicesGrid.SelectedItem as RemoteDevice)?.Serial;
        // The flags stop the restored selection from refilling the forms, which would wipe edits
        // in progress.
        _editingDevice = true; _editingUser = true;
        DevicesGrid.ItemsSource = snapshot.Devices;
        UsersGrid.ItemsSource = snapshot.Users;
        if (selectedDevice != null) DevicesGrid.SelectedItem = snapshot.Devices.FirstOrDefault(d => d.Serial == selectedDevice);
        if (_selectedUser is { } id) UsersGrid.SelectedItem = snapshot.Users.FirstOrDefault(u => u.Id == id);
        _editingDevice = false; _editingUser = false;
        JobsGrid.ItemsSource = snapshot.Jobs;
        AuditGrid.ItemsSource = snapshot.Audit;
        AutomaticEnrollmentsGrid.ItemsSource = snapshot.AutomaticEnrollments;
        var selectedScanDevice = ScanDevice.SelectedValue as string;
        _renderingScans = true;
        // A leading entry with an empty serial stands for "all devices". The rest of its values
        // only fill the record's required fields.
        ScanDevice.ItemsSource = (new RemoteDevice[] { new("", "Toutes les pointeuses", null, 4370, false, null, new RemoteProfile("", "", "", ""), false, false, null) })
            .Concat(snapshot.Devices).ToArray();
        // Restores the previous filter value. If that device disappeared, nothing matches and
        // index 0, "all devices", is selected.
        ScanDevice.SelectedValue = selectedScanDevice ?? "";
        if (ScanDevice.SelectedIndex < 0) ScanDevice.SelectedIndex = 0;
        _renderingScans = false;
        JobsText.Text =
            $"Passages en attente d’envoi vers le site : {snapshot.Status.PendingScanFiles}\n" +
            $"Rapport d’envoi des passages disponible : {(snapshot.Status.GatewayStatusAvailable ? "oui" : "non")}\n" +
            $"Dernier contact : {(snapshot.Status.LastContactUtc?.ToLocalTime().ToString("g") ?? "aucun contact confirmé")}\n" +
            $"Envoi des passages : {(snapshot.Status.SynchronizationHasError ? "erreur signalée" : "aucune erreur signalée")}";
        JobCountsText.Text = snapshot.JobCounts.Count == 0
            ? "Aucun traitement dans la file."
            : string.Join("\n", snapshot.JobCounts.Select(pair => $"{pair.Key} : {pair.Value}"));
        RenderDiscovery();
        RenderCaptureSources();
        // The checkbox follows the server only when the user has no unsaved change. If the two now
        // agree, for example after the server applied the user's choice, the dirty flag is
        // cleared.
        if (!_automaticEnrollmentDirty) AutomaticEnrollment.IsChecked = snapshot.AutomaticEnrollmentEnabled;
        if (AutomaticEnrollment.IsChecked == snapshot.AutomaticEnrollmentEnabled)
            _automaticEnrollmentDirty = false;
        CheckDeviceConfiguration(snapshot);
        UpdateActions();
    }

    /// <summary>
    /// Runs only on ready snapshots. It compares the device loaded in the form with its current
    /// server version, adopts the user's own completed change as the new baseline, and flags other
    /// differences or a removed device as a conflict.
    /// </summary>
    private void CheckDeviceConfiguration(RemoteSnapshot snapshot)
    {
        if (snapshot.State != "ready") return;
        if (_deviceBaseline is { } baseline)
        {
            var current = snapshot.Devices.FirstOrDefault(device =>
                string.Equals(device.Serial, baseline.Serial, StringComparison.OrdinalIgnoreCase));
            if (current != null && DeviceConfiguration.MatchesCompletedChange(baseline, current, _completedDeviceChange))
            {
                _deviceBaseline = current;
                ClearDeviceConflict();
            }
            else if (current == null || !DeviceConfiguration.Matches(baseline, current))
            {
                _deviceConflict = true;
                // The conflict text is appended only once, and the rest of the action message is
                // kept.
                if (!ActionMessage.Text.Contains(DeviceConflictMessage, StringComparison.Ordinal))
                    ShowAction((ActionMessage.Text + "\n" + DeviceConflictMessage).Trim());
            }
        }
        else if (_completedDeviceChange is ApproveDeviceArgs approved
            && string.Equals(DeviceSerial.Text.Trim(), approved.Serial.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _deviceBaseline = snapshot.Devices.FirstOrDefault(device =>
                string.Equals(device.Serial, approved.Serial.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        // The completed change is consumed here, so it can excuse a difference only once.
        _completedDeviceChange = null;
        // On conflict the grid is deselected without reloading the form, which keeps the user's
        // input. Reselecting the device runs Device_Selected, which loads a fresh baseline and
        // clears the conflict.
        if (_deviceConflict)
        {
            _editingDevice = true;
            DevicesGrid.SelectedItem = null;
            _editingDevice = false;
        }
    }

    private void ClearDeviceConflict()
    {
        _deviceConflict = false;
        // Removes only the conflict sentence and keeps any other text in the action message.
        if (ActionMessage.Text.Contains(DeviceConflictMessage, StringComparison.Ordinal))
            ShowAction(ActionMessage.Text.Replace(DeviceConflictMessage, string.Empty, StringComparison.Ordinal).Trim());
    }

    private void RenderDiscovery()
    {
        var selected = DiscoveryGrid.SelectedItem as RemoteDiscoveredDevice;
        _editingDevice = true;
        // Shows only discovered devices that are not already in the snapshot. With no snapshot,
        // every discovered device is shown.
        var newDevices = DeviceDiscovery.NewDevices(_discovered, _snapshot?.Devices ?? []);
        DiscoveryGrid.ItemsSource = newDevices;
        DiscoveryGrid.SelectedItem = selected == null
            ? null
            : newDevices.FirstOrDefault(device => device == selected);
        _editingDevice = false;
    }

    /// <summary>
    /// Handlers are detached before Update and reattached after, so option objects that survive the
    /// update are never subscribed twice.
    /// </summary>
    private void RenderCaptureSources()
    {
        if (_snapshot is null) return;
        foreach (var option in _captureSources.Options)
            option.PropertyChanged -= CaptureSource_Changed;
        _captureSources.Update(_snapshot.Devices, _snapshot.CaptureSources, _rooms);
        foreach (var option in _captureSources.Options)
            option.PropertyChanged += CaptureSource_Changed;
        CaptureSourcesGrid.ItemsSource = _captureSources.Options;
        UpdateCaptureSummary();
    }

    private void CaptureSource_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        UpdateCaptureSummary();

    private void UpdateCaptureSummary() =>
        CaptureSourcesSummary.Text =
            $"{_captureSources.SelectedSerials.Length} pointeuse(s) sélectionnée(s)"
            + (_captureSources.IsDirty ? " · Modifications à enregistrer" : " · Sources enregistrées sur le serveur");

    private void SelectAllCaptureSources_Click(object sender, RoutedEventArgs e)
    {
        // Only approved devices are selected, because CaptureSources_Click rejects a selected
        // unapproved device.
        foreach (var option in _captureSources.Options.Where(option => option.Approved)) option.IsSelected = true;
    }

    private void ClearCaptureSources_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _captureSources.Options) option.IsSelected = false;
    }

    private void AutomaticEnrollment_Changed(object sender, RoutedEventArgs e) =>
        _automaticEnrollmentDirty = AutomaticEnrollment.IsChecked != _snapshot?.AutomaticEnrollmentEnabled;

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SignInButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        ScanDevice.IsEnabled = !busy;
        UpdateActions();
    }
    private void UpdateActions()
    {
        // Device, user and synchronization commands need an idle window, a signed-in session, a
        // ready snapshot and no command still awaiting its result. Discovery only needs an idle,
        // signed-in session.
        var enabled = !_busy && _snapshot?.State == "ready" && _session.PendingRequestId == null && _session.IsSignedIn;
        DeviceActions.IsEnabled = enabled;
        UserActions.IsEnabled = enabled;
        SynchronizationActions.IsEnabled = enabled;
        DiscoveryButton.IsEnabled = !_busy && _session.IsSignedIn;
        AccessActions.IsEnabled = !_busy && _session.IsSignedIn && _session.SessionInfo?.CanManageAccess == true;
        // The check button appears only while a command result is still unknown.
        CheckCommandButton.Visibility = _session.PendingRequestId == null ? Visibility.Collapsed : Visibility.Visible;
        CheckCommandButton.IsEnabled = !_busy && _session.IsSignedIn;
    }

    private async Task LoadAccessAsync()
    {
        try
        {
            AccessGrid.ItemsSource = await _session.AccessUsersAsync(_lifetime.Token);
            AccessMessage.Text = "Sélectionnez un compte actif pour modifier son accès Desktop.";
        }
        catch (Exception exception) when (Expected(exception))
        {
            AccessGrid.ItemsSource = null;
            AccessMessage.Text = Explain(exception);
        }
    }

    private async void RefreshAccess_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _session.SessionInfo?.CanManageAccess != true) return;
        SetBusy(true);
        try { await LoadAccessAsync(); }
        finally { SetBusy(false); }
    }

    private async void GrantAccess_Click(object sender, RoutedEventArgs e) => await ChangeAccessAsync(true);
    private async void RevokeAccess_Click(object sender, RoutedEventArgs e) => await ChangeAccessAsync(false);

    /// <summary>
    /// Checks run in order: a selection exists, the account is not a super-administrator whose
    /// access is inherited, and the account is active. The first failed check sets the message and
    /// stops.
    /// </summary>
    private async Task ChangeAccessAsync(bool enabled)
    {
        if (_busy || AccessGrid.SelectedItem is not RemoteAccessUser user)
        {
            AccessMessage.Text = "Sélectionnez d’abord un utilisateur.";
            return;
        }
        if (user.Inherited)
        {
            AccessMessage.Text = "L’accès des super-administrateurs est automatique et ne peut pas être retiré.";
            return;
        }
        if (user.Status != "active")
        {
            AccessMessage.Text = "Le compte doit être actif avant de recevoir un accès Desktop.";
            return;
        }
        SetBusy(true);
        try
        {
            await _session.SetAccessAsync(user.UserId, enabled, _lifetime.Token);
            // The list is reloaded before the message is set, so the success text replaces the
            // hint that LoadAccessAsync writes.
            await LoadAccessAsync();
            AccessMessage.Text = enabled
                ? "Accès accordé à " + user.Email + "."
                : "Accès retiré à " + user.Email + ".";
        }
        catch (Exception exception) when (Expected(exception))
        {
            AccessMessage.Text = Explain(exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sends one server command. It returns silently when the window is busy, the snapshot is not
    /// ready or another command is pending. Device changes are refused while a conflict is open,
    /// and a confirmation text shows an OK/Cancel dialog first.
    /// </summary>
    private async Task Command<T>(string kind, T args, string? confirmation = null)
    {
        if (_busy || _snapshot?.State != "ready" || _session.PendingRequestId != null) return;
        // Only these argument types change a device's configuration, and only they are tracked for
        // conflict detection.
        var deviceChange = args is ApproveDeviceArgs or SetProfileArgs or FingerprintRetryArgs;
        if (_deviceConflict && deviceChange)
        {
            ShowAction(DeviceConflictMessage);
            return;
        }
        if (confirmation != null && MessageBox.Show(this, confirmation, "Confirmer l’action serveur", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        SetBusy(true);
        try
        {
            // Sends the revision of the snapshot the user was looking at together with the
            // command.
            var result = await _session.CommandAsync(_snapshot.Revision, kind, args, _lifetime.Token);
            // The arguments and request Id are kept, so ShowCommandAndRefreshAsync can tell when
            // this exact command finishes.
            if (deviceChange)
            {
                _pendingDeviceChange = args;
                _pendingDeviceChangeRequestId = result.RequestId;
            }
            await ShowCommandAndRefreshAsync(result);
        }
        catch (Exception exception) when (Expected(exception))
        {
            ShowAction(Explain(exception));
            // After a failed send the server state is unknown, so the snapshot is dropped and
            // actions stay disabled until a refresh.
            _snapshot = null;
        }
        finally { SetBusy(false); }
    }
    private async void CheckCommand_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try { await ShowCommandAndRefreshAsync(await _session.CheckPendingAsync(_lifetime.Token)); }
        catch (Exception exception) when (Expected(exception))
        {
            _snapshot = null;
            // Includes the pending request's reference, if any, so the command can still be traced
            // after the error.
            var reference = _session.PendingRequestId is { } requestId
                ? $"\nRéférence : {requestId:D}" : string.Empty;
            ShowAction(Explain(exception) + reference);
        }
        finally { SetBusy(false); }
    }

    private async Task ShowCommandAndRefreshAsync(RemoteCommandResult result)
    {
        // Only a final result for the tracked device request resolves it. "completed" turns the
        // arguments into _completedDeviceChange for the next Render, "rejected" discards them, and
        // any other state keeps them pending.
        if (_pendingDeviceChangeRequestId == result.RequestId
            && result.State is "completed" or "rejected")
        {
            if (result.State == "completed") _completedDeviceChange = _pendingDeviceChange;
            _pendingDeviceChange = null;
            _pendingDeviceChangeRequestId = null;
        }
        var prefix = result.State switch
        {
            "completed" => "Commande confirmée par le serveur.",
            "rejected" => "Commande refusée par le serveur.",
            _ => "Commande en attente de vérification.",
        };
        var message = $"{prefix} {result.Message}\nRéférence : {result.RequestId:D}";
        ShowAction(message);
        // The command result is shown before the refresh. If the refresh fails, the result is kept
        // and the state error is appended.
        try { Render(await _session.SnapshotAsync(_lifetime.Token)); }
        catch (Exception exception) when (Expected(exception))
        {
            _snapshot = null;
            StateTitle.Text = "État du serveur à actualiser";
            StateTitle.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            StateMessage.Text = "Le résultat de la commande est conservé ci-dessous. Actualisez pour recharger l’état du serveur.";
            ShowAction(message + "\nÉtat non actualisé : " + Explain(exception));
        }
    }

    private void ShowAction(string message)
    {
        ActionMessage.Text = message;
        // A blank message hides the panel instead of leaving an empty box.
        ActionMessage.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Device_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_editingDevice || DevicesGrid.SelectedItem is not RemoteDevice device) return;
        // The selected server device becomes the new baseline, which also settles any previous
        // conflict.
        _deviceBaseline = device;
        ClearDeviceConflict();
        _editingDevice = true;
        DiscoveryGrid.SelectedItem = null;
        DeviceSerial.Text = device.Serial;
        DeviceName.Text = device.Name;
        DeviceIp.Text = device.IpAddress ?? string.Empty;
        DevicePort.Text = device.Port.ToString();
        DeviceModel.Text = device.Profile.Model;
        DeviceFirmware.Text = device.Profile.Firmware;
        FingerprintAlgorithm.Text = device.Profile.FingerprintAlgorithm;
        FaceAlgorithm.Text = device.Profile.FaceAlgorithm;
        FingerprintRetry.IsChecked = device.RetryInterruptedFingerprintCapture;
        // Qualification evidence is not part of the device record, so it is cleared and must be
        // typed for each profile command.
        ProfileEvidence.Clear();
        SelectDeviceRoom(device.RoomId);
        _editingDevice = false;
        DeviceDetailsScroll.ScrollToTop();
        DeviceActions.BringIntoView();
    }

    private void ClearDeviceForm()
    {
        _deviceBaseline = null;
        ClearDeviceConflict();
        DeviceSerial.Clear(); DeviceName.Clear(); DeviceIp.Clear();
        DevicePort.Text = "4370";
        DeviceModel.Clear(); DeviceFirmware.Clear(); FingerprintAlgorithm.Clear();
        FaceAlgorithm.Clear(); ProfileEvidence.Clear();
        FingerprintRetry.IsChecked = false;
        // Selects the "no room" entry. If no rooms were ever loaded, nothing is selected.
        DeviceRoom.SelectedItem = _rooms.FirstOrDefault(room => room.Id == null);
    }

    /// <summary>
    /// Ensures the placeholder exists. If roomId is not in the list, a "Salle non chargée" entry
    /// with that Id is appended, so a device whose room is missing from the catalogue keeps it when
    /// saved.
    /// </summary>
    private void SelectDeviceRoom(Guid? roomId)
    {
        if (_rooms.Length == 0)
            _rooms = [new GatewayRoom(null, "", "Sans salle", null)];

        var room = _rooms.FirstOrDefault(candidate => candidate.Id == roomId);
        if (room == null && roomId != null)
        {
            room = new GatewayRoom(roomId, "Salle non chargée", "Affectation conservée", null);
            _rooms = [.. _rooms, room];
        }

        DeviceRoom.ItemsSource = _rooms;
        DeviceRoom.SelectedItem = room ?? _rooms.FirstOrDefault(candidate => candidate.Id == null);
    }

    private void User_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only the Id is kept. Render uses it to reselect the person in later snapshots.
        if (_editingUser || UsersGrid.SelectedItem is not RemoteUser user) return;
        _selectedUser = user.Id;
        PersonName.Text = user.Name;
        PersonPin.Text = user.Pin;
        PersonSource.Text = user.SourceSerial;
        PersonAuthorized.Text = string.Join(", ", user.AuthorizedSerials);
    }

    private void NewUser_Click(object sender, RoutedEventArgs e)
    {
        // With no selected Id, a later save sends user.upsert with a null Id.
        _selectedUser = null;
        UsersGrid.SelectedItem = null;
        PersonName.Clear(); PersonPin.Clear(); PersonSource.Clear(); PersonAuthorized.Clear();
    }

    /// <summary>
    /// Throws a ClientException, shown by Validated, when the serial field is blank. Otherwise
    /// returns the trimmed serial.
    /// </summary>
    private string SelectedSerial =>
        Required(DeviceSerial.Text, "Choisissez une pointeuse ou renseignez sa série.");
    private Guid SelectedUser => _selectedUser ?? throw new ClientException("Sélectionnez d’abord une personne enregistrée.");

    /// <summary>
    /// Turns form validation errors into the action message. Server errors are already handled
    /// inside Command&lt;T&gt;.
    /// </summary>
    private async Task Validated(Func<Task> action)
    {
        try { await action(); }
        catch (ClientException exception) { ShowAction(exception.Message); }
    }

    private async void ApproveDevice_Click(object sender, RoutedEventArgs e)
    {
        await Validated(async () =>
        {
            // The IP address and the port (1 to 65535) are checked before the arguments are built.
            // Serial, name and model are then required in that order, so the first missing one is
            // reported.
            if (!System.Net.IPAddress.TryParse(DeviceIp.Text.Trim(), out _))
                throw new ClientException("Renseignez une adresse IP valide.");
            if (!int.TryParse(DevicePort.Text, out var port) || port is < 1 or > 65535)
                throw new ClientException("Renseignez un port entre 1 et 65535.");
            await Command("device.approve", new ApproveDeviceArgs(SelectedSerial, Required(DeviceName.Text, "Renseignez le nom."), Required(DeviceModel.Text, "Renseignez le modèle."),
                DeviceIp.Text.Trim(), port, (DeviceRoom.SelectedItem as GatewayRoom)?.Id));
        });
    }
    private async void DeviceInfo_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("device.info", new DeviceArgs(SelectedSerial)));
    /// <summary>
    /// Model, firmware and algorithms are sent trimmed even when empty. Only the evidence text is
    /// required.
    /// </summary>
    private async void SetProfile_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("device.profile", new SetProfileArgs(SelectedSerial, new RemoteProfile(DeviceModel.Text.Trim(), DeviceFirmware.Text.Trim(), FingerprintAlgorithm.Text.Trim(), FaceAlgorithm.Text.Trim()), Required(ProfileEvidence.Text, "Renseignez la preuve de qualification."))));
    private async void FingerprintRetry_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("device.fingerprint-retry", new FingerprintRetryArgs(SelectedSerial, FingerprintRetry.IsChecked == true)));
    private async void Rebuild_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("device.rebuild", new DeviceArgs(SelectedSerial), "Reconstruire la synchronisation de cette pointeuse sur le serveur ? Les contrôles du serveur restent appliqués."));
    /// <summary>
    /// Authorized serials come from Serials, so duplicates and blank entries are removed before
    /// sending.
    /// </summary>
    private async void SaveUser_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("user.upsert", new UpsertUserArgs(_selectedUser, Required(PersonPin.Text, "Renseignez le PIN."), Required(PersonName.Text, "Renseignez le nom."), Required(PersonSource.Text, "Renseignez la pointeuse source."), Serials(PersonAuthorized.Text))));
    private async void Import_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("user.import", new UserArgs(SelectedUser)));
    private async void Sync_Click(object sender, RoutedEventArgs e) => await Validated(() => Command("user.sync", new UserArgs(SelectedUser)));
    private async void Enroll_Click(object sender, RoutedEventArgs e) => await Validated(async () =>
    {
        // Finger slots are limited to 0 through 9. The modality comes from the Tag of the selected
        // item.
        if (!int.TryParse(FingerSlot.Text, out var finger) || finger is < 0 or > 9)
            throw new ClientException("L’emplacement doit être compris entre 0 et 9.");
        var modality = ((System.Windows.Controls.ComboBoxItem)Modality.SelectedItem).Tag.ToString()!;
        await Command("user.enroll", new EnrollmentArgs(SelectedUser, modality, finger), "Démarrer une nouvelle capture sur la pointeuse source sélectionnée pour cette personne ?");
    });
    private async void CaptureSources_Click(object sender, RoutedEventArgs e) => await Validated(async () =>
    {
        // Commits the cell and then the row, so a checkbox still in edit mode reaches its option
        // before the selection is read.
        CaptureSourcesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        CaptureSourcesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // The server command is sent only when every selected device is approved. Otherwise the
        // first unapproved serial is named.
        if (_captureSources.Options.FirstOrDefault(option => option.IsSelected && !option.Approved) is { } unapproved)
            throw new ClientException("Approuvez la pointeuse " + unapproved.Serial + " ou décochez-la avant d’enregistrer les sources.");
        await Command("capture.sources", new CaptureSourcesArgs(_captureSources.SelectedSerials));
    });
    private async void AutomaticEnrollment_Click(object sender, RoutedEventArgs e) =>
        await Command("capture.automatic", new AutomaticEnrollmentArgs(AutomaticEnrollment.IsChecked == true), "Modifier l’enrôlement automatique sur le serveur ?");
    private async void Backup_Click(object sender, RoutedEventArgs e) => await Command("storage.backup", new BackupArgs());

    /// <summary>
    /// Returns the value trimmed. Whitespace-only input counts as missing and throws the given
    /// message.
    /// </summary>
    private static string Required(string value, string message)
    {
        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        throw new ClientException(message);
    }
    /// <summary>
    /// Splits on commas, semicolons and newlines, trims, drops empty parts and removes
    /// case-insensitive duplicates, keeping the first form. "A1; a1,\nB2" becomes ["A1", "B2"].
    /// </summary>
    private static string[] Serials(string value) => value.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// The errors the server paths treat as expected. Any other exception is not caught by their
    /// filters.
    /// </summary>
    private static bool Expected(Exception exception) => exception is ClientException or System.Net.Http.HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or ObjectDisposedException;
    /// <summary>
    /// ClientException messages are shown as they stand. Timeouts and HTTPS failures get fixed
    /// advice, and JSON or disposal errors fall to the generic text.
    /// </summary>
    private static string Explain(Exception exception) => exception switch
    {
        ClientException clientException => clientException.Message,
        OperationCanceledException => "Le serveur n’a pas répondu à temps. Vérifiez votre connexion puis actualisez.",
        System.Net.Http.HttpRequestException => "Connexion HTTPS impossible. Vérifiez le réseau, l’adresse du serveur et son certificat.",
        _ => "La réponse du serveur est indisponible ou invalide. Actualisez avant de continuer.",
    };
}
