using System;
using System.Globalization;
using System.Security.Cryptography;
using Common;
using Common.Interfaces;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace ServiceCrypto
{
    /// <summary>
    /// The device session's cipher. Its keys come from the update web service (the Crypto/
    /// requests, through CloudSession): GetKeys gives the interim key I, CalcComKey the key the
    /// device wants for its seed, SenderEncryptionKey the session's TripleDES key and IV, and
    /// SecureRead a block encrypted for the device. The service keeps no session, so each
    /// request carries the values of the exchange so far. Encrypt and Decrypt run locally on
    /// 8-byte blocks, chained (CBC) through one register that both share and that Synchronize
    /// sets back to the IV.
    /// </summary>
    public class ServiceCrypt : ICipher
    {
        private const int BlockSize = 8;

        private readonly IApplicationSettingsReader Settings;
        private int TunerId, Interim, SeedHigh, SeedLow, RInterim;
        private ICryptoTransform Encryptor, Decryptor;
        private byte[] IV, Chain;

        public ServiceCrypt(IIxravoCloudSession cloudSession, IApplicationSettingsReader settings)
        {
            CloudSession = cloudSession;
            Settings = settings;
        }

        /// <summary>
        /// The session the cipher talks to the update service through.
        /// </summary>
        public IIxravoCloudSession CloudSession { get; private set; }

        public void GetKeys(Action<int, Exception> callback)
        {
            CloudSession.NumberResult(Url("GetKeys"), "", IxravoCloudSessionMimes.URLENCODED, (keys, ex) =>
            {
                Interim = (int)keys;
                callback(Interim, ex);
            });
        }

        public void CalcComKey(int uByteSeed, int lByteSeed, int tunerId, Action<int, Exception> callback)
        {
            SeedHigh = uByteSeed;
            SeedLow = lByteSeed;
            TunerId = tunerId;
            CloudSession.NumberResult(Url("CalcComKey"), Exchange(""), IxravoCloudSessionMimes.URLENCODED, (key, ex) => callback((int)key, ex));
        }

        public void SenderEncryptionKey(int interim, Action<Exception> callback)
        {
            RInterim = interim;
            CloudSession.Bytes(Url("SenderEncryptionKey"), Exchange("&rinterim=" + RInterim), IxravoCloudSessionMimes.URLENCODED, (material, ex) =>
            {
                if (ex == null)
                {
                    var des = TripleDES.Create();
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    var key = new byte[24];
                    Buffer.BlockCopy(material, 0, key, 0, key.Length);
                    IV = new byte[BlockSize];
                    Buffer.BlockCopy(material, key.Length, IV, 0, BlockSize);
                    Encryptor = des.CreateEncryptor(key, new byte[BlockSize]);
                    Decryptor = des.CreateDecryptor(key, new byte[BlockSize]);
                    Synchronize();
                }
                callback(ex);
            });
        }

        public void SecureRead(int readId, Action<byte[], Exception> callback)
        {
            CloudSession.Bytes(Url("SecureRead"), Exchange("&rinterim=" + RInterim + "&readid=" + readId), IxravoCloudSessionMimes.URLENCODED, callback);
        }

        public int GetKeys()
        {
            return WaitTo.Get<int>((token, closure) => GetKeys((keys, ex) => WaitTo.GetCleanup(keys, ex, token, closure, null)));
        }

        public int CalcComKey(int uByteSeed, int lByteSeed, int tunerId)
        {
            return WaitTo.Get<int>((token, closure) => CalcComKey(uByteSeed, lByteSeed, tunerId, (key, ex) => WaitTo.GetCleanup(key, ex, token, closure, null)));
        }

        public void SenderEncryptionKey(int interim)
        {
            WaitTo.Get<object>((token, closure) => SenderEncryptionKey(interim, ex => WaitTo.GetCleanup<object>(null, ex, token, closure, null)));
        }

        public byte[] SecureRead(int readId)
        {
            return WaitTo.Get<byte[]>((token, closure) => SecureRead(readId, (bytes, ex) => WaitTo.GetCleanup(bytes, ex, token, closure, null)));
        }

        public void Synchronize()
        {
            Chain = (byte[])IV.Clone();
        }

        public void Encrypt(byte[] decrypted, int dOffset, byte[] encrypted, int eOffset, int blocks)
        {
            var block = new byte[BlockSize];
            for (int b = 0; b < blocks; b++)
            {
                for (int i = 0; i < BlockSize; i++)
                    block[i] = (byte)(decrypted[dOffset + b * BlockSize + i] ^ Chain[i]);
                Chain = Encryptor.TransformFinalBlock(block, 0, BlockSize);
                Buffer.BlockCopy(Chain, 0, encrypted, eOffset + b * BlockSize, BlockSize);
            }
        }

        public void Decrypt(byte[] encrypted, int eOffset, byte[] decrypted, int dOffset, int blocks)
        {
            for (int b = 0; b < blocks; b++)
            {
                var block = new byte[BlockSize];
                Buffer.BlockCopy(encrypted, eOffset + b * BlockSize, block, 0, BlockSize);
                var plain = Decryptor.TransformFinalBlock(block, 0, BlockSize);
                for (int i = 0; i < BlockSize; i++)
                    decrypted[dOffset + b * BlockSize + i] = (byte)(plain[i] ^ Chain[i]);
                Chain = block;
            }
        }

        private string Url(string request)
        {
            return Configuration.UpdateServiceUrl(Settings) + "Crypto/" + request;
        }

        /// <summary>
        /// The values of the exchange so far, as the service's form fields.
        /// </summary>
        private string Exchange(string more)
        {
            return string.Format(CultureInfo.InvariantCulture, "tunerid={0}&interim={1}&seedhi={2}&seedlo={3}{4}",
                TunerId, Interim, SeedHigh, SeedLow, more);
        }
    }

    /// <summary>
    /// Makes a ServiceCrypt over the program's cloud session and settings.
    /// </summary>
    [IOCBinder(typeof(ICipherFactory))]
    public class ServiceCryptFactory : ICipherFactory
    {
        private readonly IIxravoCloudSession CloudSession;
        private readonly IApplicationSettingsReader Settings;

        [IOCConstructor]
        public ServiceCryptFactory(IIxravoCloudSession cloudSession, IApplicationSettingsReader settings)
        {
            CloudSession = cloudSession;
            Settings = settings;
        }

        public void New(Action<ICipher> callback, params object[] arguments)
        {
            callback(new ServiceCrypt(CloudSession, Settings));
        }
    }
}
