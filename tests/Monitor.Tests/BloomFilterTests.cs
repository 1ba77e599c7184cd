/*
 * Tests the download, verification and caching path of BloomHashPrefilter. Each test builds a
 * filter file, serves the filter and its HMAC signature from an in-memory HTTP handler, and starts
 * the prefilter with its cache file and applied-URL file inside a temp folder. It then checks the
 * membership answers, the files on disk, the reported property and the request count. Filter has
 * to set bits the way the prefilter tests them, or the IsLikelyMatch assertions fail. Signature
 * and the prefilter options share the one Seed, so a signature verifies only when both use it.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Monitor.Configuration;
using Monitor.Services;

namespace Monitor.Tests;

public sealed class BloomFilterTests : IDisposable
{
    private const string Url = "http://127.0.0.1/filters/current.bloom";
    /// <summary>
    /// The key is random for each test process, and Signature and Prefilter both read it from here,
    /// so they always agree.
    /// </summary>
    private static readonly string Seed = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Two fixed 20-byte hashes. The tests expect a filter built from InFilter alone to answer
    /// false for NotInFilter.
    /// </summary>
    private static readonly byte[] InFilter = SHA1.HashData("in the filter"u8);
    private static readonly byte[] NotInFilter = SHA1.HashData("not in the filter"u8);

    private readonly string _dir = Directory.CreateTempSubdirectory("monitor-bloom-").FullName;
    private readonly FakeServer _server = new();

    private string CachePath => Path.Join(_dir, "prefilter.bloom");
    private string UrlPath => Path.Join(_dir, "prefilter.url");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A filter file in the format written at the top of stubs/BloomFilter/BloomFilter.cs.</summary>
    private static byte[] Filter(params byte[][] elements)
    {
        // Layout: a 4-byte little-endian hash count, a 4-byte bit count, then bits/8 = 512 bytes
        // of bits, which makes 520 bytes in all.
        const int hashes = 4, bits = 4096;
        var file = new byte[8 + bits / 8];
        BinaryPrimitives.WriteInt32LittleEndian(file, hashes);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(4), bits);
        foreach (var element in elements)
        {
            for (var i = 0; i < hashes; i++)
            {
                // The hash index i is the XxHash3 seed, so each element sets up to four bits. For
                // example, a hash of 5000 gives p = 5000 % 4096 = 904, which sets bit 0 of byte 8
                // + 113 = 121.
                var p = (int)(XxHash3.HashToUInt64(element, i) % bits);
                file[8 + p / 8] |= (byte)(1 << (p % 8));
            }
        }
        return file;
    }

    /// <summary>
    /// HMAC-SHA256 over the whole filter file, keyed by the decoded seed. The tests serve it at the
    /// filter URL plus ".sig".
    /// </summary>
    private static byte[] Signature(byte[] filter) => HMACSHA256.HashData(Convert.FromBase64String(Seed), filter);

    /// <summary>
    /// Puts the cache and applied-URL files in _dir and uses _server as the HTTP client factory. A
    /// null url or seed goes into the options unchanged.
    /// </summary>
    private BloomHashPrefilter Prefilter(string? url, string? seed, IDeviceClientHolder? holder = null) => new(
        Options.Create(new BloomFilterOptions { BloomFilterUrl = url, Seed = seed }),
        _server, NullLogger<BloomHashPrefilter>.Instance, holder: holder, cachePath: CachePath, urlPath: UrlPath);

    [Fact]
    public async Task Start_DownloadsVerifiesCachesLoadsAndReportsTheFilter()
    {
        var filter = Filter(InFilter);
        _server.Files[Url] = filter;
        _server.Files[Url + ".sig"] = Signature(filter);
        var client = new FakeDeviceClient();
        var holder = new DeviceClientHolder();
        holder.SetClient(client);
        using var prefilter = Prefilter(Url, Seed, holder);

        await prefilter.StartingAsync(CancellationToken.None);

        // The ready task is already complete after StartingAsync returns, so the download, check
        // and load all finish within the start call.
        Assert.True(prefilter.WaitUntilReadyAsync(CancellationToken.None).IsCompletedSuccessfully);
        Assert.True(prefilter.IsLikelyMatch(InFilter));
        Assert.False(prefilter.IsLikelyMatch(NotInFilter));
        Assert.Equal(filter, File.ReadAllBytes(CachePath));
        Assert.Equal(Url, File.ReadAllText(UrlPath));
        // The device client gets a single report: a JSON object holding the applied URL.
        Assert.Equal($"{{\"BloomFilterUrl\":\"{Url}\"}}", Assert.Single(client.Reported));
    }

    /// <summary>
    /// Three ways an update is refused: a signature made over the cached filter rather than the
    /// update, a URL with a query string, and no seed.
    /// </summary>
    [Theory]
    [InlineData("bad signature", Url, true)]
    [InlineData("query string", Url + "?sig=token", true)]
    [InlineData("missing seed", Url, false)]
    public async Task Start_RejectedUpdate_KeepsTheCachedFilter(string reason, string url, bool withSeed)
    {
        const string oldUrl = "http://127.0.0.1/filters/old.bloom";
        var cached = Filter(InFilter);
        File.WriteAllBytes(CachePath, cached);
        File.WriteAllText(UrlPath, oldUrl);
        var update = Filter(NotInFilter);
        _server.Files[Url] = update;
        // Only the "bad signature" case serves a signature that doesn't match the update.
        _server.Files[Url + ".sig"] = reason == "bad signature" ? Signature(cached) : Signature(update);
        using var prefilter = Prefilter(url, withSeed ? Seed : null);

        await prefilter.StartingAsync(CancellationToken.None);

        Assert.True(prefilter.IsLikelyMatch(InFilter));
        Assert.False(prefilter.IsLikelyMatch(NotInFilter));
        Assert.Equal(cached, File.ReadAllBytes(CachePath));
        Assert.Equal(oldUrl, File.ReadAllText(UrlPath));
        // Only the bad-signature case fetches anything, namely the filter and its .sig, which
        // makes two requests. The query-string and missing-seed cases are refused before any
        // request.
        Assert.Equal(reason == "bad signature" ? 2 : 0, _server.Requests);
    }

    /// <summary>
    /// When the configured URL equals the one in the applied-URL file, the cached filter is loaded
    /// and nothing is fetched.
    /// </summary>
    [Fact]
    public async Task Start_SameUrlAsApplied_RestoresTheCacheWithoutDownload()
    {
        File.WriteAllBytes(CachePath, Filter(InFilter));
        File.WriteAllText(UrlPath, Url);
        using var prefilter = Prefilter(Url, Seed);

        await prefilter.StartingAsync(CancellationToken.None);

        Assert.True(prefilter.WaitUntilReadyAsync(CancellationToken.None).IsCompletedSuccessfully);
        Assert.True(prefilter.IsLikelyMatch(InFilter));
        Assert.Equal(0, _server.Requests);
    }

    /// <summary>Serves <see cref="Files"/> by URL (404 otherwise) behind <see cref="IHttpClientFactory"/>.</summary>
    private sealed class FakeServer : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Keyed by the full URL string, so a query string has to match exactly.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = [];
        public int Requests { get; private set; }

        /// <summary>
        /// With disposeHandler false, disposing a client leaves this shared handler, and its Files
        /// and Requests, usable.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counts every request, including the ones answered with 404.
            Requests++;
            return Task.FromResult(Files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
