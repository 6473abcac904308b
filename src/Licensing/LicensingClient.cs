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
    private const string HashPrefix = "gardemex-science-labs|";

    public static string GetDeviceId()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new LicenseException("L’identifiant de cet appareil Windows est indisponible.");
        }

        try
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey(RegistrySubKey, writable: false);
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

    internal static string ComputeDeviceId(string machineGuid)
    {
        var normalized = machineGuid.Trim().ToLowerInvariant();
        if (!Guid.TryParse(normalized, out _))
        {
            throw new LicenseException(
                "Windows fournit un identifiant d’appareil invalide. L’activation ne peut pas continuer.");
        }

        var bytes = Encoding.UTF8.GetBytes(HashPrefix + normalized);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}

internal sealed class ActivationRequest
{
    [JsonPropertyName("license_key")]
    public required string LicenseKey { get; init; }

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("product_id")]
    public int ProductId { get; init; } = 16;
}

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

    [JsonPropertyName("acquired_versions")]
    public JsonElement AcquiredVersionsRaw { get; set; }

    [JsonIgnore]
    public List<string>? AcquiredVersionValues { get; set; }

    [JsonPropertyName("issued_at")]
    public string? IssuedAt { get; set; }

    [JsonPropertyName("releases")]
    public List<ReleaseClaim>? Releases { get; set; }
}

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
