using System.Text;
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction;

/// <summary>
/// Encoding and decoding of the base64 provisioning-key payload format.
/// The payload is Base64( idScope + "," + groupKeyBase64 ).
/// </summary>
public static class ProvisioningKeyCodec
{
    /// <summary>
    /// Decoding splits at the first comma. Base64 has no comma, so only the ID scope could contain
    /// one.
    /// </summary>
    private const char Separator = ',';

    /// <summary>
    /// Encodes an ID scope and symmetric group key into a single transferable payload.
    /// </summary>
    /// <param name="idScope">The device provisioning service ID scope (for example 0ne00000000).</param>
    /// <param name="groupKeyBase64">The symmetric group key, already base64-encoded.</param>
    /// <returns>The combined base64 provisioning-key payload.</returns>
    /// <exception cref="ArgumentException">The ID scope is empty or contains the reserved comma character.</exception>
    public static string Encode(string idScope, string groupKeyBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idScope);
        ArgumentException.ThrowIfNullOrWhiteSpace(groupKeyBase64);

        if (idScope.Contains(Separator))
        {
            throw new ArgumentException("ID scope must not contain a comma.", nameof(idScope));
        }

        var combined = $"{idScope}{Separator}{groupKeyBase64}";
        // For example, scope "ab" with key "Zg==" joins to "ab,Zg==", which encodes to
        // "YWIsWmc9PQ==".
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(combined));
    }

    /// <summary>
    /// Attempts to decode a base64 provisioning-key payload into its ID scope and group key.
    /// </summary>
    /// <param name="token">The base64 payload to decode.</param>
    /// <param name="data">When successful, the decoded provisioning data.</param>
    /// <returns>True when the payload is well-formed and both parts are non-empty; otherwise false.</returns>
    public static bool TryDecode(string token, out ProvisioningData data)
    {
        // On a false return, data is null and must not be used.
        data = default!;

        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        byte[]? decodedCombined = null;
        try
        {
            decodedCombined = Convert.FromBase64String(token);
        }
        catch (FormatException)
        {
            return false;
        }
        // UTF-8 yields at most one char per byte, so the byte count bounds the buffer; payloads up
        // to 512 bytes use the stack.
        Span<char> chars = decodedCombined.Length <= 512
            ? stackalloc char[decodedCombined.Length]
            : new char[decodedCombined.Length];

        if (!Encoding.UTF8.TryGetChars(decodedCombined, chars, out var count))
        {
            return false;
        }
        var combined = chars[..count];

        var separatorIndex = combined.IndexOf(Separator);
        // This rejects a missing comma (-1), an empty scope (",k") and an empty key ("s,").
        if (separatorIndex <= 0 || separatorIndex >= combined.Length - 1)
        {
            return false;
        }

        var idScope = combined[..separatorIndex];
        // The key is everything after the first comma.
        var groupKeyBase64 = combined[(separatorIndex + 1)..];

        // The group key must itself be valid base64 for the IoT SDK.
        try
        {
            // Decoding here only checks the key; the bytes are discarded.
            _ = Convert.FromBase64String(groupKeyBase64.ToString());
        }
        catch (FormatException)
        {
            return false;
        }

        data = new ProvisioningData(idScope.ToString(), groupKeyBase64.ToString());
        return true;
    }
}
