/*
 * Waits up to the given duration for a UDP announcement on a fixed port and returns the HTTPS
 * origins from the first announcement that matches the pinned store. A packet counts only if it is
 * a JSON object with service "norsania-local", v equal to 1, the pinned company id and a
 * fingerprint equal to the pin; every other packet is skipped. Socket errors are logged and, like
 * a timeout, produce an empty list.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Norsania;

public static class StoreBeacon {
    public const int Port = 47110;

    /// <summary>Escuta o anúncio UDP da loja na rede local e devolve as origens HTTPS anunciadas por um servidor com a mesma empresa e o mesmo fingerprint.</summary>
    public static async Task<List<Uri>> ListenAsync(StoreEndpoint pinned, TimeSpan duration, CancellationToken ct) {
        var found = new List<Uri>();
        UdpClient udp = null;
        try {
            udp = new UdpClient(AddressFamily.InterNetwork);
            // Set before Bind so the port can be shared with other sockets that also enable
            // address reuse.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait on caller cancellation or after the duration; both
            // just break the loop, so cancellation returns what was found instead of throwing.
            cts.CancelAfter(duration);
            while (!cts.IsCancellationRequested) {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(cts.Token); } catch (OperationCanceledException) { break; }
                // Oversized datagrams are dropped before parsing.
                if (r.Buffer.Length > 4096) continue;
                try {
                    using var doc = JsonDocument.Parse(r.Buffer);
                    var m = doc.RootElement;
                    if (m.ValueKind != JsonValueKind.Object) continue;
                    if (BridgeMessage.Str(m, "service", 200) != "norsania-local") continue;
                    // GetInt32 throws on a non-integer value such as 1.5; the empty catch below
                    // then skips that packet.
                    if (!m.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != 1) continue;
                    if (BridgeMessage.Str(m, "company", 64) != pinned.CompanyId) continue;
                    if (!StoreTrust.SameFingerprint(BridgeMessage.Str(m, "fingerprint", 120), pinned.Fingerprint)) continue;
                    if (!m.TryGetProperty("urls", out var urls) || urls.ValueKind != JsonValueKind.Array) continue;
                    // Origins are deduplicated with Deployment.SameOrigin, and at most 8 are kept.
                    foreach (var u in urls.EnumerateArray()) {
                        if (found.Count >= 8) break;
                        if (u.ValueKind != JsonValueKind.String || !StoreTrust.TryStoreUrl(u.GetString(), out var o)) continue;
                        if (!found.Any(f => Deployment.SameOrigin(f, o)))
                            found.Add(o);
                    }
                    // Stops at the first packet that yields an origin; a matching packet with no
                    // valid URLs leaves the loop listening.
                    if (found.Count > 0) break;
                } catch (Exception) { }
            }
        } catch (SocketException ex) { AppLog.Write("Beacon: " + ex.Message); }
        finally { udp?.Dispose(); }
        return found;
    }
}
