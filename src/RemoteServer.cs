/*
 * Runs a TLS listener on a free port of the given address, using a freshly generated self-signed
 * certificate valid for two days, and serves one paired phone at a time. The accept thread drops
 * non-private peers, caps live handlers at two and runs each connection's Serve on the thread
 * pool. Serve completes the handshake and expects a hello whose key the pairing lease accepts. It
 * then answers pull, caption, ping and close commands until the link ends. The current field,
 * guarded by gate, marks the paired client. Whenever that session ends, the pairing key rotates
 * and Changed fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace Syvara.PcRemote
{
    internal sealed class RemoteServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 cert;
        /// <summary>
        /// Guards current and pairing, and orders the authorization step against the handshake
        /// timeout.
        /// </summary>
        private readonly object gate = new object();
        private readonly PairingLease pairing = new PairingLease();
        private volatile bool stopped;
        private TcpClient current;
        /// <summary>
        /// Counts handlers that are queued or running, incremented in Accept and decremented when
        /// Serve returns.
        /// </summary>
        private int workers;
        public readonly IPAddress Address;
        public readonly int Port;
        public readonly string Fingerprint;
        public event Action<string> State;
        public event Action Changed;
        public Func<CapturedFrame> Capture;
        public Action<string, int, int, string, int> Caption;

        public RemoteServer(IPAddress address)
        {
            Address = address;
            using (RSA key = RSA.Create())
            {
                key.KeySize = 2048;
                CertificateRequest request = new CertificateRequest("CN=SYVARA PC Remote", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
                // Backdating the start by five minutes tolerates small clock differences with the
                // phone.
                X509Certificate2 selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(2));
                // Re-importing through a PFX gives a certificate with a stored private key, which
                // SslStream on Windows needs; the ephemeral key from CreateSelfSigned does not
                // work there.
                try { cert = new X509Certificate2(selfSigned.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.UserKeySet); }
                finally { selfSigned.Dispose(); }
            }

            // Hex of the SHA-256 over the DER certificate, published in PairingUri alongside the
            // key.
            using (SHA256 hash = SHA256.Create()) Fingerprint = Wire.Hex(hash.ComputeHash(cert.RawData));
            listener = new TcpListener(address, 0);
            // Port 0 lets the system pick a free port; the backlog of 2 matches the handler cap.
            listener.Start(2);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread thread = new Thread(Accept) { IsBackground = true, Name = "SYVARA PC listener" };
            thread.Start();
        }

        public string PairingUri
        {
            get
            {
                string key = pairing.Current;
                // No current key yields an empty URI instead of a link.
                return key.Length == 0 ? "" : "onipc://" + Address + ":" + Port + "/v2?key=" + key + "&cert=" + Fingerprint;
            }
        }

        public bool Connected { get { lock (gate) return current != null; } }

        public bool CertificateRenewalRequired
        {
            // Renewal is due one hour before expiry, about 47 hours after creation.
            get { return DateTime.UtcNow >= cert.NotAfter.ToUniversalTime().AddHours(-1); }
        }

        private void Status(string value) { if (State != null) State(value); }
        private void Notify() { if (Changed != null) Changed(); }

        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client = null;
                try
                {
                    client = listener.AcceptTcpClient();
                    if (!Wire.PrivateAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address))
                    { client.Close(); continue; }
                    // A third concurrent connection raises the count to 3, so it is closed and the
                    // count restored.
                    if (Interlocked.Increment(ref workers) > 2)
                    { client.Close(); Interlocked.Decrement(ref workers); continue; }
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { Serve(client); }
                        finally { Interlocked.Decrement(ref workers); }
                    });
                }
                catch (SocketException error)
                {
                    // A peer that resets while it is being accepted ends only its own connection.
                    if (client != null) { client.Close(); continue; }
                    // Resets and aborts during accept are skipped. Any other socket error ends the
                    // loop, reporting status only if Dispose has not begun.
                    if (error.SocketErrorCode == SocketError.ConnectionReset || error.SocketErrorCode == SocketError.ConnectionAborted) continue;
                    if (!stopped) Status("Yerel ağ bağlantısı kesildi."); break;
                }
                catch (ObjectDisposedException) { break; }
            }
        }

        private void Serve(TcpClient client)
        {
            bool authorized = false;
            // Closes a connection that has not paired within 8 s. The check runs under gate so it
            // cannot close a client that has just been authorized.
            Timer timeout = new Timer(delegate
            { lock (gate) { if (!authorized) client.Close(); } }, null, 8000, Timeout.Infinite);
            try
            {
                client.NoDelay = true;
                client.ReceiveTimeout = 6000; client.SendTimeout = 6000;
                using (SslStream stream = new SslStream(client.GetStream(), false))
                {
                    stream.ReadTimeout = 6000; stream.WriteTimeout = 6000;
                    // No client certificate, TLS 1.2 only, no revocation check.
                    stream.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    Dictionary<string, object> hello = Wire.Read(stream, 1024);
                    if (Wire.Text(hello, "type", 16) != "hello" || Wire.Number(hello, "v", 2, 2) != 2)
                        throw new InvalidDataException();
                    lock (gate)
                    {
                        // A second phone is refused while one is paired, even if its key is valid.
                        if (current != null || !pairing.Consume(Wire.Text(hello, "key", 64)))
                            throw new AuthenticationException();
                        current = client;
                        authorized = true;
                    }
                    // Disposed at once so the timer cannot close the now-paired connection.
                    timeout.Dispose();
                    Notify();
                    Status("Telefon eşleşti. Paylaşım açık değilse PAYLAŞIMI BAŞLAT'a bas; görüntü ancak o zaman telefona gider.");
                    Wire.Write(stream, Wire.Message("ready"));
                    // Once paired, a silent phone is dropped after 30 s without a command, so it
                    // must keep sending pings or pulls.
                    stream.ReadTimeout = 30000;
                    int seq = 0, lastCaption = -1;
                    DateTime lastSend = DateTime.MinValue;
                    while (!stopped)
                    {
                        Dictionary<string, object> command = Wire.Read(stream, 8192);
                        Wire.Number(command, "v", 2, 2);
                        string type = Wire.Text(command, "type", 16);
                        if (type == "pull")
                        {
                            // Throttles frames to one per 400 ms: if the last send was 150 ms ago,
                            // the thread sleeps 250 ms.
                            int wait = 400 - (int)(DateTime.UtcNow - lastSend).TotalMilliseconds;
                            if (wait > 0) Thread.Sleep(wait);
                            lastSend = DateTime.UtcNow;
                            CapturedFrame frame = Capture == null ? null : Capture();
                            Dictionary<string, object> response = Wire.Message(frame == null ? "paused" : "frame");
                            if (frame != null)
                            {
                                // The sequence number advances only for real frames, so a paused
                                // reply never moves it.
                                response["seq"] = ++seq;
                                response["jpeg"] = Convert.ToBase64String(frame.Jpeg);
                                response["fullHeight"] = frame.FullHeight;
                            }
                            Wire.Write(stream, response);
                        }
                        else if (type == "caption")
                        {
                            int value = Wire.Number(command, "seq", 1, int.MaxValue);
                            // A caption must refer to a sent frame, be newer than the last one
                            // accepted and be at most 12 frames old. With seq 20, value 8 is
                            // accepted, 7 is ignored and a repeated value is ignored. Ignored
                            // captions keep the connection open.
                            if (value <= seq && value > lastCaption && seq - value <= 12)
                            {
                                lastCaption = value;
                                string text = Wire.CleanCaption(Wire.Text(command, "text", 600));
                                int ttl = Wire.Number(command, "ttl", 1000, 12000);
                                int size = Wire.Number(command, "size", 18, 64);
                                int pos = Wire.Number(command, "position", 5, 90);
                                string color = Wire.Text(command, "color", 7);
                                // An invalid colour ends the whole connection through the catch
                                // below.
                                if (!Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")) throw new InvalidDataException();
                                if (Caption != null) Caption(text, ttl, size, color, pos);
                            }
                        }
                        else if (type == "ping") Wire.Write(stream, Wire.Message("pong"));
                        else if (type == "close") break;
                        else throw new InvalidDataException();
                    }
                }
            }
            catch (Exception error)
            {
                bool owned;
                lock (gate) { owned = object.ReferenceEquals(current, client); }
                // Reports only for a paired session that is still current and not during shutdown;
                // sessions ended by Disconnect stay quiet.
                if (authorized && owned && !stopped)
                    Status(error is IOException
                        ? "Telefon bağlantısı kesildi. Paylaşım durdu."
                        : "Bağlantı sonlandı. Yeniden eşleştirebilirsin.");
            }
            finally
            {
                timeout.Dispose();
                client.Close();
                if (authorized)
                {
                    bool changed = false;
                    lock (gate)
                    {
                        // Disconnect may already have cleared current and rotated the key, so this
                        // step runs only if the slot still holds this client.
                        if (object.ReferenceEquals(current, client))
                        { current = null; pairing.Rotate(); changed = true; }
                    }
                    if (changed) Notify();
                }
            }
        }

        public void Disconnect()
        {
            TcpClient client;
            // Clears the slot and rotates under the lock, then closes outside it. The failing read
            // in Serve then finds the slot empty and does not rotate again.
            lock (gate) { client = current; current = null; pairing.Rotate(); }
            if (client != null) client.Close();
            Notify();
        }

        public void Renew()
        {
            // A paired phone is dropped, which already rotates the key. Otherwise only the key is
            // rotated and listeners are notified.
            if (Connected) Disconnect();
            else { pairing.Rotate(); Notify(); }
        }

        public void Dispose()
        {
            // Set before stopping the listener so the resulting accept error exits quietly.
            stopped = true;
            listener.Stop();
            Disconnect();
            cert.Dispose();
        }
    }
}
