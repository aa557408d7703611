// Part of the stand-ins for the tuner and the update service (stubs/TunerSimulator, also compiled
// into stubs/UpdateService): the key derivation and the session block cipher that both hold.
// The specification is at the top of stubs/UpdateService/UpdateServiceHost.cs.
using System;
using System.Security.Cryptography;
using System.Text;
using Common;

namespace TunerSimulator
{
    /// <summary>
    /// TripleDES on single 8-byte blocks, chained by hand (CBC) through one register that
    /// Synchronize sets back to the session's IV.
    /// </summary>
    internal class SessionCipher
    {
        public const int BlockSize = 8;

        private readonly ICryptoTransform encryptor;
        private readonly ICryptoTransform decryptor;
        private readonly byte[] iv = new byte[BlockSize];
        private readonly byte[] chain = new byte[BlockSize];

        /// <summary>
        /// material: the 32 bytes of SessionMaterial, the 24-byte key then the 8-byte IV.
        /// </summary>
        public SessionCipher(byte[] material)
        {
            var key = new byte[24];
            Buffer.BlockCopy(material, 0, key, 0, 24);
            Buffer.BlockCopy(material, 24, iv, 0, BlockSize);
            var des = TripleDES.Create();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            encryptor = des.CreateEncryptor(key, new byte[BlockSize]);
            decryptor = des.CreateDecryptor(key, new byte[BlockSize]);
            Synchronize();
        }

        public void Synchronize()
        {
            Buffer.BlockCopy(iv, 0, chain, 0, BlockSize);
        }

        public void Encrypt(byte[] plain, int plainOffset, byte[] encrypted, int encryptedOffset, int blocks)
        {
            var block = new byte[BlockSize];
            for (int b = 0; b < blocks; b++)
            {
                for (int i = 0; i < BlockSize; i++)
                    block[i] = (byte)(plain[plainOffset + b * BlockSize + i] ^ chain[i]);
                var result = encryptor.TransformFinalBlock(block, 0, BlockSize);
                Buffer.BlockCopy(result, 0, encrypted, encryptedOffset + b * BlockSize, BlockSize);
                Buffer.BlockCopy(result, 0, chain, 0, BlockSize);
            }
        }

        public void Decrypt(byte[] encrypted, int encryptedOffset, byte[] plain, int plainOffset, int blocks)
        {
            var block = new byte[BlockSize];
            for (int b = 0; b < blocks; b++)
            {
                Buffer.BlockCopy(encrypted, encryptedOffset + b * BlockSize, block, 0, BlockSize);
                var result = decryptor.TransformFinalBlock(block, 0, BlockSize);
                for (int i = 0; i < BlockSize; i++)
                    plain[plainOffset + b * BlockSize + i] = (byte)(result[i] ^ chain[i]);
                Buffer.BlockCopy(block, 0, chain, 0, BlockSize);
            }
        }

        /// <summary>
        /// The key the PC sends with 'K': 0 is never used, it becomes 1.
        /// </summary>
        public static ushort ComKey(string secret, ushort tunerId, ushort interim, ushort seed)
        {
            var mac = Mac(secret, "ComKey", tunerId, interim, seed);
            var key = (ushort)((mac[0] << 8) | mac[1]);
            return key == 0 ? (ushort)1 : key;
        }

        public static byte[] SessionMaterial(string secret, ushort tunerId, ushort interim, ushort seed, ushort rInterim)
        {
            return Mac(secret, "Session", tunerId, interim, seed, rInterim);
        }

        /// <summary>
        /// The plain block behind SecureRead(readId); the tuner takes readId 64 with 'F'.
        /// </summary>
        public static byte[] SecureReadBlock(ushort readId, ushort tunerId, ushort seed, ushort rInterim)
        {
            return BigEndian(readId, seed, rInterim, tunerId);
        }

        private static byte[] Mac(string secret, string label, params ushort[] values)
        {
            var prefix = Encoding.ASCII.GetBytes(label);
            var suffix = BigEndian(values);
            var data = new byte[prefix.Length + suffix.Length];
            Buffer.BlockCopy(prefix, 0, data, 0, prefix.Length);
            Buffer.BlockCopy(suffix, 0, data, prefix.Length, suffix.Length);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return hmac.ComputeHash(data);
        }

        /// <summary>The values as big-endian 16-bit words, as the wire carries them.</summary>
        internal static byte[] BigEndian(params ushort[] values)
        {
            var bytes = new byte[2 * values.Length];
            for (int i = 0; i < values.Length; i++)
                bytes.WriteBigEndianShort(2 * i, values[i]);
            return bytes;
        }
    }
}
