/*
 * Stand-in for the Norsania servers, to start Norsania.exe against on this machine. It is not the
 * real server: it serves two origins with just what the desktop client reads.
 *
 * - The cloud (--cloud, default http://127.0.0.1:5080): /api/health in mode "cloud" and /app, a
 *   plain page that drives the native bridge as the web app does. /stub/down and /stub/up make the
 *   cloud's /api/health and /app answer 503 or normally again.
 * - The store server (--store, default https://127.0.0.1:5443) with a self-signed certificate made
 *   at start, whose SHA-256 fingerprint is printed: /api/health in mode "local" with a license
 *   summary, the same /app, and StoreBeacon's UDP announcement every 2 s to --beacon (default
 *   127.0.0.1:47110).
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Norsania.Stub;

public static class Program
{
    const string CompanyId = "loja-demo";
    static volatile bool cloudDown;

    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cloud = new Uri(builder.Configuration["cloud"] ?? "http://127.0.0.1:5080/");
        var store = new Uri(builder.Configuration["store"] ?? "https://127.0.0.1:5443/");
        var beacon = IPEndPoint.Parse(builder.Configuration["beacon"] ?? "127.0.0.1:47110");

        var cert = SelfSigned(store.Host);
        var fingerprint = string.Join(":", SHA256.HashData(cert.RawData).Select(b => b.ToString("X2")));
        var storeUrl = store.GetLeftPart(UriPartial.Authority) + "/";

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(Address(cloud.Host), cloud.Port);
            k.Listen(Address(store.Host), store.Port, o => o.UseHttps(cert));
        });
        var app = builder.Build();
        var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.html"))
            .Replace("{{company}}", CompanyId)
            .Replace("{{store}}", storeUrl)
            .Replace("{{fingerprint}}", fingerprint);
        var issued = DateTime.UtcNow;

        bool IsStore(HttpContext c) => c.Connection.LocalPort == store.Port;

        app.MapGet("/api/health", (HttpContext c) => IsStore(c)
            ? Results.Json(new
            {
                service = "norsania", version = "stub", mode = "local",
                license = new { issuedAt = issued.ToString("o"), validUntil = issued.AddDays(30).ToString("o"), node = "stub-store" },
            })
            : cloudDown ? Results.StatusCode(503) : Results.Json(new { service = "norsania", version = "stub", mode = "cloud" }));
        app.MapGet("/app", (HttpContext c) => !IsStore(c) && cloudDown
            ? Results.StatusCode(503)
            : Results.Content(page, "text/html; charset=utf-8"));
        app.MapGet("/stub/down", () => { cloudDown = true; return "cloud down: /api/health and /app answer 503"; });
        app.MapGet("/stub/up", () => { cloudDown = false; return "cloud up"; });

        _ = AnnounceAsync(beacon, JsonSerializer.SerializeToUtf8Bytes(new
        {
            service = "norsania-local", v = 1, company = CompanyId, fingerprint, urls = new[] { storeUrl },
        }), app.Lifetime.ApplicationStopping);

        Console.WriteLine($"cloud: {cloud}  (deployment.txt beside Norsania.exe: {cloud.GetLeftPart(UriPartial.Authority)}/)");
        Console.WriteLine($"store: {storeUrl}  fingerprint {fingerprint}");
        await app.RunAsync();
    }

    static IPAddress Address(string host) => IPAddress.TryParse(host, out var ip) ? ip : IPAddress.Loopback;

    /// A self-signed certificate for the store host, with its private key usable by Kestrel.
    static X509Certificate2 SelfSigned(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) names.AddIpAddress(ip); else names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// StoreBeacon's announcement, every 2 s.
    static async Task AnnounceAsync(IPEndPoint target, byte[] announcement, CancellationToken ct)
    {
        using var udp = new UdpClient(target.AddressFamily);
        while (!ct.IsCancellationRequested)
        {
            try { await udp.SendAsync(announcement, target, ct); }
            catch (SocketException ex) { Console.WriteLine("beacon: " + ex.Message); }
            try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { }
        }
    }
}
