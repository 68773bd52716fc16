/*
 * Checks a server manifest for a newer client installer, downloads it to a uniquely named
 * temporary file and checks its SHA-256 before returning the path. CheckAsync validates the
 * manifest and yields an update only when the version is above the running one. DownloadAsync then
 * insists on HTTPS, streams the body to disk and deletes the file on any failure, including a hash
 * mismatch. One HttpClient with a five-minute timeout serves both calls, and Dispose releases it.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PresenceGateway.Client.Services;

public sealed record ClientUpdate(Version Version, Uri InstallerAddress, string Sha256);

public sealed class ClientUpdateService : IDisposable
{
    public const string ManifestPath = "desktop-api/client-update";
    private readonly HttpClient _http;
    private readonly Uri _manifest;

    private sealed record Manifest(string Version, string InstallerUrl, string Sha256);

    public ClientUpdateService() : this(new Uri(new Uri(ServerAddress.Default + "/"), ManifestPath),
        new HttpClientHandler())
    { }

    public ClientUpdateService(Uri manifest, HttpMessageHandler handler)
    {
        _manifest = manifest;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
    }

    public async Task<ClientUpdate?> CheckAsync(Version current, CancellationToken cancellationToken)
    {
        var manifest = await _http.GetFromJsonAsync<Manifest>(_manifest, RemoteSession.Json, cancellationToken)
            ?? throw new JsonException("Manifeste de mise à jour vide.");
        // A relative InstallerUrl resolves against the manifest address, while an absolute one is
        // used as given. The hash must be exactly 64 hex digits, that is 32 bytes.
        if (!System.Version.TryParse(manifest.Version, out var version)
            || !Uri.TryCreate(_manifest, manifest.InstallerUrl, out var installer)
            || manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            throw new JsonException("Manifeste de mise à jour invalide.");
        // An equal or older version gives null. For example, a manifest at 2.1.0 checked against a
        // running 2.1.0 offers nothing.
        return version > current ? new ClientUpdate(version, installer, manifest.Sha256) : null;
    }

    public async Task<string> DownloadAsync(ClientUpdate update, CancellationToken cancellationToken)
    {
        if (update.InstallerAddress.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("L’installateur doit être téléchargé en HTTPS. Mise à jour annulée.");
        var path = Path.Combine(Path.GetTempPath(),
            "BasmaTimeClient-" + Guid.NewGuid().ToString("N") + Path.GetExtension(update.InstallerAddress.AbsolutePath));
        try
        {
            // ResponseHeadersRead lets the body stream to disk without buffering it all in memory.
            // The inner block closes the written file before VerifyDownloadAsync reopens it for
            // reading.
            using (var response = await _http.GetAsync(update.InstallerAddress, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(path);
                await response.Content.CopyToAsync(file, cancellationToken);
            }
            await VerifyDownloadAsync(path, update, cancellationToken);
            return path;
        }
        catch
        {
            // Cancellation, HTTP errors and hash mismatches all land here, so no partial or
            // unverified installer stays in the temp folder.
            DeleteDownload(path);
            throw;
        }
    }

    public static async Task VerifyDownloadAsync(string path, ClientUpdate update, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        // Convert.ToHexString gives uppercase digits, so case is ignored to accept a manifest hash
        // written in lowercase.
        if (!hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "L’installateur téléchargé ne correspond pas à la version publiée. Il a été supprimé ; votre version actuelle est conservée.");
    }

    public static void DeleteDownload(string? path)
    {
        // IO and permission errors during cleanup are swallowed, so the exception DownloadAsync is
        // rethrowing is not replaced by a cleanup failure.
        try { if (path != null) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose() => _http.Dispose();
}
