using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Syvara.PcRemote
{
    /// <summary>
    /// The phone protocol: each message is one JSON object in UTF-8, sent as a 4-byte big-endian
    /// byte length followed by those bytes. Anything malformed is an InvalidDataException.
    /// </summary>
    internal static class Wire
    {
        public static Dictionary<string, object> Read(Stream stream, int max)
        {
            byte[] head = Exactly(stream, 4);
            int length = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
            // A length with the top bit set comes out negative, so it is refused here too.
            if (length <= 0 || length > max) throw new InvalidDataException("Message length " + length + " is out of range.");
            byte[] body = Exactly(stream, length);
            try
            {
                string json = new UTF8Encoding(false, true).GetString(body);
                var message = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
                if (message == null) throw new InvalidDataException("The message is not a JSON object.");
                return message;
            }
            catch (ArgumentException error) { throw new InvalidDataException("The message is not valid UTF-8 JSON.", error); }
            catch (InvalidOperationException error) { throw new InvalidDataException("The message is not valid JSON.", error); }
        }

        private static byte[] Exactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0) throw new EndOfStreamException();
                done += read;
            }
            return buffer;
        }

        public static void Write(Stream stream, Dictionary<string, object> message)
        {
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(message));
            byte[] frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24); frame[1] = (byte)(body.Length >> 16); frame[2] = (byte)(body.Length >> 8); frame[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        public static Dictionary<string, object> Message(string type)
        {
            return new Dictionary<string, object> { { "v", 2 }, { "type", type } };
        }

        public static string Text(Dictionary<string, object> message, string key, int max)
        {
            object value;
            string text = message.TryGetValue(key, out value) ? value as string : null;
            if (text == null || text.Length > max) throw new InvalidDataException("\"" + key + "\" must be text of at most " + max + " characters.");
            return text;
        }

        public static int Number(Dictionary<string, object> message, string key, int min, int max)
        {
            object value;
            // JavaScriptSerializer gives int or long for whole numbers and decimal for the rest.
            if (!message.TryGetValue(key, out value) || !(value is int || value is long) || Convert.ToInt64(value) < min || Convert.ToInt64(value) > max)
                throw new InvalidDataException("\"" + key + "\" must be a whole number from " + min + " to " + max + ".");
            return Convert.ToInt32(value);
        }

        /// <summary>Drops control characters but line breaks, which become "\n", and trims the ends.</summary>
        public static string CleanCaption(string text)
        {
            StringBuilder clean = new StringBuilder(text.Length);
            foreach (char c in text.Replace("\r\n", "\n").Replace('\r', '\n'))
                if (c == '\n' || !char.IsControl(c)) clean.Append(c);
            return clean.ToString().Trim();
        }

        public static string Hex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        /// <summary>IPv4 loopback and the private ranges 10/8, 172.16/12 and 192.168/16; nothing else.</summary>
        public static bool PrivateAddress(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] == 127 || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }
    }

    /// <summary>
    /// The pairing key: 32 random bytes as URL-safe base64 without padding. It is current while
    /// unused and under 10 minutes old, and Consume accepts it once.
    /// </summary>
    internal sealed class PairingLease
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
        private readonly object gate = new object();
        private string key = "";
        private DateTime issued;

        public PairingLease() { Rotate(); }

        public string Current
        {
            get { lock (gate) return DateTime.UtcNow - issued < Lifetime ? key : ""; }
        }

        public bool Consume(string candidate)
        {
            lock (gate)
            {
                string valid = Current;
                if (valid.Length == 0 || candidate == null || candidate.Length != valid.Length) return false;
                // Every character is compared, so the time taken does not tell how much matched.
                int difference = 0;
                for (int i = 0; i < valid.Length; i++) difference |= valid[i] ^ candidate[i];
                if (difference != 0) return false;
                key = "";
                return true;
            }
        }

        public void Rotate()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            lock (gate)
            {
                key = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                issued = DateTime.UtcNow;
            }
        }
    }
}
