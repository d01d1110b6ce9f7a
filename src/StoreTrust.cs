/*
 * Decides which store certificates and addresses are accepted: the fingerprint format and its
 * comparison, the SHA-256 hex of a certificate, and the checks on HTTPS store origins and loopback
 * addresses. Both URL checks end in Deployment.TryNormalizeOrigin, so the origin they return is in
 * normalized form.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Norsania;

/// <summary>Pinning das lojas pelo SHA-256 do certificado e validação das origens aceitas.</summary>
public static class StoreTrust {
    public const string DefaultLoopback = "http://127.0.0.1:5187/";

    /// <summary>
    /// Requires 32 hex pairs joined by colons; the unseparated output of Sha256Hex fails this
    /// format test, yet SameFingerprint still treats the two forms as equal.
    /// </summary>
    public static bool FingerprintOk(string f) => f != null && FingerprintRx.IsMatch(f);

    /// <summary>Comparação em tempo constante, ignorando maiúsculas/minúsculas e os dois-pontos.</summary>
    public static bool SameFingerprint(string a, string b) {
        if (a == null || b == null) return false;
        var na = a.Replace(":", "").ToUpperInvariant();
        var nb = b.Replace(":", "").ToUpperInvariant();
        // Stripping colons and uppercasing lets "ab:cd:…" match "ABCD…"; a must normalize to
        // exactly 64 characters, and FixedTimeEquals returns false when b's length differs.
        return na.Length == 64 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(na), Encoding.ASCII.GetBytes(nb));
    }

    /// <summary>
    /// Yields 64 uppercase hex characters with no separators.
    /// </summary>
    public static string Sha256Hex(byte[] der) => Convert.ToHexString(SHA256.HashData(der));

    /// <summary>Origem aceita para a loja: só https e um host com caracteres válidos.</summary>
    public static bool TryStoreUrl(string s, out Uri origin) {
        origin = null;
        if (s == null || s.Length > 200 || !Uri.TryCreate(s, UriKind.Absolute, out var uri)) return false;
        // The host may contain only letters, digits, dots and hyphens, so a bracketed IPv6 literal
        // host is rejected.
        if (uri.Scheme != Uri.UriSchemeHttps || !HostRx.IsMatch(uri.Host)) return false;
        return Deployment.TryNormalizeOrigin(s, out origin, out _) && origin.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>Endereço local do PC da loja: só http em 127.0.0.1 ou localhost.</summary>
    public static bool TryLoopbackUrl(string s, out Uri origin) {
        origin = null;
        if (s == null || s.Length > 60 || !Uri.TryCreate(s, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp || (uri.Host != "127.0.0.1" && !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))) return false;
        return Deployment.TryNormalizeOrigin(s, out origin, out _);
    }

    private static readonly Regex FingerprintRx = new(@"^([0-9A-Fa-f]{2}:){31}[0-9A-Fa-f]{2}$");
    private static readonly Regex HostRx = new(@"^[A-Za-z0-9.\-]{1,253}$");
}
