/*
 * Activates and checks a device-bound license, then decides which signed releases that license
 * covers. The device id is a SHA-256 of the Windows MachineGuid with a fixed prefix. ActivateAsync
 * sends the key and device id, then checks the signed reply against the license public key and the
 * product, schema and device. Only after that does it cache the raw reply, which
 * LoadUsableCachedLicenseAsync checks again on later runs. Coverage rules based on acquired
 * versions, lifetime updates and update periods select installable releases and validate an
 * installed game against a manifest signed with a separate key.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLix.Licensing;

internal static class DeviceIdentity
{
    private const string RegistrySubKey = @"SOFTWARE\Microsoft\Cryptography";
    /// <summary>
    /// The prefix is part of the hashed input, so changing it changes every device id and breaks
    /// all issued claims and caches bound to the old ids.
    /// </summary>
    private const string HashPrefix = "gardemex-science-labs|";

    public static string GetDeviceId()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new LicenseException("L’identifiant de cet appareil Windows est indisponible.");
        }

        try
        {
            // The 64-bit view is requested explicitly so a 32-bit process reads the real key
            // instead of the WOW64-redirected one.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey(RegistrySubKey, writable: false);
            // A missing subkey gives a null key, and a non-string value becomes null through the
            // cast, so both end at the whitespace check below.
            var machineGuid = key?.GetValue(
                    "MachineGuid",
                    null,
                    Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)
                as string;

            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                throw new LicenseException(
                    "Windows ne fournit pas d’identifiant d’appareil. L’activation de cette licence est impossible sur ce poste.");
            }

            return ComputeDeviceId(machineGuid);
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
            or System.Security.SecurityException
            or IOException
            or ArgumentException)
        {
            throw new LicenseException(
                "L’identifiant d’appareil Windows ne peut pas être lu. L’activation ne peut pas continuer.");
        }
    }

    /// <summary>
    /// Trimming and lowercasing first make case or whitespace variants of one GUID hash to the same
    /// id, which is 64 lowercase hex characters.
    /// </summary>
    internal static string ComputeDeviceId(string machineGuid)
    {
        var normalized = machineGuid.Trim().ToLowerInvariant();
        // The parsed Guid is discarded and the normalized text is hashed, so a braced form that
        // parses would hash differently from the plain form.
        if (!Guid.TryParse(normalized, out _))
        {
            throw new LicenseException(
                "Windows fournit un identifiant d’appareil invalide. L’activation ne peut pas continuer.");
        }

        var bytes = Encoding.UTF8.GetBytes(HashPrefix + normalized);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}

/// <summary>
/// ProductId defaults to the literal 16, separate from LicenseService.ProductId, so the two values
/// must be changed together.
/// </summary>
internal sealed class ActivationRequest
{
    [JsonPropertyName("license_key")]
    public required string LicenseKey { get; init; }

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("product_id")]
    public int ProductId { get; init; } = 16;
}

/// <summary>
/// Every property is nullable, so fields missing from the payload stay null; AcceptedClaims then
/// requires schema 1, product 16 and a matching device id.
/// </summary>
internal sealed class LicenseClaims
{
    [JsonPropertyName("schema_version")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("iss")]
    public string? Issuer { get; set; }

    [JsonPropertyName("aud")]
    public string? Audience { get; set; }

    [JsonPropertyName("product_id")]
    public int? ProductId { get; set; }

    [JsonPropertyName("license_id")]
    public string? LicenseId { get; set; }

    [JsonPropertyName("licensing_family")]
    public string? LicensingFamily { get; set; }

    [JsonPropertyName("lab_ids")]
    public List<string>? LabIds { get; set; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("can_play")]
    public bool? CanPlay { get; set; }

    [JsonPropertyName("updates_lifetime")]
    public bool? UpdatesLifetime { get; set; }

    [JsonPropertyName("update_periods")]
    public List<UpdatePeriod>? UpdatePeriods { get; set; }

    /// <summary>
    /// Kept as raw JSON because the value may be a string or an array; if it is absent, ValueKind
    /// is Undefined and AcceptedClaims produces an empty list.
    /// </summary>
    [JsonPropertyName("acquired_versions")]
    public JsonElement AcquiredVersionsRaw { get; set; }

    /// <summary>
    /// Filled by AcceptedClaims after the signature check, never read from the payload.
    /// </summary>
    [JsonIgnore]
    public List<string>? AcquiredVersionValues { get; set; }

    [JsonPropertyName("issued_at")]
    public string? IssuedAt { get; set; }

    [JsonPropertyName("releases")]
    public List<ReleaseClaim>? Releases { get; set; }
}

/// <summary>
/// Both bounds are inclusive in InUpdatePeriod; a missing or unparseable bound makes the period
/// never match.
/// </summary>
internal sealed class UpdatePeriod
{
    [JsonPropertyName("start")]
    public string? Start { get; set; }

    [JsonPropertyName("end")]
    public string? End { get; set; }
}

internal sealed class ReleaseClaim
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("published_at")]
    public string? PublishedAt { get; set; }

    [JsonPropertyName("manifest_url")]
    public string? ManifestUrl { get; set; }

    [JsonPropertyName("delivery")]
    public string? Delivery { get; set; }
}

internal sealed class LicenseConfig
{
    [JsonPropertyName("activationEndpoint")]
    public string? ActivationEndpoint { get; set; }

    [JsonPropertyName("licensePublicKeyPem")]
    public string? LicensePublicKeyPem { get; set; }

    [JsonPropertyName("manifestPublicKeyPem")]
    public string? ManifestPublicKeyPem { get; set; }
}

internal sealed class LicenseException : Exception
{
    public LicenseException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Payload is base64 JSON and Signature is a base64 ECDSA signature over the decoded payload bytes;
/// license and manifest documents share this shape but use different keys.
/// </summary>
internal sealed class SignedDocument
{
    [JsonPropertyName("payload")]
    public string? Payload { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }
}

internal sealed class ActivationError
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

internal sealed class LicenseService : IDisposable
{
    internal const int ProductId = 16;
    /// <summary>
    /// The service owns this client and both keys, so they live until Dispose.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly Uri _activationEndpoint;
    private readonly ECDsa _licenseKey;
    private readonly ECDsa _manifestKey;

    public LicenseService(LicenseConfig config)
    {
        // Anything other than an absolute http or https URI is rejected here, before any key
        // import.
        if (!Uri.TryCreate(config.ActivationEndpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme is not ("http" or "https"))
        {
            throw new LicenseException("Configuration de licence invalide : l’adresse du service d’activation est absente.");
        }

        _activationEndpoint = endpoint;
        _licenseKey = ImportPublicKey(config.LicensePublicKeyPem);
        _manifestKey = ImportPublicKey(config.ManifestPublicKeyPem);
    }

    internal static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardemexScienceLabs");

    private static string CacheFile => Path.Combine(DataDirectory, "license.json");

    public async Task<LicenseClaims> ActivateAsync(string key)
    {
        // The device id is read before any network call, so on a machine without an id no request
        // is sent.
        var request = new ActivationRequest { LicenseKey = key.Trim(), DeviceId = DeviceIdentity.GetDeviceId() };
        using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(_activationEndpoint, content);
        // The body is read as bytes whatever the status, so the same bytes can be verified and
        // then cached unchanged.
        var body = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // A non-JSON error body is ignored and the generic refusal message is used.
            try { error = JsonSerializer.Deserialize<ActivationError>(body)?.Error; }
            catch (JsonException) { }
            throw new LicenseException(string.IsNullOrWhiteSpace(error) ? "Le service d’activation a refusé cette clé de licence." : error);
        }

        LicenseClaims? claims;
        // A body of JSON null deserializes to null, which AcceptedClaims turns into a null result.
        try { claims = AcceptedClaims(JsonSerializer.Deserialize<SignedDocument>(body), request.DeviceId); }
        catch (JsonException) { claims = null; }
        if (claims is null)
        {
            throw new LicenseException("La preuve de licence reçue n’est pas valide pour cet appareil.");
        }

        // The whole signed envelope is cached, not the decoded claims, so each load checks the
        // signature again.
        Directory.CreateDirectory(DataDirectory);
        await File.WriteAllBytesAsync(CacheFile, body);
        return claims;
    }

    /// <summary>
    /// Returns null when there is no cache, no device id, a failed check, or an IssuedAt later than
    /// now; an unparseable IssuedAt gives null, the comparison is false, and the claims are kept.
    /// </summary>
    public async Task<LicenseClaims?> LoadUsableCachedLicenseAsync(DateTimeOffset now)
    {
        if (!File.Exists(CacheFile)) return null;
        var signed = JsonSerializer.Deserialize<SignedDocument>(await File.ReadAllBytesAsync(CacheFile));
        string deviceId;
        try { deviceId = DeviceIdentity.GetDeviceId(); }
        catch (LicenseException) { return null; }
        var claims = AcceptedClaims(signed, deviceId);
        return claims is null || ParseDate(claims.IssuedAt) > now ? null : claims;
    }

    /// <summary>
    /// Releases with unparseable PublishedAt fail the &lt;= now test, so every candidate passed to
    /// MaxBy has a date; null results when Releases is null or nothing qualifies.
    /// </summary>
    public ReleaseClaim? NewestInstallableRelease(LicenseClaims claims, DateTimeOffset now) =>
        claims.Releases?
            .Where(release => Covers(claims, release) && release.ManifestUrl is not null && ParseDate(release.PublishedAt) <= now)
            .MaxBy(release => ParseDate(release.PublishedAt));

    public bool CanUpdate(LicenseClaims claims, DateTimeOffset now) =>
        HasLifetimeUpdates(claims) || InUpdatePeriod(claims, now);

    public static string GetLicenseScopeLabel(LicenseClaims claims)
    {
        var family = string.IsNullOrWhiteSpace(claims.LicensingFamily) ? "standard" : claims.LicensingFamily;
        var labs = claims.LabIds is { Count: > 0 } ? string.Join(", ", claims.LabIds) : "aucun";
        return $"Licence {family} · labs inclus : {labs}.";
    }

    /// <summary>
    /// Reads release.json beside the executable, checks it with the manifest key, and requires its
    /// version to appear among the covered releases. Each file of every non-optional component must
    /// then match; one mismatch returns false.
    /// </summary>
    public async Task<bool> VerifyInstalledGameAsync(string gameExePath, LicenseClaims claims)
    {
        var gameDirectory = Path.GetDirectoryName(gameExePath)!;
        var proofPath = Path.Combine(gameDirectory, "release.json");
        if (!File.Exists(proofPath)) return false;
        ReleaseManifest? manifest;
        try { manifest = ReadManifest(JsonSerializer.Deserialize<SignedDocument>(await File.ReadAllBytesAsync(proofPath))); }
        catch (JsonException) { return false; }
        // The != true test treats a null Releases list as not covered.
        if (manifest is null || claims.Releases?.Any(release => release.Version == manifest.Version && Covers(claims, release)) != true) return false;
        foreach (var file in manifest.Components.Where(component => !component.Optional).SelectMany(component => component.Files))
        {
            if (!await ReleaseInstaller.FileMatchesAsync(Path.Combine(gameDirectory, file.Path), file)) return false;
        }

        return true;
    }

    /// <summary>
    /// The third case uses the publish date, not now: for a period from P1 to P2 and a release
    /// published between them, Covers stays true after P2 even though CanUpdate is false.
    /// </summary>
    internal static bool Covers(LicenseClaims claims, ReleaseClaim release) =>
        (release.Version is not null && claims.AcquiredVersionValues?.Contains(release.Version) == true)
        || HasLifetimeUpdates(claims)
        || (ParseDate(release.PublishedAt) is { } published && InUpdatePeriod(claims, published));

    internal ReleaseManifest? ReadManifest(SignedDocument? signed)
    {
        var payload = VerifiedPayload(signed, _manifestKey);
        var manifest = payload is null ? null : JsonSerializer.Deserialize<ReleaseManifest>(payload);
        // The manifest must be signed by the manifest key and name this product; otherwise null.
        return manifest?.ProductId == ProductId ? manifest : null;
    }

    public void Dispose()
    {
        _http.Dispose();
        _licenseKey.Dispose();
        _manifestKey.Dispose();
    }

    private LicenseClaims? AcceptedClaims(SignedDocument? signed, string deviceId)
    {
        var payload = VerifiedPayload(signed, _licenseKey);
        var claims = payload is null ? null : JsonSerializer.Deserialize<LicenseClaims>(payload);
        // Null SchemaVersion or ProductId fails the pattern; the device id comparison is exact and
        // ordinal, so it must equal the lowercase hex form.
        if (claims is not { SchemaVersion: 1, ProductId: ProductId } || claims.DeviceId != deviceId) return null;
        var acquired = claims.AcquiredVersionsRaw;
        // For example, ["1.0", 2, "1.1"] yields ["1.0", "1.1"] and "1.0" yields ["1.0"]; null,
        // numbers or absence yield an empty list.
        claims.AcquiredVersionValues = acquired.ValueKind switch
        {
            JsonValueKind.String => [acquired.GetString()!],
            JsonValueKind.Array => acquired.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList(),
            _ => [],
        };
        return claims;
    }

    private static byte[]? VerifiedPayload(SignedDocument? signed, ECDsa key)
    {
        if (signed?.Payload is null || signed.Signature is null) return null;
        try
        {
            var payload = Convert.FromBase64String(signed.Payload);
            // VerifyData without a format argument expects the IEEE P1363 fixed-width r||s
            // signature encoding.
            return key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256) ? payload : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static bool HasLifetimeUpdates(LicenseClaims claims) =>
        claims.UpdatesLifetime == true || claims.LicensingFamily == "family";

    private static bool InUpdatePeriod(LicenseClaims claims, DateTimeOffset moment) =>
        claims.UpdatePeriods?.Any(period => ParseDate(period.Start) <= moment && moment <= ParseDate(period.End)) == true;

    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var date) ? date : null;

    private static ECDsa ImportPublicKey(string? pem)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
            return key;
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            key.Dispose();
            throw new LicenseException("Configuration de licence invalide : une clé publique ne peut pas être lue.");
        }
    }
}
