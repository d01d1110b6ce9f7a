/*
 * Store mode: what the page reports of its store server (BridgeMessage, StoreCache), the UDP
 * beacon a store server announces itself with (StoreBeacon), and the address and certificate
 * rules they rest on (StoreTrust, Deployment).
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Norsania.Tests;

public class StoreTests
{
    /// <summary>
    /// 32 lowercase "ab" pairs joined by colons, the form a SHA-256 fingerprint takes here.
    /// </summary>
    static readonly string Pin = string.Join(":", Enumerable.Repeat("ab", 32));

    /// <summary>
    /// Each read builds a fresh endpoint, so tests can change one without affecting others. Its
    /// fingerprint is uppercase while the beacons send lowercase, so matching must ignore case.
    /// </summary>
    static StoreEndpoint Pinned => new() { CompanyId = "loja-1", Fingerprint = Pin.ToUpperInvariant(), Urls = { "https://loja.example.com/" } };

    static async Task<List<Uri>> Listen(TimeSpan duration, params object[] announcements)
    {
        // Listening starts before anything is sent, so the datagrams are not missed. The result is
        // awaited only after sending, and the listen runs for its whole duration.
        var listening = StoreBeacon.ListenAsync(Pinned, duration, CancellationToken.None);
        using var udp = new UdpClient();
        foreach (var a in announcements)
            await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(a), "127.0.0.1", StoreBeacon.Port);
        return await listening;
    }

    [Fact]
    public async Task Beacon_YieldsTheHttpsOriginsOfThePinnedStore()
    {
        var found = await Listen(TimeSpan.FromSeconds(10), new
        {
            service = "norsania-local", v = 1, company = "loja-1", fingerprint = Pin,
            urls = new[] { "https://loja.example.com:8443/", "https://LOJA.example.com:8443", "http://10.0.0.5/", "https://10.0.0.5/" },
        });
        // The uppercase-host duplicate without a slash folds into the first URL, the http URL is
        // dropped, and the order is kept.
        Assert.Equal(new[] { "https://loja.example.com:8443/", "https://10.0.0.5/" }, found.Select(u => u.AbsoluteUri));
    }

    [Fact]
    public async Task Beacon_SkipsOtherStores()
    {
        var urls = new[] { "https://10.0.0.5/" };
        // Each announcement is wrong in exactly one way: another company, another fingerprint, or
        // version 2.
        var found = await Listen(TimeSpan.FromSeconds(1),
            new { service = "norsania-local", v = 1, company = "loja-2", fingerprint = Pin, urls },
            new { service = "norsania-local", v = 1, company = "loja-1", fingerprint = string.Join(":", Enumerable.Repeat("CD", 32)), urls },
            new { service = "norsania-local", v = 2, company = "loja-1", fingerprint = Pin, urls });
        Assert.Empty(found);
    }

    /// <summary>
    /// The cases are: longer than the 20-character limit; nested too deep; an array root; a type
    /// that is not a string; and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"session\",\"x\":\"" + "0123456789" + "\"}", 20)]
    [InlineData("{\"type\":\"a\",\"x\":[[[[[[[[1]]]]]]]]}", 16384)]
    [InlineData("[{\"type\":\"a\"}]", 16384)]
    [InlineData("{\"type\":1}", 16384)]
    [InlineData("{\"type\":", 16384)]
    public void Parse_RefusesMalformedMessages(string text, int maxChars)
        => Assert.Null(BridgeMessage.Parse(text, maxChars));

    static StoreEndpoint? Endpoint(object message)
        => BridgeMessage.ToEndpoint(BridgeMessage.Parse(JsonSerializer.Serialize(message))!.Value);

    [Fact]
    public void ToEndpoint_KeepsValidOriginsAndDropsABadLoopback()
    {
        // Expected: the duplicate folds in, and the http URL and the URL with a path are dropped.
        // A non-loopback http loopback value becomes null instead of refusing the endpoint. The
        // fingerprint is uppercased, and CompanyCode comes from company.code.
        var e = Endpoint(new
        {
            type = "localEndpoint", company = new { id = "loja-1", code = "L1" }, fingerprint = Pin,
            urls = new[] { "https://loja.example.com/", "https://LOJA.example.com:443", "http://loja.example.com/", "https://10.0.0.5:8443/x" },
            loopback = "http://192.168.0.9:5187/",
        });
        Assert.NotNull(e);
        Assert.Equal(new[] { "https://loja.example.com/" }, e.Urls);
        Assert.Equal(Pin.ToUpperInvariant(), e.Fingerprint);
        Assert.Null(e.Loopback);
        Assert.Equal("L1", e.CompanyCode);
    }

    [Theory]
    [InlineData("loja 1", "ab")]
    [InlineData("loja-1", "abcd")]
    public void ToEndpoint_RefusesABadCompanyOrFingerprint(string id, string pair)
    {
        // "ab" expands to a full fingerprint, so the first case fails only on the space in the id.
        // "abcd" is a fingerprint too short to pass.
        var fingerprint = pair.Length == 2 ? string.Join(":", Enumerable.Repeat(pair, 32)) : pair;
        Assert.Null(Endpoint(new { type = "localEndpoint", company = new { id }, fingerprint, urls = new[] { "https://loja.example.com/" } }));
    }

    [Fact]
    public void Cache_KeepsSixteenCompaniesAndTheLastOne()
    {
        var cache = new StoreCache();
        // 17 puts into a cache that keeps 16: the first one, loja-0, is the one evicted. The 2 ms
        // sleep keeps the puts apart in time.
        for (var i = 0; i < 17; i++)
        {
            var e = Pinned;
            e.CompanyId = "loja-" + i;
            cache.Put(e);
            Thread.Sleep(2);
        }
        Assert.Equal(16, cache.Companies.Count);
        Assert.DoesNotContain("loja-0", cache.Companies.Keys);
        // Put does not set LastCompany, so Current stays null until it is assigned.
        Assert.Null(cache.Current);
        cache.LastCompany = "loja-16";
        Assert.Equal("loja-16", cache.Current?.CompanyId);
        // A malformed fingerprint on the last company makes Current null, so Current checks the
        // fingerprint form as well.
        cache.Companies["loja-16"].Fingerprint = "AB";
        Assert.Null(cache.Current);
    }

    [Theory]
    [InlineData("https://Norsania.example.com", "https://norsania.example.com/")]
    [InlineData("https://norsania.example.com:8443/", "https://norsania.example.com:8443/")]
    [InlineData("http://localhost:5080", "http://localhost:5080/")]
    [InlineData("http://servidor.example.com/", null)]
    [InlineData("https://norsania.example.com/app", null)]
    [InlineData("https://norsania.example.com/?a=1", null)]
    [InlineData("https://user:pw@norsania.example.com/", null)]
    [InlineData("ftp://norsania.example.com/", null)]
    [InlineData("  ", null)]
    public void Deployment_NormalizesOnlyAnOrigin(string input, string? expected)
    {
        // Accepts https on any port and http only for localhost. A path, a query, user info, other
        // schemes and blank input are refused, and only a refusal fills in error.
        Assert.Equal(expected != null, Deployment.TryNormalizeOrigin(input, out var origin, out var error));
        Assert.Equal(expected, origin?.AbsoluteUri);
        Assert.Equal(expected == null, error.Length > 0);
    }

    [Fact]
    public void SameOrigin_ComparesSchemeHostAndPort()
    {
        // Host case, the default port and the path do not matter. Scheme and port do, and user
        // info makes two URIs differ even when they are identical.
        Assert.True(Deployment.SameOrigin(new Uri("https://Loja.example.com/app"), new Uri("https://loja.example.com:443/")));
        Assert.False(Deployment.SameOrigin(new Uri("https://loja.example.com/"), new Uri("http://loja.example.com/")));
        Assert.False(Deployment.SameOrigin(new Uri("https://loja.example.com/"), new Uri("https://loja.example.com:8443/")));
        Assert.False(Deployment.SameOrigin(new Uri("https://a@loja.example.com/"), new Uri("https://a@loja.example.com/")));
    }

    [Fact]
    public void StoreTrust_AcceptsOnlyStoreAndLoopbackAddresses()
    {
        Assert.True(StoreTrust.TryStoreUrl("https://loja.example.com:8443", out var store));
        Assert.Equal("https://loja.example.com:8443/", store.AbsoluteUri);
        Assert.False(StoreTrust.TryStoreUrl("http://loja.example.com/", out _));
        // IPv6 loopback and any path are refused as store addresses.
        Assert.False(StoreTrust.TryStoreUrl("https://[::1]:8443/", out _));
        Assert.False(StoreTrust.TryStoreUrl("https://loja.example.com/api", out _));

        Assert.True(StoreTrust.TryLoopbackUrl("http://LOCALHOST:5187", out var loop));
        Assert.Equal("http://localhost:5187/", loop.AbsoluteUri);
        Assert.False(StoreTrust.TryLoopbackUrl("https://127.0.0.1:5187/", out _));
        Assert.False(StoreTrust.TryLoopbackUrl("http://127.0.0.2:5187/", out _));
    }

    [Fact]
    public void StoreTrust_ComparesFingerprints()
    {
        Assert.True(StoreTrust.FingerprintOk(Pin));
        // FingerprintOk needs the colons and all 32 pairs; Pin[3..] drops the first pair.
        Assert.False(StoreTrust.FingerprintOk(Pin.Replace(":", "")));
        Assert.False(StoreTrust.FingerprintOk(Pin[3..]));
        // SameFingerprint ignores colons and case, but both sides must be well formed; a short
        // value does not even match itself.
        Assert.True(StoreTrust.SameFingerprint(Pin, Pin.Replace(":", "").ToUpperInvariant()));
        Assert.False(StoreTrust.SameFingerprint(Pin, string.Join(":", Enumerable.Repeat("ac", 32))));
        Assert.False(StoreTrust.SameFingerprint(Pin[3..], Pin[3..]));
    }
}
