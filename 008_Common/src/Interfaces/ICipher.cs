using System;
namespace Common.Interfaces {
    /// <summary>
    /// Each asynchronous call reports either a result or an Exception through its callback; the
    /// blocking overloads below return the same result directly.
    /// </summary>
    public interface ICipher {
        void GetKeys(Action<int, Exception> callback);
        void CalcComKey(int uByteSeed, int lByteSeed, int tunerId, Action<int, Exception> callback);
        void SenderEncryptionKey(int interim, Action<Exception> callback);
        void SecureRead(int readId, Action<byte[], Exception> callback);
        
        // blocking
        int GetKeys();
        /// <summary>
        /// Blocking form of the callback overload with the same seeds and tuner id.
        /// </summary>
        int CalcComKey(int uByteSeed, int lByteSeed, int tunerId);
        void SenderEncryptionKey(int interim);
        byte[] SecureRead(int readId);
        
        // synchronous methods
        void Synchronize();
        // Encrypt a buffer of decrypted data using the provided offsets and blocks
        void Encrypt(byte [] decrypted, int dOffset, byte [] encrypted, int eOffset, int blocks);
        
        // Decrypt a buffer of encrypted using the provided offsets and blocks
        void Decrypt(byte [] encrypted, int eOffset, byte [] decrypted, int dOffset, int blocks);
    }
}
