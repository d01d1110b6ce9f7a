/*
 * Probes a server's unauthenticated health endpoint and turns every outcome into a ProbeResult
 * rather than an exception; only cancellation by the caller escapes. CheckAsync uses one shared
 * client with normal certificate validation. CheckStoreAsync builds a one-off client whose TLS
 * check accepts only a certificate whose SHA-256 matches the pinned fingerprint, and it also
 * requires the reported mode to be "local". Both run CheckCoreAsync, which reads a size-capped
 * body, requires service "norsania", and extracts version, mode and an optional license summary.
 * Task.Run moves all of this work off the calling thread.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;

namespace Norsania;

/// <summary>Verifica o servidor: "GET /api/health", sem autenticação.</summary>
public static class ServerProbe {
    /// <summary>
    /// Shared for the process lifetime so connections are pooled; the two-minute
    /// PooledConnectionLifetime recycles pooled connections so a changed DNS answer is eventually
    /// picked up.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Caps the buffered body; because GetAsync reads the full content, a larger body makes the
    /// request fail and ends in one of the catch branches of CheckCoreAsync.
    /// </summary>
    private const int MaxHealthBytes = 64 * 1024;

    private static HttpClient CreateClient() {
        var handler = new SocketsHttpHandler {
            AllowAutoRedirect = false,   // honesty: a redirect never proves the server is Norsania
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // The 8 s Timeout bounds the whole request including the body read, while the 5 s
        // ConnectTimeout bounds only the connect; either expiring surfaces as
        // OperationCanceledException without caller cancellation and becomes the timeout message.
        var http = new HttpClient(handler) {
            Timeout = TimeSpan.FromSeconds(8),
            MaxResponseContentBufferSize = MaxHealthBytes,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NorsaniaDesktop/" + AppInfo.Version);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    /// <summary>
    /// Caller cancellation propagates from here, because CheckCoreAsync converts only timeouts into
    /// a result.
    /// </summary>
    public static Task<ProbeResult> CheckAsync(Uri origin, CancellationToken ct = default) =>
        Task.Run(() => CheckCoreAsync(Http, origin, ct), ct);

    /// <summary>Testa o servidor da loja exigindo o fingerprint do certificado; só aceita um servidor em modo local.</summary>
    public static Task<ProbeResult> CheckStoreAsync(Uri origin, string fingerprint, TimeSpan timeout, CancellationToken ct = default) {
        // A fresh handler per call is needed because the certificate callback captures this
        // fingerprint; disposing it afterwards means no connection is reused between stores, and
        // the same timeout bounds both connect and the whole request.
        return Task.Run(async () => {
            // The callback ignores chain and host-name errors: acceptance rests only on the leaf
            // certificate's DER hash matching the pin, so a self-signed store certificate passes
            // and a null certificate is refused.
            using var http = new HttpClient(new SocketsHttpHandler {
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectTimeout = timeout,
                SslOptions = {
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                        cert != null && StoreTrust.SameFingerprint(StoreTrust.Sha256Hex(cert.GetRawCertData()), fingerprint)
                },
            }) { Timeout = timeout, MaxResponseContentBufferSize = MaxHealthBytes };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NorsaniaDesktop/" + AppInfo.Version);
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            var r = await CheckCoreAsync(http, origin, ct);
            // A genuine Norsania server in any other mode, or reporting no mode, is rejected even
            // though its certificate matched the pin.
            if (r.Ok && r.Mode != "local")
                return new ProbeResult(false, L.T("O endereço respondeu, mas não é o servidor da loja."), null, null, null);
            return r;
        }, ct);
    }

    private static async Task<ProbeResult> CheckCoreAsync(HttpClient http, Uri origin, CancellationToken ct) {
        try {
            using var resp = await http.GetAsync(new Uri(origin, "/api/health"), HttpCompletionOption.ResponseContentRead, ct);
            // Redirects land here too, since auto-redirect is off; for example, a 301 reports HTTP
            // 301.
            if (!resp.IsSuccessStatusCode)
                return new ProbeResult(false, L.F("O servidor respondeu HTTP {0}. Ele pode estar em manutenção.", (int)resp.StatusCode), null, null, null);

            // Malformed JSON throws JsonException and is caught below with the same message as a
            // wrong service name.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("service", out var svc)
                || svc.ValueKind != JsonValueKind.String
                || svc.GetString() != "norsania")
                return new ProbeResult(false, L.T("O endereço respondeu, mas não é um servidor Norsania."), null, null, null);

            // Version and mode are optional; a missing or non-string value yields null instead of
            // failing the probe.
            var ver = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            var mode = root.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : null;

            // The license only contributes when it is well-formed; otherwise the success stays generic.
            string? license = null;
            // Example: issuedAt "a", validUntil "b" and no node give "a|b|", because a null string
            // concatenates as empty; a missing issuedAt or validUntil leaves license null.
            if (root.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object) {
                var issued = Jstr(lic, "issuedAt");
                if (issued is { Length: > 0 }) {
                    var validUntil = Jstr(lic, "validUntil");
                    if (validUntil is { Length: > 0 })
                        license = issued + "|" + validUntil + "|" + Jstr(lic, "node");
                }
            }
            return new ProbeResult(true, "Conectado", ver, mode, license);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            return new ProbeResult(false, L.T("Tempo esgotado ao contatar o servidor."), null, null, null);
        } catch (OperationCanceledException) {
            throw;
        } catch (HttpRequestException e) when (e.InnerException is AuthenticationException) {
            return new ProbeResult(false, L.T("Certificado HTTPS do servidor não é confiável neste computador."), null, null, null);
        } catch (HttpRequestException) {
            return new ProbeResult(false, L.T("Não foi possível alcançar o servidor pela rede."), null, null, null);
        } catch (JsonException) {
            return new ProbeResult(false, L.T("O endereço respondeu, mas não é um servidor Norsania."), null, null, null);
        } catch (Exception ex) {
            return new ProbeResult(false, L.F("Falha ao testar a conexão: {0}", ex.Message), null, null, null);
        }
    }

    internal static string? Jstr(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
