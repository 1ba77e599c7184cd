using Monitor.Abstraction.Queue;

using System.Security.Cryptography;

namespace Monitor.Windows.Credentials;

/// <summary>
/// Encrypts alert queue payloads using AES-256-GCM with a key derived from a machine-bound entropy.
/// </summary>
/// <remarks>
/// Wire format: [Nonce 12B][Tag 16B][Ciphertext NB]
/// Key: HKDF(entropy, "DalvoTra.Monitor.AlertQueue.v1", SHA256, 32 bytes)
/// </remarks>
internal sealed class DpapiAlertQueueEncryption : IAlertQueueEncryption
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string RegistryKeyPath = @"SOFTWARE\DalvoTra Technologies\Monitor";
    private const string AlertQueueEntropyValueName = "AlertQueueEntropy";

    private byte[] _sessionKey;
    private readonly Func<byte[]>? _rotationEntropyFactory;

    public DpapiAlertQueueEncryption()
    {
        // The entropy persists in the registry, so the same key is derived across restarts on this
        // machine.
        var entropy = WindowsDpapiEntropy.GetOrCreate(RegistryKeyPath, AlertQueueEntropyValueName);
        _sessionKey = DeriveKey(entropy);
    }

    internal DpapiAlertQueueEncryption(byte[] entropyOverride)
        : this(entropyOverride, rotationEntropyFactory: null) { }

    internal DpapiAlertQueueEncryption(byte[] entropyOverride, Func<byte[]>? rotationEntropyFactory)
    {
        ArgumentNullException.ThrowIfNull(entropyOverride);
        _sessionKey = DeriveKey(entropyOverride);
        _rotationEntropyFactory = rotationEntropyFactory;
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // Each call draws a fresh random nonce; reusing a nonce under the same GCM key would break
        // confidentiality and integrity.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var ciphertext = new byte[plaintext.Length];

        using var aesGcm = new AesGcm(_sessionKey, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // GCM adds no padding, so a 100-byte plaintext yields 12 + 16 + 100 = 128 bytes.
        var payload = new byte[NonceSize + TagSize + plaintext.Length];
        nonce.CopyTo(payload, 0);
        tag.CopyTo(payload, NonceSize);
        ciphertext.CopyTo(payload, NonceSize + TagSize);

        return payload;
    }

    public byte[] Decrypt(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);

        // Layout must match Encrypt: nonce at 0, tag at 12, ciphertext from 28. Input shorter than
        // 28 bytes throws here, before any decryption.
        var nonce = ciphertext.AsSpan(0, NonceSize);
        var tag = ciphertext.AsSpan(NonceSize, TagSize);
        var cipher = ciphertext.AsSpan(NonceSize + TagSize);
        var plaintext = new byte[cipher.Length];

        using var aesGcm = new AesGcm(_sessionKey, TagSize);
        // Throws if the tag does not verify, e.g. for a payload written under a key that has since
        // been rotated.
        aesGcm.Decrypt(nonce, cipher, tag, plaintext);

        return plaintext;
    }

    /// <summary>
    /// Regenerates the queue ciphertext entropy and derives a new HKDF session key.
    /// Caller must serialize RotateKey against Encrypt/Decrypt and drain/rewrite the queue under the new key.
    /// </summary>
    public void RotateKey()
    {
        var entropy = _rotationEntropyFactory is null
            ? WindowsDpapiEntropy.Rotate(RegistryKeyPath, AlertQueueEntropyValueName)
            : _rotationEntropyFactory();

        // The old key is zeroed after the swap, so payloads encrypted before rotation can no
        // longer be decrypted here.
        var previous = _sessionKey;
        _sessionKey = DeriveKey(entropy);
        CryptographicOperations.ZeroMemory(previous);
    }

    private static byte[] DeriveKey(byte[] entropy)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, entropy, 32, QueueSalt);

    // Product salt — passed as the HKDF salt.
    private static readonly byte[] QueueSalt =
        "DalvoTra.Monitor.AlertQueue.v1"u8.ToArray();
}
