// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData, DataProtectionScope), compiled into the service
// only off Windows: called members only. The machine key is 32 random bytes in $WINDOWS_STANDIN_DIR/dpapi/machine.key,
// made on first use. Protected form: [nonce 12B][tag 16B][ciphertext], AES-256-GCM under the machine key with the
// optional entropy as associated data, so the wrong entropy or tampered bytes throw CryptographicException.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lock KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        nonce.CopyTo(result, 0);
        using var aes = new AesGcm(MachineKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");

        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(MachineKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plaintext, optionalEntropy);
        return plaintext;
    }

    private static byte[] MachineKey()
    {
        var path = Path.Join(
            Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")
                ?? throw new InvalidOperationException("WINDOWS_STANDIN_DIR is not set."),
            "dpapi", "machine.key");
        lock (KeyGate)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }
    }
}
