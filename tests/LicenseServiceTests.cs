/*
 * Tests LicenseService and DeviceIdentity against the shipped licence config. They cover
 * activation refusal, config validation, device-id normalisation, loading the cached licence, and
 * which releases a set of claims allows. Each test starts by calling Shipped.Config, whose static
 * constructor points XDG_DATA_HOME at a fresh temporary folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
using ZalmeLix.Licensing;

namespace ZalmeLix.Tests;

public sealed class LicenseServiceTests
{
    /// <summary>
    /// A fixed instant, so date-based rules give the same outcome on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-06-01T00:00:00Z");

    [Fact]
    public async Task Activation_on_this_host_is_refused_before_any_request()
    {
        using var service = new LicenseService(Shipped.Config());

        var refusal = await Assert.ThrowsAsync<LicenseException>(() => service.ActivateAsync("GARDEMEX-KEY"));
        // The test expects the refusal message to name Windows.
        Assert.Contains("Windows", refusal.Message);
    }

    [Fact]
    public void A_config_without_endpoint_or_with_an_unreadable_key_is_refused()
    {
        var config = Shipped.Config();
        // A relative path with no scheme or host, which the constructor is expected to reject.
        config.ActivationEndpoint = "/activate";
        Assert.Throws<LicenseException>(() => new LicenseService(config));

        // "not a key" replaces the manifest public key PEM.
        Assert.Throws<LicenseException>(() => new LicenseService(Shipped.Config("not a key")));
    }

    [Fact]
    public void Device_id_ignores_case_and_spacing_and_refuses_a_malformed_guid()
    {
        const string guid = "6F9619FF-8B86-D011-B42D-00C04FC964FF";

        // Lowercase input and input padded with spaces must give the same id.
        Assert.Equal(DeviceIdentity.ComputeDeviceId(guid.ToLowerInvariant()), DeviceIdentity.ComputeDeviceId($"  {guid} "));
        Assert.Throws<LicenseException>(() => DeviceIdentity.ComputeDeviceId("not-a-guid"));
    }

    [Fact]
    public async Task Cached_licence_is_null_when_absent_or_unusable_and_unreadable_json_throws()
    {
        using var service = new LicenseService(Shipped.Config());
        var cache = Path.Combine(LicenseService.DataDirectory, "license.json");
        // Nothing has been written to the cache yet, so the result must be null rather than an
        // exception.
        Assert.Null(await service.LoadUsableCachedLicenseAsync(Now));

        Directory.CreateDirectory(LicenseService.DataDirectory);
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            // A minimal payload with only schema_version and product_id, signed with a throwaway
            // key. It is expected to count as unusable and give null.
            await File.WriteAllBytesAsync(cache, Shipped.Sign(key, new { schema_version = 1, product_id = 16 }));
        }

        Assert.Null(await service.LoadUsableCachedLicenseAsync(Now));

        await File.WriteAllTextAsync(cache, "not json");
        // Malformed JSON must surface as a JsonException or a subclass, not as null.
        await Assert.ThrowsAnyAsync<JsonException>(() => service.LoadUsableCachedLicenseAsync(Now));
    }

    [Fact]
    public void Release_rules_follow_acquired_versions_update_periods_lifetime_and_publication()
    {
        using var service = new LicenseService(Shipped.Config());
        var old = Release("1.0.0", "2025-03-01T00:00:00Z");
        var inside = Release("1.1.0", "2025-09-01T00:00:00Z");
        var after = Release("1.2.0", "2026-03-01T00:00:00Z");
        var unpublished = Release("2.0.0", "2026-12-01T00:00:00Z");
        var claims = new LicenseClaims
        {
            AcquiredVersionValues = ["1.0.0"],
            UpdatePeriods = [new UpdatePeriod { Start = "2025-06-01T00:00:00Z", End = "2025-12-31T00:00:00Z" }],
            Releases = [old, inside, after, unpublished],
        };

        // The only update period ends 2025-12-31, before Now (2026-06-01), so updating is expected
        // to be refused.
        Assert.False(service.CanUpdate(claims, Now));
        Assert.True(LicenseService.Covers(claims, old));
        Assert.False(LicenseService.Covers(claims, after));
        // 1.1.0, published 2025-09-01, falls inside the 2025-06-01..2025-12-31 period. 1.2.0,
        // published 2026-03-01, does not, so 1.1.0 is the newest allowed.
        Assert.Same(inside, service.NewestInstallableRelease(claims, Now));

        claims.UpdatePeriods = null;
        // With no periods, only the acquired 1.0.0 remains.
        Assert.Same(old, service.NewestInstallableRelease(claims, Now));

        claims.UpdatesLifetime = true;
        Assert.True(service.CanUpdate(claims, Now));
        // Lifetime updates admit 1.2.0, published before Now, but not 2.0.0, published 2026-12-01,
        // after Now.
        Assert.Same(after, service.NewestInstallableRelease(claims, Now));

        claims.UpdatesLifetime = null;
        claims.LicensingFamily = "family";
        // With a licensing family and a date after 2.0.0's publication, 2.0.0 is expected.
        Assert.Same(unpublished, service.NewestInstallableRelease(claims, DateTimeOffset.Parse("2026-12-02T00:00:00Z")));
    }

    private static ReleaseClaim Release(string version, string publishedAt) =>
        new() { Version = version, PublishedAt = publishedAt, ManifestUrl = $"http://127.0.0.1/{version}/manifest.json" };
}
