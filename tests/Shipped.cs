/*
 * Test helpers. Shipped loads licence.config.json from the test output folder, optionally swapping
 * in a manifest public key, and wraps payloads as signed documents. LoopbackServer serves an
 * in-memory map of URL paths to bytes over HTTP on a free loopback port.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ZalmeLix.Licensing;

namespace ZalmeLix.Tests;

internal static class Shipped
{
    static Shipped()
    {
        // The launcher's files (LocalApplicationData) go to a folder of this run.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("gardemex-").FullName);
    }

    public static LicenseConfig Config(string? manifestPublicKeyPem = null)
    {
        var config = JsonSerializer.Deserialize<LicenseConfig>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "licence.config.json")))!;
        // A null argument keeps the key already in the shipped config.
        config.ManifestPublicKeyPem = manifestPublicKeyPem ?? config.ManifestPublicKeyPem;
        return config;
    }

    public static byte[] Sign(ECDsa key, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // ECDSA over SHA-256 of the exact serialized bytes. The payload is then carried as base64
        // of those same bytes, so a verifier can check them unaltered.
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedDocument { Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String(signature) });
    }
}

internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer()
    {
        // Binding to port 0 lets the OS pick a free port. The port is read back, then released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Lookup uses only the absolute path, so query strings are ignored. A path that is
                // not in Files gets 404 with an empty body.
                var found = Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body ?? []);
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public Dictionary<string, byte[]> Files { get; } = [];

    public void Dispose() => _listener.Close();
}
