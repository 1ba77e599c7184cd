/*
 * Loads a Bloom filter for pre-screening SHA-1 hashes and keeps it in an immutable state record
 * that is swapped atomically, so readers never take a lock. At host startup, StartingAsync reads
 * the last applied URL from a sidecar file. It then prefers a development-only local file, falls
 * back to the on-disk cache, and downloads again when there is no cache or the configured URL
 * differs. A download streams into a temp file while computing an HMAC-SHA256 keyed by the base64
 * seed, and must match a ".sig" file beside the URL before it replaces the cache, is loaded, is
 * reported to the device twin and is recorded in the sidecar. Each successful load completes the
 * task that WaitUntilReadyAsync awaits, and a twin report that could not be sent stays pending for
 * TryReportPendingAsync.
 */
using System.Buffers;
using BloomFilter;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Security.Cryptography;
using Monitor.Abstraction.Providers;
using Monitor.Configuration;
using Microsoft.Azure.Devices.Shared;
using System.Text.Json;

namespace Monitor.Services;

internal sealed partial class BloomHashPrefilter : IHashPrefilter, IHostedLifecycleService, IBloomFilterReporter, IDisposable
{
  /// <summary>
  /// Machine-wide data folder: a subfolder of CommonApplicationData on Windows, otherwise a fixed
  /// path under /Library/Application Support.
  /// </summary>
  private static readonly string DefaultDataDirectory = OperatingSystem.IsWindows()
    ? Path.Join(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DalvoTra Technologies",
        "monitor",
        "data")
    : Path.Join("/Library", "Application Support", "DalvoTra", "monitor", "data");

  /// <summary>
  /// The verified filter bytes are kept here, and a later start restores them without downloading.
  /// </summary>
  private static readonly string DefaultCachePath = Path.Join(DefaultDataDirectory, "prefilter.bloom");
  /// <summary>
  /// Sidecar holding the URL that produced the cached filter, compared with the configured URL at
  /// startup to decide whether to download.
  /// </summary>
  private static readonly string DefaultUrlPath = Path.Join(DefaultDataDirectory, "prefilter.url");

  private readonly IOptions<BloomFilterOptions> options;
  private readonly IHttpClientFactory httpClientFactory;
  private readonly ILogger<BloomHashPrefilter> logger;
  private readonly IHostEnvironment? hostEnvironment;
  private readonly IDeviceClientHolder? holder;

  /// <summary>
  /// Both paths can be passed to the constructor, which lets a caller point the cache and sidecar
  /// somewhere other than the default data folder.
  /// </summary>
  private readonly string _cachePath;
  private readonly string _urlPath;

  /// <summary>
  /// Completed by the first successful load and never reset, so later reloads do not make waiters
  /// block again.
  /// </summary>
  private readonly TaskCompletionSource _ready;
  /// <summary>
  /// Single-slot gate that lets only one download-and-apply run at a time; the caller may supply
  /// it.
  /// </summary>
  private readonly SemaphoreSlim _reloadGate;
  /// <summary>
  /// 1 means the twin has not yet seen the URL currently applied; it is read and written only
  /// through Volatile.
  /// </summary>
  private int _reportPending;

  /// <summary>
  /// Where the current filter came from; LocalPath gives the filter name and Url is compared to
  /// skip a download that is not needed.
  /// </summary>
  private readonly struct FilterSource
  {
    public string? LocalPath { init; get; }
    public string? Url { init; get; }
  }

  /// <summary>
  /// Each change builds a new record instead of mutating this one, so a reader sees filter, name
  /// and source from the same load.
  /// </summary>
  private sealed record FilterState(FilterMemory Filter, string? FilterName, FilterSource LastApplied);
  private FilterState? _state;

#pragma warning disable IDE0290
  public BloomHashPrefilter(
    IOptions<BloomFilterOptions> options,
    IHttpClientFactory httpClientFactory,
    ILogger<BloomHashPrefilter> logger,
    IHostEnvironment? hostEnvironment = null,
    IDeviceClientHolder? holder = null,
    string? cachePath = null,
    string? urlPath = null,
    SemaphoreSlim? reloadGate = null)
  {
    this.options = options;
    this.httpClientFactory = httpClientFactory;
    this.logger = logger;
    this.hostEnvironment = hostEnvironment;
    this.holder = holder;
    // A null argument means the default location, so only callers that need other paths pass them.
    _cachePath = cachePath ?? DefaultCachePath;
    _urlPath = urlPath ?? DefaultUrlPath;
    // Continuations run asynchronously so that code awaiting readiness does not run inline on the
    // thread that finished loading.
    _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    _reloadGate = reloadGate ?? new(1, 1);
    // Start dirty so the first confirmed cloud connection always gets a report.
    _reportPending = 1;
  }
#pragma warning restore IDE0290

  /// <summary>
  /// Null until a load has recorded a source, and null again after a swap with an empty
  /// FilterSource.
  /// </summary>
  public string? FilterName => Volatile.Read(ref this._state)?.FilterName;

  /// <summary>
  /// Does not finish until some load succeeds; only the cancellation token ends the wait otherwise.
  /// </summary>
  public Task WaitUntilReadyAsync(CancellationToken cancellationToken)
    => _ready.Task.WaitAsync(cancellationToken);

  /// <summary>
  /// Retries a twin report that was not sent when the filter was applied, for example because no
  /// device client existed yet.
  /// </summary>
  public async Task TryReportPendingAsync(CancellationToken cancellationToken)
  {
    try
    {
      if (Volatile.Read(ref this._reportPending) == 0)
        return; // Not dirty - no report needed.

      // Only the URL from the last applied source is reported; a filter from a local path or a
      // stream has none, so nothing is sent.
      var url = Volatile.Read(ref this._state)?.LastApplied.Url;
      if (string.IsNullOrEmpty(url))
        return; // No filter loaded yet.

      // The flag is cleared only after a confirmed send, so a failed send keeps it set for the
      // next call.
      if (await ReportPropertiesAsync(new BloomFilterOptions { BloomFilterUrl = url }, cancellationToken).ConfigureAwait(false))
        Volatile.Write(ref this._reportPending, 0);
    }
    catch (Exception ex)
    {
      LogReportedPropertiesUpdateFailed(logger, ex);
    }
  }

  private void SignalReady()
    => _ready.TrySetResult();

  /// <summary>
  /// Loads from a caller-supplied stream; SwapState gets no source, so the previous name and last
  /// applied URL are kept.
  /// </summary>
  public async Task LoadAsync(Stream source, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(source);

    var memory = await CreateFilterAsync(source).ConfigureAwait(false);
    SwapState(memory, null);
    SignalReady();
  }

  /// <summary>
  /// Throws when no state exists or the state holds no filter, so callers need a completed load
  /// first.
  /// </summary>
  public bool IsLikelyMatch(ReadOnlySpan<byte> sha1Hash)
  {
    var filter = Volatile.Read(ref this._state)?.Filter ?? throw new InvalidOperationException("Filter was not initialized.");
    return filter.Contains(sha1Hash);
  }

  /// <summary>
  /// Disposes the gate even when it was supplied by the caller.
  /// </summary>
  public void Dispose()
    => _reloadGate.Dispose();

  /// <summary>
  /// Lock-free update: reads the current state, builds the next one from it, and retries if another
  /// thread replaced the state in between.
  /// </summary>
  private void SwapState(FilterMemory filter, FilterSource? source)
  {
    FilterState? current, next;

    do
    {
      current = Volatile.Read(ref this._state);

      // With a source, the name is the file name of LocalPath, or of Url if LocalPath is absent,
      // without its extension; for example "/data/prefilter.bloom" gives "prefilter". An empty
      // source clears the name, and no source keeps the old one.
      var filterName = source is FilterSource s
        ? (s.LocalPath is null && s.Url is null ? null : Path.GetFileNameWithoutExtension(s.LocalPath ?? s.Url))
        : current?.FilterName;

      // An empty FilterSource passed by a caller clears the last applied URL, which forces the
      // next URL check to download.
      var lastApplied = source ?? current?.LastApplied ?? default;

      next = new(filter, filterName, lastApplied);
    }
    while (Interlocked.CompareExchange(ref this._state, next, current) != current);
  }

  /// <summary>
  /// Returns the trimmed sidecar contents, or null when the file is missing, blank or unreadable; a
  /// read error is logged and swallowed.
  /// </summary>
  private async Task<string?> TryRestoreSidecarUrlAsync(CancellationToken cancellationToken)
  {
    string? url = null;

    try
    {
      if (File.Exists(_urlPath))
      {
        var line = (await File.ReadAllTextAsync(_urlPath, cancellationToken).ConfigureAwait(false)).Trim();
        if (!string.IsNullOrEmpty(line))
          url = line;
      }
    }
    catch (Exception ex)
    {
      LogUrlSidecarReadFailed(logger, ex);
    }

    return url;
  }

  /// <summary>
  /// Used only when the host environment is Development and a LocalPath is configured; true means
  /// startup can skip the cache and the URL check.
  /// </summary>
  private async Task<bool> TryRestoreDevelopmentFilterAsync(CancellationToken cancellationToken)
  {
    var localPath = options.Value.LocalPath;
    // A missing host environment counts as non-development because the comparison is against true.
    if (hostEnvironment?.IsDevelopment() != true || string.IsNullOrEmpty(localPath))
      return false;

    try
    {
      if (File.Exists(localPath))
      {
        await LoadFromFileAsync(localPath, new FilterSource { LocalPath = localPath }, cancellationToken).ConfigureAwait(false);
        LogLocalBloomFilterLoaded(logger, localPath);
        return true;
      }

      // A configured but missing file is logged and falls through to return false, so the caller
      // goes on to the cache.
      LogLocalBloomFilterNotFound(logger, localPath);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // Cancellation during startup gives up on the local file without throwing, leaving the
      // service running without a filter.
      LogDegradedStartBloomFilterNotLoaded(logger);
      return false;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
    {
      LogFailedToLoadBloomFilterFromLocalPathDuringStartupFallingBackToCachedFilter(logger, ex);
    }

    return false;
  }

  /// <summary>
  /// On success the cached filter is loaded with the sidecar URL as its source, so a matching
  /// configured URL needs no download.
  /// </summary>
  private async Task<bool> TryRestoreCacheAsync(string? url, CancellationToken cancellationToken)
  {
    if (!File.Exists(_cachePath))
    {
      // Keeps whatever filter exists but records an empty source, so the last applied URL is null
      // and the next step downloads.
      SwapState(Volatile.Read(ref this._state)?.Filter!, new FilterSource());
      LogNoCachedBloomFilter(logger, _cachePath);
      return false;
    }

    try
    {
      await LoadFromFileAsync(_cachePath, new FilterSource { LocalPath = _cachePath, Url = url }, cancellationToken).ConfigureAwait(false);
      LogCachedBloomFilterLoaded(logger, _cachePath);
      return true;
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      LogBloomFilterCacheLoadCancelledDuringStartupWillDownloadOnReconnect(logger);
      // After a failed or cancelled load the state holds no filter and no source; IsLikelyMatch
      // throws until a download succeeds.
      SwapState(null!, new FilterSource());
      return false;
    }
    catch (Exception ex)
    {
      LogBloomFilterCacheCouldNotBeLoaded(logger, ex);
      SwapState(null!, new FilterSource());
      return false;
    }
  }

  /// <summary>
  /// Downloads when there is no cache or the configured URL differs from the last applied one;
  /// TryApplyFilterAsync checks the URL again under the gate.
  /// </summary>
  private async Task EnsureUrlCurrentAsync(bool hasCache, CancellationToken cancellationToken)
  {
    // Idempotent: re-applying the same URL on reconnect is a no-op.
    var url = options.Value.BloomFilterUrl;
    var lastAppliedUrl = Volatile.Read(ref this._state)?.LastApplied.Url;
    if (!hasCache || !string.Equals(url, lastAppliedUrl, StringComparison.Ordinal))
      await TryApplyFilterAsync(options.Value, cancellationToken).ConfigureAwait(false);
  }

  [LoggerMessage(Level = LogLevel.Warning, Message = "Bloom filter cache could not be loaded; will attempt download from configured URL.")]
  private static partial void LogBloomFilterCacheCouldNotBeLoaded(ILogger logger, Exception exception);

  [LoggerMessage(Level = LogLevel.Warning, Message = "Bloom filter cache load was cancelled during startup; will download on reconnect.")]
  private static partial void LogBloomFilterCacheLoadCancelledDuringStartupWillDownloadOnReconnect(ILogger logger);

  [LoggerMessage(Level = LogLevel.Warning, Message = "Bloom filter was not loaded during startup; continuing in degraded mode.")]
  private static partial void LogDegradedStartBloomFilterNotLoaded(ILogger logger);

  /// <summary>
  /// Runs during the host's Starting phase, before StartAsync, so the filter is in place or a
  /// download has been tried before other services start.
  /// </summary>
  public async Task StartingAsync(CancellationToken cancellationToken)
  {
    LogLoadingBloomFilterStarting(logger);
    // Read first so the cache load can be tagged with the URL that produced it.
    var url = await TryRestoreSidecarUrlAsync(cancellationToken).ConfigureAwait(false);


    // A development file wins outright, and no download or URL comparison happens.
    if (await TryRestoreDevelopmentFilterAsync(cancellationToken).ConfigureAwait(false))
      return;

    var hasCache = await TryRestoreCacheAsync(url, cancellationToken).ConfigureAwait(false);

    // Logs the cache size only for diagnostics; any error reading file info is ignored.
    if (hasCache && File.Exists(_cachePath))
    {
      try
      {
        var info = new FileInfo(_cachePath);
        LogBloomFilterLoadedBytes(logger, info.Length);
      }
      catch (Exception)
      {
        // noop
      }
    }

    // A failed download is logged inside TryApplyFilterAsync and does not fail startup; the cached
    // filter, if any, stays in use.
    await EnsureUrlCurrentAsync(hasCache, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// The remaining lifecycle steps do nothing, because all loading happens in StartingAsync.
  /// </summary>
  public Task StartAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

  public Task StartedAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

  public Task StoppingAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

  public Task StopAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

  public Task StoppedAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

  private async Task TryApplyFilterAsync(BloomFilterOptions options, CancellationToken cancellationToken)
  {
    // Entered before the checks, so two concurrent calls cannot both see the same old URL and
    // download twice.
    await _reloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var url = options.BloomFilterUrl;
      if (string.IsNullOrEmpty(url))
        return;

      // A malformed URL or one with a query string is refused here and logged, and nothing is
      // downloaded.
      if (!TryGetValidBloomFilterUri(url, out var uri))
        return;

      // Without a seed there is no HMAC key, so the download cannot be verified and is not
      // attempted.
      if (string.IsNullOrEmpty(options.Seed))
      {
        LogBloomFilterSeedMissing(logger);
        return;
      }

      // Same URL as last applied means no download, whatever the content at that URL now is.
      var lastAppliedUrl = Volatile.Read(ref this._state)?.LastApplied.Url;
      if (string.Equals(url, lastAppliedUrl, StringComparison.Ordinal))
        return; // Same URL as last successfully applied — skip download.

      // Logging uses scheme, host and path only, so a query or fragment never reaches the log.
      var safeUrl = uri.GetLeftPart(UriPartial.Path);
      LogBloomFilterUrlChanged(logger, safeUrl);

      // A false result means the signature did not match or could not be fetched; the existing
      // cache and state are left unchanged.
      if (await DownloadAndCacheAsync(uri, options.Seed, cancellationToken).ConfigureAwait(false))
      {
        await LoadFromFileAsync(_cachePath, new FilterSource { LocalPath = _cachePath, Url = url }, cancellationToken).ConfigureAwait(false);
        LogBloomFilterDownloaded(logger);

        // The pending flag follows the result: 0 once the twin has the new URL, 1 for
        // TryReportPendingAsync to retry.
        var reported = await ReportPropertiesAsync(options, cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref this._reportPending, reported ? 0 : 1);

        // Written last, so the sidecar names a URL only after its verified filter is in the cache.
        await WriteUrlSidecarAsync(url).ConfigureAwait(false);
      }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    catch (Exception ex)
    {
      LogBloomFilterUpdateFailed(logger, ex);
    }
    finally
    {
      // Always released, including on early returns, cancellation and errors, so the next apply is
      // not blocked.
      _reloadGate.Release();
    }
  }

  /// <summary>
  /// Accepts only absolute URLs with no query string; a URL carrying query credentials would
  /// otherwise be persisted in the sidecar and the twin.
  /// </summary>
  private bool TryGetValidBloomFilterUri(string url, out Uri uri)
  {
    if (!Uri.TryCreate(url, UriKind.Absolute, out uri!))
    {
      LogBloomFilterUrlInvalid(logger, url);
      return false;
    }

    if (!string.IsNullOrEmpty(uri.Query))
    {
      LogBloomFilterUrlRejectedQueryString(logger, uri.GetLeftPart(UriPartial.Path));
      return false;
    }

    return true;
  }

  private async Task WriteUrlSidecarAsync(string url)
  {
    try
    {
      var dir = Path.GetDirectoryName(_urlPath);
      if (dir is not null)
        Directory.CreateDirectory(dir);

      // Writing to a temp file and then moving it over the sidecar means a reader never sees a
      // half-written URL.
      var tmpPath = _urlPath + ".tmp";
      await File.WriteAllTextAsync(tmpPath, url ?? "").ConfigureAwait(false);
      File.Move(tmpPath, _urlPath, overwrite: true);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      LogUrlSidecarWriteFailed(logger, ex);
    }
  }

  /// <summary>
  /// Sends the filter URL as a reported property through the holder's current client; returns false
  /// when there is no client or the update throws.
  /// </summary>
  private async Task<bool> ReportPropertiesAsync(BloomFilterOptions options, CancellationToken cancellationToken)
  {
    try
    {
      var client = this.holder?.Current;
      if (client is null)
        return false;

      // The reported-properties record is serialized to JSON and wrapped in a TwinCollection for
      // the client.
      var twin = JsonSerializer.Serialize(new BloomFilterReportedProperties(options.BloomFilterUrl));
      await client.UpdateReportedPropertiesAsync(
        new TwinCollection(twin),
        cancellationToken).ConfigureAwait(false);

      return true;
    }
    catch (Exception ex)
    {
      LogReportedPropertiesUpdateFailed(logger, ex);
      return false;
    }
  }

  [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Loaded cached bloom filter from {Path}.")]
  private static partial void LogCachedBloomFilterLoaded(ILogger logger, string path);

  [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "No cached bloom filter at {Path}. Waiting for twin-based download.")]
  private static partial void LogNoCachedBloomFilter(ILogger logger, string path);

  [LoggerMessage(EventId = 3, Level = LogLevel.Information, Message = "Bloom filter URL changed - downloading from {Url}.")]
  private static partial void LogBloomFilterUrlChanged(ILogger logger, string url);

  [LoggerMessage(EventId = 4, Level = LogLevel.Information, Message = "Bloom filter downloaded, cached, and loaded.")]
  private static partial void LogBloomFilterDownloaded(ILogger logger);

  [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message = "Failed to apply bloom filter update - continuing with current filter.")]
  private static partial void LogBloomFilterUpdateFailed(ILogger logger, Exception ex);

  [LoggerMessage(EventId = 6, Level = LogLevel.Information, Message = "Loading bloom filter from {Path}.")]
  private static partial void LogLoadingBloomFilter(ILogger logger, string path);

  [LoggerMessage(EventId = 7, Level = LogLevel.Debug, Message = "Could not read URL sidecar - treating last applied URL as unset.")]
  private static partial void LogUrlSidecarReadFailed(ILogger logger, Exception ex);

  [LoggerMessage(EventId = 8, Level = LogLevel.Warning, Message = "Could not write URL sidecar - URL will not persist across restarts.")]
  private static partial void LogUrlSidecarWriteFailed(ILogger logger, Exception ex);

  [LoggerMessage(EventId = 9, Level = LogLevel.Warning, Message = "Could not report bloom filter properties to IoT Hub - continuing.")]
  private static partial void LogReportedPropertiesUpdateFailed(ILogger logger, Exception ex);

  [LoggerMessage(EventId = 10, Level = LogLevel.Warning, Message = "Bloom filter URL rejected - contains query string (possible SAS token). Safe URL: {Url}.")]
  private static partial void LogBloomFilterUrlRejectedQueryString(ILogger logger, string url);

  [LoggerMessage(EventId = 11, Level = LogLevel.Warning, Message = "Bloom filter URL is malformed and cannot be parsed: {Url}.")]
  private static partial void LogBloomFilterUrlInvalid(ILogger logger, string url);

  [LoggerMessage(EventId = 12, Level = LogLevel.Information, Message = "Loaded bloom filter from local path {Path}.")]
  private static partial void LogLocalBloomFilterLoaded(ILogger logger, string path);

  [LoggerMessage(EventId = 13, Level = LogLevel.Warning, Message = "Local bloom filter path configured but file not found: {Path}. Falling back to cache.")]
  private static partial void LogLocalBloomFilterNotFound(ILogger logger, string path);

  [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to load Bloom filter from LocalPath during startup; falling back to cached filter.")]
  private static partial void LogFailedToLoadBloomFilterFromLocalPathDuringStartupFallingBackToCachedFilter(ILogger<BloomHashPrefilter> logger, Exception exception);

  /// <summary>
  /// Shared by the development, cache and download paths: reads the file, swaps the state with the
  /// given source and completes readiness.
  /// </summary>
  private async Task LoadFromFileAsync(string path, FilterSource source, CancellationToken cancellationToken)
  {
    LogLoadingBloomFilter(logger, path);
    // FileShare.Read lets other readers open the file while it is being loaded.
    await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, FileOptions.Asynchronous);
    var memory = await CreateFilterAsync(fs).ConfigureAwait(false);

    SwapState(memory, source);
    SignalReady();
  }

  [LoggerMessage(EventId = 14, Level = LogLevel.Information, Message = "Loading bloom filter (StartingAsync)")]
  private static partial void LogLoadingBloomFilterStarting(ILogger logger);

  /// <summary>
  /// Builds an in-memory filter with fixed settings and then reads the serialized content from the
  /// stream into it.
  /// </summary>
  private static async Task<FilterMemory> CreateFilterAsync(Stream source)
  {
    ArgumentNullException.ThrowIfNull(source);

    var filter = (FilterMemory)FilterBuilder.Create()
      .ExpectingElements(1)
      .WithErrorRate(0.001)
      .UsingHashMethod(HashMethod.XXHash3)
      .BuildInMemory();

    // A stream that does not hold a valid serialized filter makes this throw, which each caller
    // handles in its own way.
    await filter.DeserializeAsync(source).ConfigureAwait(false);
    return filter;
  }

  [LoggerMessage(EventId = 15, Level = LogLevel.Debug, Message = "Bloom filter loaded - {ByteCount} bytes")]
  private static partial void LogBloomFilterLoadedBytes(ILogger logger, long byteCount);

  [LoggerMessage(EventId = 16, Level = LogLevel.Warning, Message = "Bloom filter download rejected - seed is missing or empty. A valid seed is required to verify filter integrity.")]
  private static partial void LogBloomFilterSeedMissing(ILogger logger);

  [LoggerMessage(EventId = 17, Level = LogLevel.Debug, Message = "Downloading bloom filter signature from {Url}.")]
  private static partial void LogDownloadingSignature(ILogger logger, string url);

  [LoggerMessage(EventId = 18, Level = LogLevel.Information, Message = "Bloom filter signature verified successfully.")]
  private static partial void LogSignatureVerified(ILogger logger);

  [LoggerMessage(EventId = 19, Level = LogLevel.Warning, Message = "Bloom filter signature verification failed - the downloaded filter will not be used.")]
  private static partial void LogSignatureVerificationFailed(ILogger logger);

  [LoggerMessage(EventId = 20, Level = LogLevel.Warning, Message = "Bloom filter signature file could not be downloaded from {Url}.")]
  private static partial void LogSignatureDownloadFailed(ILogger logger, string url, Exception ex);

  /// <summary>
  /// Returns true only after the HMAC of the downloaded bytes matches the signature and the temp
  /// file has replaced the cache.
  /// </summary>
  private async Task<bool> DownloadAndCacheAsync(Uri url, string seed, CancellationToken cancellationToken)
  {
    var cacheDir = Path.GetDirectoryName(_cachePath);
    if (cacheDir is not null)
      Directory.CreateDirectory(cacheDir);

    var httpClient = this.httpClientFactory.CreateClient();
    // The download goes to a temp file so that a partial or rejected download never overwrites a
    // good cache.
    var tmpPath = _cachePath + ".tmp";
    try
    {
      byte[] computedHmac;
      // An invalid base64 seed throws inside this block; the finally below removes the temp file
      // and TryApplyFilterAsync logs the error.
      await using (var response = await httpClient.GetStreamAsync(url, cancellationToken).ConfigureAwait(false))
      await using (var file = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.Asynchronous))
      using (var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, Convert.FromBase64String(seed)))
      {
        // The buffer is rented from the shared pool and returned in the finally even when a read
        // or write throws.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
          int read;
          // Each chunk is added to the HMAC and written to disk in the same pass, so the hash
          // covers exactly the bytes saved.
          while ((read = await response.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
          {
            hmac.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
          }
        }
        finally
        {
          ArrayPool<byte>.Shared.Return(buffer);
        }

        // Computed after the using block has closed the file, so the temp file is complete before
        // it can be moved.
        computedHmac = hmac.GetHashAndReset();
      }

      // Rejection returns false; the finally deletes the temp file and the existing cache stays as
      // it was.
      if (!(await VerifySignatureAsync(computedHmac, url, httpClient, cancellationToken).ConfigureAwait(false)))
        return false;
      
      // Overwriting by move swaps in the new cache in one step rather than copying over it.
      File.Move(tmpPath, _cachePath, overwrite: true);
      return true;
    }
    finally
    {
      // After a successful move the temp file no longer exists, and deleting a missing file does
      // not throw.
      try
      {
        File.Delete(tmpPath);
      }
      catch (IOException)
      {
        // Leave the stray tmp file; it will be overwritten on the next attempt.
      }
    }
  }

  /// <summary>
  /// Compares the computed HMAC with raw bytes from a ".sig" resource beside the filter URL.
  /// </summary>
  private async Task<bool> VerifySignatureAsync(byte[] computedHmac, Uri url, HttpClient httpClient, CancellationToken cancellationToken)
  {
    var sigUri = new Uri(url.GetLeftPart(UriPartial.Path) + ".sig");
    var sigLogSafeUrl = sigUri.GetLeftPart(UriPartial.Path);
    LogDownloadingSignature(logger, sigLogSafeUrl);

    byte[] sigExpected;
    try
    {
      // Only HttpRequestException is turned into false; cancellation and other errors propagate to
      // TryApplyFilterAsync.
      sigExpected = await httpClient.GetByteArrayAsync(sigUri, cancellationToken).ConfigureAwait(false);
    }
    catch (HttpRequestException ex)
    {
      LogSignatureDownloadFailed(logger, sigLogSafeUrl, ex);
      return false;
    }

    // The comparison takes the same time wherever the first difference is, and arrays of different
    // length count as a mismatch.
    if (!CryptographicOperations.FixedTimeEquals(computedHmac, sigExpected))
    {
      LogSignatureVerificationFailed(logger);
      return false;
    }

    LogSignatureVerified(logger);
    return true;
  }
}
