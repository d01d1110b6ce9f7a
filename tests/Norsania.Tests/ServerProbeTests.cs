/*
 * Server health and the store probe: ServerProbe.CheckAsync and CheckStoreAsync against a local
 * server that answers /api/health with a fixed reply, over plain HTTP or over TLS with a
 * self-signed certificate.
 */
using System.Net;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Norsania.Tests;

/// Answers every request on 127.0.0.1 with one HTTP reply, over TLS when given a certificate.
sealed class HealthServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; Origin reads it back after Start.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public Uri Origin { get; }

    public HealthServer(string status, string body, X509Certificate2? cert = null)
    {
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Origin = new Uri($"{(cert is null ? "http" : "https")}://127.0.0.1:{port}/");
        // One reply is built for every request. Content-Length counts UTF-8 bytes, not characters.
        // Location points at another path on the same server, so the 301 case offers a redirect
        // that the probe is expected not to follow.
        var reply = Encoding.UTF8.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\n" +
            $"Location: {Origin}outro\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
        // The loop has no exit of its own. Once Dispose stops the listener, the accept throws
        // outside the try, and the discarded task ends there with nothing observing it.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                try
                {
                    Stream stream = client.GetStream();
                    if (cert != null)
                    {
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(cert);
                        stream = tls;
                    }
                    var request = new byte[4096];
                    // A single read of up to 4096 bytes stands in for the request. Its content is
                    // never looked at.
                    await stream.ReadAsync(request);
                    await stream.WriteAsync(reply);
                }
                catch (IOException) { }
                catch (AuthenticationException) { }
            }
        });
    }

    public static X509Certificate2 SelfSigned()
    {
        // The certificate is valid from a day before now to a day after, so small clock
        // differences don't matter.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Loading it back from a PFX export gives a certificate whose private key SslStream can
        // use as a server certificate.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Gives the SHA-256 of the DER bytes as 32 lowercase hex pairs joined by colons, the form that
    /// CheckStoreAsync takes as a pin.
    /// </summary>
    public static string Fingerprint(X509Certificate2 cert)
        => string.Join(":", SHA256.HashData(cert.RawData).Select(b => b.ToString("x2")));

    public void Dispose() => listener.Stop();
}

public class ServerProbeTests
{
    [Fact]
    public async Task CheckAsync_AcceptsAHealthyServer()
    {
        using var server = new HealthServer("200 OK",
            "{\"service\":\"norsania\",\"version\":\"4.2.0\",\"mode\":\"cloud\",\"license\":{\"issuedAt\":\"2026-01-01\",\"validUntil\":\"2027-01-01\",\"node\":\"n1\"}}");
        var r = await ServerProbe.CheckAsync(server.Origin);
        Assert.True(r.Ok);
        Assert.Equal("4.2.0", r.Version);
        Assert.Equal("cloud", r.Mode);
        // Identity joins issuedAt, validUntil and node with "|".
        Assert.Equal("2026-01-01|2027-01-01|n1", r.Identity);
    }

    [Theory]
    [InlineData("200 OK", "{\"service\":\"outro\"}", "O endereço respondeu, mas não é um servidor Norsania.")]
    [InlineData("200 OK", "<html>", "O endereço respondeu, mas não é um servidor Norsania.")]
    [InlineData("503 Service Unavailable", "{}", "O servidor respondeu HTTP 503. Ele pode estar em manutenção.")]
    [InlineData("301 Moved Permanently", "{\"service\":\"norsania\"}", "O servidor respondeu HTTP 301. Ele pode estar em manutenção.")]
    public async Task CheckAsync_RefusesWhatIsNotAHealthyServer(string status, string body, string message)
    {
        using var server = new HealthServer(status, body);
        var r = await ServerProbe.CheckAsync(server.Origin);
        Assert.False(r.Ok);
        // status[..3] takes the code, such as "503", for messages that have a placeholder;
        // messages without one are unchanged by L.F.
        Assert.Equal(L.F(message, status[..3]), r.Message);
    }

    [Fact]
    public async Task CheckAsync_ReportsAClosedPortAsUnreachable()
    {
        // Binding and then stopping yields a port that was just free, so connecting to it is
        // refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var origin = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();
        var r = await ServerProbe.CheckAsync(origin);
        Assert.False(r.Ok);
        Assert.Equal(L.T("Não foi possível alcançar o servidor pela rede."), r.Message);
    }

    [Fact]
    public async Task CheckStoreAsync_PinsTheCertificateAndWantsTheStoreMode()
    {
        using var cert = HealthServer.SelfSigned();
        var pin = HealthServer.Fingerprint(cert);
        using var store = new HealthServer("200 OK", "{\"service\":\"norsania\",\"mode\":\"local\"}", cert);
        using var cloud = new HealthServer("200 OK", "{\"service\":\"norsania\",\"mode\":\"cloud\"}", cert);
        // A well-formed pin that cannot match the generated certificate.
        var other = string.Join(":", Enumerable.Repeat("AB", 32));
        var timeout = TimeSpan.FromSeconds(5);

        // No root trusts the self-signed certificate; the probe accepts it through the matching
        // pin.
        Assert.True((await ServerProbe.CheckStoreAsync(store.Origin, pin, timeout)).Ok);

        var wrongPin = await ServerProbe.CheckStoreAsync(store.Origin, other, timeout);
        Assert.False(wrongPin.Ok);
        Assert.Equal(L.T("Certificado HTTPS do servidor não é confiável neste computador."), wrongPin.Message);

        // Same certificate and pin but mode "cloud": the store probe also requires mode "local".
        var notStore = await ServerProbe.CheckStoreAsync(cloud.Origin, pin, timeout);
        Assert.False(notStore.Ok);
        Assert.Equal(L.T("O endereço respondeu, mas não é o servidor da loja."), notStore.Message);
    }
}
