/*
 * Keeps the shop owner's known store servers in a per-user file encrypted with DPAPI under
 * CurrentUser scope and fixed entropy. Load decrypts and deserializes the file, ignores it when it
 * was saved for another cloud key, and drops every entry that fails IsValid or is filed under a
 * key other than its own CompanyId. Any failure yields an empty cache for that cloud. Put stamps,
 * inserts and evicts entries, and Save writes through a temporary file. StoreEndpoint is the
 * record stored per company, and AppInfo supplies the version used in the User-Agent.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Norsania;

public static class AppInfo {
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.7.0";
}

/// <summary>Um servidor conhecido da loja: as origens HTTPS na rede, o fingerprint do certificado, o endereço de loopback do PC da loja e o estado de cobrança.</summary>
public sealed class StoreEndpoint {
    public string CompanyId { get; set; } = "";
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public List<string> Urls { get; set; } = new();
    public string Fingerprint { get; set; } = "";
    public string Loopback { get; set; }
    public string UpdatedAt { get; set; }
    public DateTime SavedAt { get; set; }
    public string BillingStatus { get; set; }
}

/// <summary>O estado do lojista neste PC: servidores conhecidos por loja e a última loja aberta, cifrados para o usuário atual.</summary>
public sealed class StoreCache {
    /// <summary>
    /// The same bytes are passed to Protect and Unprotect; data protected with other entropy or by
    /// another Windows user fails to decrypt, and Load then falls back to an empty cache.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Norsania.store.v1");
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private const int MaxCompanies = 16;
    private const int MaxFileBytes = 256 * 1024;

    public static string FilePath => Path.Combine(WindowSettings.Folder, "store.json");

    public static StoreCache Load(Uri cloud) {
        try {
            // Files over 256 KiB are never read, so an oversized file behaves like a missing one.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length <= MaxFileBytes) {
                var decoded = JsonSerializer.Deserialize<StoreCache>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser), Json);
                // A cache saved for another cloud is discarded, not merged, and the next Save
                // overwrites it.
                if (decoded != null && decoded.Cloud == CloudKey(cloud)) {
                    decoded.Companies ??= new();
                    // ToList snapshots the keys so entries can be removed during the loop.
                    foreach (var key in decoded.Companies.Keys.ToList())
                        if (!IsValid(decoded.Companies[key]) || key != decoded.Companies[key].CompanyId)
                            decoded.Companies.Remove(key);
                    return decoded;
                }
            }
        } catch (Exception ex) {
            AppLog.Write("store.json ignorado: " + ex.Message);
        }
        // Reached for missing, oversized, undecryptable, malformed or foreign-cloud files.
        return new StoreCache { Cloud = CloudKey(cloud) };
    }

    /// <summary>Falhas ao gravar são apenas registradas no log.</summary>
    public void Save() {
        try {
            Directory.CreateDirectory(WindowSettings.Folder);
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this, Json), Entropy, DataProtectionScope.CurrentUser);
            // Writing to .tmp and then moving over the target keeps an interrupted write from
            // truncating the existing file.
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, FilePath, overwrite: true);
        } catch (Exception ex) {
            AppLog.Write("store.json nao gravado: " + ex.Message);
        }
    }

    /// <summary>Chave da nuvem: esquema e autoridade em minúsculas.</summary>
    public static string CloudKey(Uri cloud)
        => cloud.GetLeftPart(UriPartial.Authority).ToLowerInvariant();

    /// <summary>
    /// Derived, so it is not serialized; it is null when there is no last company, when that id is
    /// absent, or when its entry is invalid.
    /// </summary>
    [JsonIgnore]
    public StoreEndpoint Current
        => LastCompany != null && Companies.TryGetValue(LastCompany, out var e) && IsValid(e) ? e : null;

    /// <summary>
    /// Put does not validate e; a repeated CompanyId replaces the earlier entry and refreshes
    /// SavedAt.
    /// </summary>
    public void Put(StoreEndpoint e) {
        e.SavedAt = DateTime.UtcNow;
        Companies[e.CompanyId] = e;
        // Evicts the entry with the earliest SavedAt; adding a 17th company removes the oldest
        // one, which is normally not the entry just stamped.
        while (Companies.Count > MaxCompanies)
            Companies.Remove(Companies.Values.OrderBy(x => x.SavedAt).First().CompanyId);
    }

    /// <summary>
    /// Requires at least one HTTPS origin or a loopback address, at most 8 origins, each rechecked,
    /// and a fingerprint in colon-separated form.
    /// </summary>
    public static bool IsValid(StoreEndpoint e)
        => e != null && CompanyIdOk(e.CompanyId) && StoreTrust.FingerprintOk(e.Fingerprint)
        && e.Urls != null && e.Urls.Count <= 8
        && e.Urls.All(u => StoreTrust.TryStoreUrl(u, out _))
        && (e.Loopback == null || StoreTrust.TryLoopbackUrl(e.Loopback, out _))
        && (e.Urls.Count > 0 || e.Loopback != null);

    /// <summary>
    /// Allows 1 to 64 letters, digits, underscores or hyphens; null fails.
    /// </summary>
    public static bool CompanyIdOk(string id)
        => id != null && Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,64}$");

    public string Cloud { get; set; }
    public Dictionary<string, StoreEndpoint> Companies { get; set; } = new();
    public string LastCompany { get; set; }
    public string LastCompanyName { get; set; }
}
