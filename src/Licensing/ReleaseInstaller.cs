/*
 * Installs a release: it fetches the release's manifest and parses it through LicenseService,
 * picks the files of the required components and of the chosen licensed optional ones, and
 * downloads each file into a staging directory where its size and SHA-256 are checked. The staging
 * directory is then swapped in for the game directory, and the old one is kept aside until the
 * swap succeeds. The manifest download and every file download go through DownloadAsync, which
 * retries network failures. The HttpClient is disposed only if this class created it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLix.Licensing;

internal class ReleaseInstallException : Exception
{
    public ReleaseInstallException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown only after every retry in DownloadAsync has failed; it derives from
/// ReleaseInstallException, so a catch for the base type also catches it.
/// </summary>
internal sealed class TransientDownloadException : ReleaseInstallException
{
    public TransientDownloadException(string message)
        : base(message)
    {
    }
}

internal sealed class ReleaseManifest
{
    [JsonPropertyName("product_id")]
    public int? ProductId { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("components")]
    public List<ManifestComponent> Components { get; set; } = [];
}

internal sealed class ManifestComponent
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("optional")]
    public bool Optional { get; set; }

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = [];
}

internal sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

internal sealed class ReleaseInstaller : IDisposable
{
    private const string GameExeName = "GardemexScienceLabs.exe";
    private const int MaxAttempts = 3;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly LicenseService _licenseService;

    public ReleaseInstaller(LicenseConfig config, HttpClient? http, LicenseService licenseService)
    {
        _http = http ?? new HttpClient();
        // Records whether the client was created here, so Dispose leaves a caller-supplied client
        // alone.
        _ownsHttp = http is null;
        _licenseService = licenseService;
    }

    public async Task<IReadOnlyList<ManifestComponent>> GetOptionalComponentsAsync(LicenseClaims claims, ReleaseClaim release)
    {
        var (manifest, _, _) = await FetchManifestAsync(release);
        return manifest.Components.Where(component => component.Optional && IsLicensed(claims, component.Id)).ToList();
    }

    public async Task<string> InstallAsync(LicenseClaims claims, ReleaseClaim release, IReadOnlyList<string> options, IProgress<string>? progress)
    {
        if (!LicenseService.Covers(claims, release))
        {
            throw new ReleaseInstallException($"La version {release.Version} n’est pas couverte par votre licence.");
        }

        progress?.Report("Vérification du manifeste signé…");
        var (manifest, signed, manifestUrl) = await FetchManifestAsync(release);
        // Required components are always kept. Optional ones are kept only if requested in options
        // and licensed, and a requested but unlicensed id is dropped without an error.
        var files = manifest.Components
            .Where(component => !component.Optional || (options.Contains(component.Id) && IsLicensed(claims, component.Id)))
            .SelectMany(component => component.Files)
            .ToList();
        var gameDirectory = Path.Combine(LicenseService.DataDirectory, "game");
        var staging = gameDirectory + ".staging";
        var previous = gameDirectory + ".previous";
        try
        {
            // Removes leftovers of an interrupted run, so staging starts empty and the later move
            // to previous has no existing target.
            foreach (var directory in new[] { staging, previous }.Where(Directory.Exists)) Directory.Delete(directory, true);
            for (var index = 0; index < files.Count; index++)
            {
                var file = files[index];
                progress?.Report($"Téléchargement {index + 1}/{files.Count} : {file.Path}");
                var target = Path.Combine(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var stream = File.Create(target))
                {
                    // The file path is resolved against the manifest URL, so "data/x.pak" next to
                    // ".../1.2/manifest.json" becomes ".../1.2/data/x.pak".
                    await DownloadAsync(new Uri(manifestUrl, file.Path), stream);
                }

                // The check runs after the await using block has closed the stream, so the whole
                // download has been written before it is hashed.
                if (!await FileMatchesAsync(target, file))
                {
                    throw new ReleaseInstallException($"Le fichier {file.Path} ne correspond pas au manifeste signé; la version précédente reste installée.");
                }
            }

            await File.WriteAllBytesAsync(Path.Combine(staging, "release.json"), signed);
            progress?.Report("Remplacement de l’installation…");
            // The old installation is moved aside first. If moving staging in then fails with an
            // I/O or access error, the catch moves it back and rethrows, which leaves the previous
            // version in place.
            if (Directory.Exists(gameDirectory)) Directory.Move(gameDirectory, previous);
            try { Directory.Move(staging, gameDirectory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && Directory.Exists(previous))
            {
                Directory.Move(previous, gameDirectory);
                throw;
            }

            // The backup is deleted only after the new directory is in place.
            if (Directory.Exists(previous)) Directory.Delete(previous, true);
        }
        finally
        {
            // Cleans up after any failure, such as a hash mismatch or exhausted retries. After a
            // successful swap, staging no longer exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }

        return Path.Combine(gameDirectory, GameExeName);
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    internal static async Task<bool> FileMatchesAsync(string path, ManifestFile file)
    {
        // Comparing the length first skips hashing files whose size is already wrong.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = File.OpenRead(path);
        // ToHexString gives uppercase hex, and the case-insensitive compare also accepts lowercase
        // digests in the manifest.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ids without the "lab-" prefix always count as licensed. "lab-optics" needs "optics" in
    /// LabIds, and a null LabIds yields false.
    /// </summary>
    private static bool IsLicensed(LicenseClaims claims, string componentId) =>
        !componentId.StartsWith("lab-", StringComparison.Ordinal) || claims.LabIds?.Contains(componentId["lab-".Length..]) == true;

    private async Task<(ReleaseManifest Manifest, byte[] Signed, Uri Url)> FetchManifestAsync(ReleaseClaim release)
    {
        if (!Uri.TryCreate(release.ManifestUrl, UriKind.Absolute, out var url))
        {
            throw new ReleaseInstallException($"La version {release.Version} n’a pas de manifeste téléchargeable.");
        }

        using var buffer = new MemoryStream();
        await DownloadAsync(url, buffer);
        var signed = buffer.ToArray();
        ReleaseManifest? manifest;
        // Malformed JSON is treated like a null ReadManifest result, so it ends in the same "not
        // authentic" error as a version mismatch.
        try { manifest = _licenseService.ReadManifest(JsonSerializer.Deserialize<SignedDocument>(signed)); }
        catch (JsonException) { manifest = null; }
        if (manifest is null || manifest.Version != release.Version)
        {
            throw new ReleaseInstallException($"Le manifeste de la version {release.Version} n’est pas authentique.");
        }

        return (manifest, signed, url);
    }

    private async Task DownloadAsync(Uri url, Stream target)
    {
        // Attempts 1 to MaxAttempts, waiting 1 s and then 2 s between them, and the third failure
        // throws.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Discards partial data from a failed attempt. This needs a seekable target, which
                // both the MemoryStream and File.Create streams are.
                target.SetLength(0);
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                await response.Content.CopyToAsync(target);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                if (attempt == MaxAttempts)
                {
                    throw new TransientDownloadException($"Le téléchargement de {url} a échoué après {MaxAttempts} essais; la version précédente reste installée.");
                }

                await Task.Delay(TimeSpan.FromSeconds(attempt));
            }
        }
    }
}
