/*
 * Reads the JSON messages posted by the embedded page and returns null instead of throwing when
 * anything is malformed. Parse enforces a length limit, a nesting depth of 8, an object root and a
 * string "type", and returns a detached clone. Str and Obj read typed fields under length limits.
 * ToEndpoint turns a message into a StoreEndpoint, keeping only valid, deduplicated HTTPS origins
 * and a valid loopback, and then gates the result through StoreCache.IsValid.
 */
using System.Text.Json;

namespace Norsania;

/// <summary>Scheme "bridge" protocol: a tiny envelope around the JSON messages posted by the page.
/// Has no dependency on WPF/WebView, so it is testable with dotnet test.</summary>
public static class BridgeMessage {
    public const int MaxBytes = 16 * 1024;

    /// <summary>Parses the message. The size is checked on the string length.
    /// null − the message is not valid JSON, too large or has no string type. It does not disturb the process: any malformed postMessage is ignored.</summary>
    public static JsonElement? Parse(string text, int maxChars = MaxBytes) {
        // Null and empty text are rejected before any parsing.
        if (string.IsNullOrEmpty(text) || text.Length > maxChars) return null;
        try {
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return null;
            // Clone copies the root out of the document, so the returned element stays usable
            // after doc is disposed.
            return doc.RootElement.Clone();
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>A string field with a maximum length. null − the field is missing, has the wrong type or is too large.</summary>
    public static string? Str(JsonElement e, string name, int max = 200) {
        // A non-object e yields null instead of throwing, so callers may pass any element.
        if (e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String
            && (v.GetString() is { } s) && s.Length <= max)
            return s;
        return null;
    }

    public static JsonElement? Obj(JsonElement e, string name) {
        if (e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Object)
            return v;
        return null;
    }

    /// <summary>Builds the store server from the page message. <c>urls</c> keeps only valid HTTPS origins,
    /// <c>loopback</c> only a local http address. null − the company id, the fingerprint or the resulting server is invalid.</summary>
    public static StoreEndpoint ToEndpoint(JsonElement m) {
        var company = Obj(m, "company");
        if (company == null) return null;
        // An id longer than 64 characters makes Str return null, which CompanyIdOk then rejects.
        var companyId = Str(company.Value, "id", 64);
        if (!StoreCache.CompanyIdOk(companyId)) return null;

        var fp = Str(m, "fingerprint", 120);
        // Only the colon form passes; it is uppercased below so the stored value and later
        // comparisons agree.
        if (!StoreTrust.FingerprintOk(fp)) return null;

        var urls = new List<string>();
        if (m.TryGetProperty("urls", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var u in arr.EnumerateArray()) {
                if (urls.Count >= 8) break;
                if (u.ValueKind == JsonValueKind.String && StoreTrust.TryStoreUrl(u.GetString(), out var o)) {
                    var abs = o.AbsoluteUri;
                    if (!urls.Contains(abs)) urls.Add(abs);
                }
            }

        string loopback = null;
        var lb = Str(m, "loopback", 60);
        // An invalid loopback is dropped rather than rejecting the whole message.
        if (lb != null && StoreTrust.TryLoopbackUrl(lb, out var lo))
            loopback = lo.AbsoluteUri;

        var e = new StoreEndpoint {
            CompanyId = companyId,
            CompanyCode = Str(company.Value, "code", 64),
            Urls = urls,
            Fingerprint = fp.ToUpperInvariant(),
            Loopback = loopback,
            UpdatedAt = Str(m, "updatedAt", 40),
        };
        // Returns null when neither a valid origin nor a loopback survived, since IsValid requires
        // one of them.
        return StoreCache.IsValid(e) ? e : null;
    }

}
