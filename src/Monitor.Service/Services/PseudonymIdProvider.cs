using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Abstraction.Providers;

namespace Monitor.Services;

/// <summary>
/// Returns a stable per-device pseudonym. Calls <see cref="IPseudonymIdStore"/> on first access and, if the store returns
/// nothing, generates a cryptographically random 128-bit identifier as 32 lowercase hex characters and persists it through
/// the store (best-effort). The provider caches the value; first access is thread-safe via a private lock.
/// </summary>
internal sealed partial class PseudonymIdProvider : IPseudonymIdProvider
{
    private readonly IPseudonymIdStore _store;
    private readonly object _lock = new();
    private readonly ILogger<PseudonymIdProvider> _logger;
    private string? _cached;

    public PseudonymIdProvider(IPseudonymIdStore store, ILogger<PseudonymIdProvider>? logger = null)
    {
        _store = store;
        _logger = logger ?? NullLogger<PseudonymIdProvider>.Instance;
    }

    public string PseudonymId
    {
        get
        {
            lock (_lock)
            {
                // Holding the lock across LoadOrGenerate means concurrent first callers load or
                // generate only once and all get the same cached value.
                return _cached ??= LoadOrGenerate();
            }
        }
    }

    private string LoadOrGenerate()
    {
        var stored = _store.TryLoad();
        // Null or empty means nothing stored, so a new ID is generated without logging a warning.
        if (!string.IsNullOrEmpty(stored))
        {
            if (IsValid(stored))
            {
                return stored;
            }

            LogInvalidStoredValue(_logger);
        }

        var generated = GenerateId();
        // Best-effort persist; if the backing store fails, the new ID still works for the current run.
        _store.TrySave(generated);
        return generated;
    }

    private static bool IsValid(string? value)
    {
        if (value is null || value.Length != 32)
        {
            return false;
        }
        foreach (var ch in value)
        {
            // Only '0'-'9' and 'a'-'f' pass, so a stored ID with uppercase hex counts as invalid
            // and is regenerated.
            if (ch is < '0' or > '9' && ch is < 'a' or > 'f')
            {
                return false;
            }
        }
        return true;
    }

    private static string GenerateId()
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        // Convert.ToHexString emits uppercase; without lowering, the saved ID would fail IsValid
        // on the next load and be replaced on every run.
        return Convert.ToHexString(bytes).ToLowerInvariant(); // 32 lowercase hex chars
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Stored pseudonym ID was invalid; generating a new one.")]
    private static partial void LogInvalidStoredValue(ILogger logger);
}
