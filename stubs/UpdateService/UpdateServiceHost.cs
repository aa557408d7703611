// Stand-in for the update web service: HTTP on loopback (HttpListener). It serves what the
// program's cipher (ICipher, as ServiceCrypto.ServiceCrypt) asks of it, here, and the update
// endpoints (Update/CheckForUpdates, Update/RecoverFromBootloader, ...), specified and kept in
// UpdateEndpoints.cs. It holds a catalogue of tuner id -> per-tuner secret, the same
// secret as the simulated tuner (stubs/TunerSimulator) holds, so a key exchange passes only when
// they agree. Tests start it in-process:
//     var service = new UpdateServiceHost(new Dictionary<ushort, string> { { 0x1180, "secret" } });
//     service.Start();        // a free loopback port; service.BaseUrl is "http://127.0.0.1:<port>/"
//     ... service.Stop();
//
// SERVICE API. Every call is an HTTP POST to the base URL (the setting
// DeviceProgrammer_UpdateServiceUrl, which ends with "/") plus the path. Request bodies are
// URL-encoded forms (IxravoCloudSessionMimes.URLENCODED), numbers in decimal; GetKeys has an empty
// body. Replies are text/plain, UTF-8. A failure answers 400 (a field missing or out of range),
// 404 (a tuner id not in the catalogue, or an unknown path) or 405 (not a POST), with the reason
// as text; IxravoCloudSession hands it to the callback as a WebException.
//   Crypto/GetKeys              body: (empty)
//       reply: the interim key I, a random decimal number 1..65535        (NumberResult)
//   Crypto/CalcComKey           body: tunerid, interim, seedhi, seedlo
//       reply: ComKey, a decimal number 1..65535                          (NumberResult)
//   Crypto/SenderEncryptionKey  body: tunerid, interim, seedhi, seedlo, rinterim
//       reply: the 32 bytes of session material, Base64URL                (Bytes)
//   Crypto/SecureRead           body: readid, tunerid, interim, seedhi, seedlo, rinterim
//       reply: 8 bytes, Base64URL                                         (Bytes)
// The service keeps no session; the client keeps the values of its exchange and sends them:
//   GetKeys gives I; the PC sends 'QQQ' I and the tuner answers the seed S and RInterim R;
//   CalcComKey(seedhi = S >> 8, seedlo = S & 0xFF, tunerid) gives the ComKey sent with 'K';
//   SenderEncryptionKey(R) gives the session material; from then on Encrypt, Decrypt and
//   Synchronize are local, and SecureRead sends all the values again.
//
// KEY DERIVATION. HMAC-SHA256 keyed with the UTF-8 bytes of the tuner's secret; BE16 is a 16-bit
// big-endian value, || joins bytes.
//   ComKey   = BE16 of the first 2 bytes of HMAC(ASCII "ComKey" || BE16 tunerid || BE16 I || BE16 S);
//              0 becomes 1.
//   material = HMAC(ASCII "Session" || BE16 tunerid || BE16 I || BE16 S || BE16 R), 32 bytes:
//              the key is bytes 0..23, the IV bytes 24..31.
//
// SESSION CIPHER (ICipher.Encrypt, Decrypt, Synchronize). TripleDES (System.Security.Cryptography,
// three-key, the 24-byte key above), ECB with PaddingMode.None on one 8-byte block at a time,
// chained by hand as CBC through one 8-byte register C that Encrypt and Decrypt share:
//   Synchronize():              C = IV (C is also IV when the material arrives)
//   Encrypt, each plain block P:      X = E(P xor C); output X; C = X
//   Decrypt, each encrypted block X:  P = D(X) xor C; output P; C = X
// The PC calls Synchronize before each transfer's local Encrypt or Decrypt (after the ack of 'V',
// or before encrypting what it will write); the tuner restarts its chain (C = IV) at the start of
// each transfer: 'V', 'R', 'W', 'MP', 'MG' and 'F'. EEPROM and file data travel encrypted.
// SecureRead(readid) is the encryption, from C = IV and apart from the client's C, of the block
//   BE16 readid || BE16 S || BE16 R || BE16 tunerid.
// The tuner takes SecureRead(64) with 'F' (enter the bootloader): it restarts its chain, decrypts
// the 8 bytes and accepts them only when they are that block of its session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using TunerSimulator;

namespace UpdateService
{
    public partial class UpdateServiceHost : IDisposable
    {
        /// <summary>A request the service refuses, with its HTTP status.</summary>
        private class Refusal : Exception
        {
            public readonly HttpStatusCode Status;
            public Refusal(HttpStatusCode status, string reason) : base(reason) { Status = status; }
        }

        private readonly IDictionary<ushort, string> secrets;
        private readonly Dictionary<string, Func<IDictionary<string, string>, string>> endpoints;
        private readonly Random random = new Random();
        private HttpListener listener;
        private Thread listenThread;

        /// <param name="secrets">The catalogue: tuner id -> per-tuner secret.</param>
        public UpdateServiceHost(IDictionary<ushort, string> secrets)
        {
            this.secrets = new Dictionary<ushort, string>(secrets);
            Log = TextWriter.Null;
            endpoints = new Dictionary<string, Func<IDictionary<string, string>, string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Crypto/GetKeys", form => Interim().ToString() },
                { "Crypto/CalcComKey", form => SessionCipher.ComKey(Secret(form), Field(form, "tunerid"), Field(form, "interim"), Seed(form)).ToString() },
                { "Crypto/SenderEncryptionKey", form => BinaryHelper.Base64URLEncode(Material(form)) },
                { "Crypto/SecureRead", SecureRead },
            };
            AddUpdateEndpoints();
        }

        public TextWriter Log { get; set; }

        public int Port { get; private set; }

        /// <summary>The value for DeviceProgrammer_UpdateServiceUrl.</summary>
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>Listens on the given port, or on a free one.</summary>
        public void Start(int port = 0)
        {
            if (listener != null)
                throw new InvalidOperationException("The service is already started");
            for (int attempt = 0; ; attempt++)
            {
                Port = port != 0 ? port : FreePort();
                var l = new HttpListener();
                l.Prefixes.Add(BaseUrl);
                try
                {
                    l.Start();
                    listener = l;
                    break;
                }
                catch (Exception)
                {
                    l.Close();
                    if (port != 0 || attempt == 4)
                        throw;
                }
            }
            var started = listener;
            listenThread = new Thread(() => Listen(started)) { IsBackground = true, Name = "Update service" };
            listenThread.Start();
            Note("listening at {0}", BaseUrl);
        }

        public void Stop()
        {
            if (listener == null)
                return;
            listener.Close();
            listener = null;
            listenThread.Join(2000);
            Note("stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        private void Listen(HttpListener from)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = from.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var status = HttpStatusCode.OK;
            string reply;
            try
            {
                Func<IDictionary<string, string>, string> endpoint;
                if (context.Request.HttpMethod != "POST")
                    throw new Refusal(HttpStatusCode.MethodNotAllowed, "POST only");
                if (!endpoints.TryGetValue(path, out endpoint))
                    throw new Refusal(HttpStatusCode.NotFound, "No such endpoint: " + path);
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                reply = endpoint(ParseForm(body));
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                reply = refusal.Message;
            }
            catch (Exception error)
            {
                status = HttpStatusCode.InternalServerError;
                reply = error.Message;
            }
            Note("{0} -> {1} {2}", path, (int)status, reply);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private int Interim()
        {
            lock (random)
                return random.Next(1, 0x10000);
        }

        private string SecureRead(IDictionary<string, string> form)
        {
            var cipher = new SessionCipher(Material(form));
            var block = SessionCipher.SecureReadBlock(Field(form, "readid"), Field(form, "tunerid"), Seed(form), Field(form, "rinterim"));
            cipher.Encrypt(block, 0, block, 0, 1);
            return BinaryHelper.Base64URLEncode(block);
        }

        private byte[] Material(IDictionary<string, string> form)
        {
            return SessionCipher.SessionMaterial(Secret(form), Field(form, "tunerid"), Field(form, "interim"), Seed(form), Field(form, "rinterim"));
        }

        private string Secret(IDictionary<string, string> form)
        {
            string secret;
            var tunerId = Field(form, "tunerid");
            if (!secrets.TryGetValue(tunerId, out secret))
                throw new Refusal(HttpStatusCode.NotFound, "Unknown tuner id " + tunerId);
            return secret;
        }

        private static ushort Seed(IDictionary<string, string> form)
        {
            int high = Field(form, "seedhi"), low = Field(form, "seedlo");
            if (high > 0xFF || low > 0xFF)
                throw new Refusal(HttpStatusCode.BadRequest, "seedhi and seedlo are bytes");
            return (ushort)(high << 8 | low);
        }

        private static ushort Field(IDictionary<string, string> form, string name)
        {
            string text;
            ushort value;
            if (!form.TryGetValue(name, out text) || !ushort.TryParse(text, out value))
                throw new Refusal(HttpStatusCode.BadRequest, "Field " + name + " is missing or not a number 0..65535");
            return value;
        }

        private static IDictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                form[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : "";
            }
            return form;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' ')).Trim();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Note(string format, params object[] args)
        {
            var log = Log;
            if (log != null)
                lock (log)
                    log.WriteLine("[update service] " + string.Format(format, args));
        }
    }
}
