/*
 * Tests ReleaseInstaller end to end against a LoopbackServer. Each test publishes releases whose
 * files and signed manifest are served over HTTP, installs them, then checks the files on disk and
 * the result of VerifyInstalledGameAsync. The config carries the public half of _manifestKey, so
 * manifests signed with it are accepted. Publish appends every release to the shared claims. xUnit
 * builds a new instance for each test, and Dispose releases the installer, service, server and
 * key.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZalmeLix.Licensing;

namespace ZalmeLix.Tests;

public sealed class ReleaseInstallerTests : IDisposable
{
    private readonly ECDsa _manifestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly LoopbackServer _server = new();
    private readonly LicenseService _service;
    private readonly ReleaseInstaller _installer;
    /// <summary>
    /// The claims allow play, only the "optique" lab, and lifetime updates. Releases starts empty
    /// and fills through Publish.
    /// </summary>
    private readonly LicenseClaims _claims = new() { CanPlay = true, LabIds = ["optique"], UpdatesLifetime = true, Releases = [] };

    public ReleaseInstallerTests()
    {
        var config = Shipped.Config(_manifestKey.ExportSubjectPublicKeyInfoPem());
        _service = new LicenseService(config);
        _installer = new ReleaseInstaller(config, null, _service);
    }

    [Fact]
    public async Task Install_puts_the_chosen_licensed_components_and_the_game_verifies_until_changed()
    {
        var release = Publish("1.0.0", _manifestKey);

        var offered = await _installer.GetOptionalComponentsAsync(_claims, release);
        var exe = await _installer.InstallAsync(_claims, release, ["happycode", "lab-optique", "lab-chimie"], null);

        // lab-chimie is expected to be left out of the offer. LabIds lists only optique.
        Assert.Equal(["happycode", "happycode-cpp", "lab-optique"], offered.Select(component => component.Id));
        Assert.Equal(Path.Combine(LicenseService.DataDirectory, "game", "GardemexScienceLabs.exe"), exe);
        var game = Path.GetDirectoryName(exe)!;
        Assert.True(File.Exists(Path.Combine(game, "happycode", "hc.dll")));
        Assert.True(File.Exists(Path.Combine(game, "labs", "optique.pak")));
        // lab-chimie was requested but is not licensed, so it must not be installed.
        Assert.False(File.Exists(Path.Combine(game, "labs", "chimie.pak")));
        // happycode-cpp was offered but not requested, so it stays absent.
        Assert.False(File.Exists(Path.Combine(game, "happycode", "cpp.dll")));
        Assert.True(await _service.VerifyInstalledGameAsync(exe, _claims));

        // Overwriting the executable changes its hash, so verification must now fail.
        await File.WriteAllTextAsync(exe, "game 1.0.0 patched");
        Assert.False(await _service.VerifyInstalledGameAsync(exe, _claims));
    }

    [Fact]
    public async Task A_bad_file_a_foreign_signature_or_a_failed_download_leaves_the_previous_install()
    {
        var exe = await _installer.InstallAsync(_claims, Publish("1.0.0", _manifestKey), [], null);
        var badHash = Publish("1.1.0", _manifestKey);
        // "game 1.1.X" has the same 10-byte length as the "game 1.1.0" the manifest recorded. Only
        // the SHA-256 differs, so the hash check alone must catch it.
        _server.Files["/1.1.0/GardemexScienceLabs.exe"] = Encoding.UTF8.GetBytes("game 1.1.X");
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        await Assert.ThrowsAsync<ReleaseInstallException>(() => _installer.InstallAsync(_claims, badHash, [], null));
        // The manifest is signed by a key whose public half is not in the config.
        await Assert.ThrowsAsync<ReleaseInstallException>(() => _installer.InstallAsync(_claims, Publish("1.2.0", otherKey), [], null));
        var unreachable = Publish("1.3.0", _manifestKey);
        // Removing the file makes the server answer 404. This is expected to be reported as a
        // transient download failure.
        _server.Files.Remove("/1.3.0/GardemexScienceLabs.exe");
        await Assert.ThrowsAsync<TransientDownloadException>(() => _installer.InstallAsync(_claims, unreachable, [], null));

        // After all three failures, the 1.0.0 executable must be unchanged and still verify.
        Assert.Equal("game 1.0.0", await File.ReadAllTextAsync(exe));
        Assert.True(await _service.VerifyInstalledGameAsync(exe, _claims));
    }

    public void Dispose()
    {
        _installer.Dispose();
        _service.Dispose();
        _server.Dispose();
        _manifestKey.Dispose();
    }

    private ReleaseClaim Publish(string version, ECDsa signingKey)
    {
        // Maps each component id to its relative path and optional flag. The game executable is
        // the only required component.
        var files = new Dictionary<string, (string Path, bool Optional)>
        {
            ["game"] = ("GardemexScienceLabs.exe", false),
            ["happycode"] = ("happycode/hc.dll", true),
            ["happycode-cpp"] = ("happycode/cpp.dll", true),
            ["lab-optique"] = ("labs/optique.pak", true),
            ["lab-chimie"] = ("labs/chimie.pak", true),
        };
        var manifest = new ReleaseManifest { ProductId = 16, Version = version };
        foreach (var (id, (path, optional)) in files)
        {
            // Each file's content is "id version", for example "game 1.0.0", so every file in
            // every release has distinct bytes.
            var content = Encoding.UTF8.GetBytes($"{id} {version}");
            _server.Files[$"/{version}/{path}"] = content;
            // Size is the byte count. The hash is uppercase hex of SHA-256 over exactly the bytes
            // served.
            var file = new ManifestFile { Path = path, Size = content.Length, Sha256 = Convert.ToHexString(SHA256.HashData(content)) };
            manifest.Components.Add(new ManifestComponent { Id = id, Optional = optional, Files = [file] });
        }

        _server.Files[$"/{version}/manifest.json"] = Shipped.Sign(signingKey, manifest);
        // BaseUrl already ends in "/", so the version path is appended directly.
        var release = new ReleaseClaim { Version = version, PublishedAt = "2026-01-01T00:00:00Z", ManifestUrl = $"{_server.BaseUrl}{version}/manifest.json" };
        _claims.Releases!.Add(release);
        return release;
    }
}
