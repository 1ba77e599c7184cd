namespace Monitor.Abstraction.Queue;

/// <summary>
/// Encryption primitive for the persistent alert queue.
/// </summary>
public interface IAlertQueueEncryption
{
    byte[] Encrypt(byte[] plaintext);
    byte[] Decrypt(byte[] ciphertext);
    void RotateKey();
}
