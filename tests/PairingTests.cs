/*
 * Tests pairing, the wire format and the pairing key against a real RemoteServer on loopback.
 * PairingTests plays the phone through Probe's helpers: Pair connects with the link's certificate
 * pin and sends hello with the key, Pull and Caption send requests, and Ping ensures the server
 * has read everything sent before it. WireTests builds length-prefixed frames in memory to check
 * how Wire.Read rejects input and how Text and Number enforce field types and ranges. Caption
 * delivery depends on frame sequence numbers, so each caption seq is compared with the frames a
 * pull has already returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using Xunit;
using static Syvara.PcRemote.Tests.Probe;

namespace Syvara.PcRemote.Tests
{
    public class PairingTests : IDisposable
    {
        /// <summary>
        /// Each test gets a new server, because xUnit builds a new instance per test and Dispose
        /// shuts it down.
        /// </summary>
        readonly RemoteServer server = new RemoteServer(IPAddress.Loopback);
        readonly List<string> states = new List<string>();
        readonly string link;

        public PairingTests()
        {
            link = server.PairingUri;
            // State is raised from the server's own threads, so the list is locked both when
            // written and when read.
            server.State += text => { lock (states) states.Add(text); };
        }

        public void Dispose() { server.Dispose(); }

        [Fact]
        public void TheLinkPairsOnceAndOnePhoneAtATime()
        {
            // The key is 43 base64url characters, which is 32 bytes without padding, and the cert
            // pin is 64 lowercase hex digits.
            Assert.Matches("^onipc://127\\.0\\.0\\.1:[0-9]+/v2\\?key=[A-Za-z0-9_-]{43}&cert=[0-9a-f]{64}$", link);
            string key = Phone.Query(link, "key");
            using (SslStream phone = Pair(link))
            {
                Assert.True(server.Connected);
                // While a phone is connected the server offers no pairing link.
                Assert.Equal("", server.PairingUri);
                // A second phone with the same key gets its connection closed, which shows as an
                // IOException when reading the reply.
                using (SslStream second = Hello(link, key)) Assert.ThrowsAny<IOException>(() => Reply(second));
                Ping(phone);
                Wire.Write(phone, Wire.Message("close"));
            }
            // Once the phone closes, the server must drop the connection and publish a new link.
            Assert.True(Until(() => !server.Connected && server.PairingUri.Length > 0));
            // The key from the first link was used up by the first pairing and is refused.
            using (SslStream used = Hello(link, key)) Assert.ThrowsAny<IOException>(() => Reply(used));
            string fresh = server.PairingUri;
            using (SslStream wrong = Hello(fresh, new string('A', 43))) Assert.ThrowsAny<IOException>(() => Reply(wrong));
            // A refused key does not use up the current one.
            using (SslStream phone = Pair(fresh)) Assert.True(server.Connected);
        }

        [Fact]
        public void APullGivesPausedWithoutAFrameAndTheFrameWithOne()
        {
            using (SslStream phone = Pair(link))
            {
                // With no Capture delegate set, a pull answers "paused" instead of a frame.
                Assert.Equal("paused", Pull(phone)["type"]);
                server.Capture = () => new CapturedFrame { Jpeg = new byte[] { 1, 2, 3 }, FullHeight = 1080 };
                Dictionary<string, object> frame = Pull(phone);
                Assert.Equal("frame", frame["type"]);
                Assert.Equal(1, frame["seq"]);
                // The JPEG is sent as base64, and bytes 1, 2, 3 encode to "AQID".
                Assert.Equal("AQID", frame["jpeg"]);
                Assert.Equal(1080, frame["fullHeight"]);
            }
        }

        [Fact]
        public void ACaptionIsHandedOnForASentFrameAndDroppedWhenStale()
        {
            List<string> captions = new List<string>();
            // Each delivered caption is recorded as text|ttl|size|color|position, so one string
            // comparison checks every value that was handed on.
            server.Caption = (text, ttl, size, color, position) => captions.Add(text + "|" + ttl + "|" + size + "|" + color + "|" + position);
            server.Capture = () => new CapturedFrame { Jpeg = new byte[1], FullHeight = 1 };
            using (SslStream phone = Pair(link))
            {
                // Two pulls send frames 1 and 2, so 2 is the last frame the phone has received.
                Pull(phone); Pull(phone);
                // Seq 3 is ahead of any frame sent and is dropped.
                Caption(phone, 3, "not sent yet");
                // This caption is accepted and cleaned: trimmed, CR LF turned into LF, and the
                // bell character removed.
                Caption(phone, 2, " Merhaba\r\ndünya\u0007 ");
                // Seq 1 is older than the accepted seq 2 and is dropped.
                Caption(phone, 1, "older than the last");
                // A second caption with seq 2 is dropped as a duplicate.
                Caption(phone, 2, "the same again");
                // Without this ping, the phone could be disposed before the server had read the
                // captions.
                Ping(phone);
            }
            Assert.Equal(new[] { "Merhaba\ndünya|4000|30|#A3F3B4|70" }, captions);
        }

        [Fact]
        public void ABadCaptionColourEndsTheSession()
        {
            server.Capture = () => new CapturedFrame { Jpeg = new byte[1], FullHeight = 1 };
            using (SslStream phone = Pair(link))
            {
                Pull(phone);
                // A colour that is not in the #RRGGBB form ends the whole session, not just this
                // caption, so the next read fails.
                Caption(phone, 1, "Merhaba", "red");
                Assert.ThrowsAny<IOException>(() => Reply(phone));
            }
            Assert.True(Until(() => !server.Connected));
            // The state text after a dropped session is the exact message the window shows.
            lock (states) Assert.Contains("Bağlantı sonlandı. Yeniden eşleştirebilirsin.", states);
        }

        [Fact]
        public void TheKeyIsSingleUseAndLastsTenMinutes()
        {
            PairingLease lease = new PairingLease();
            string key = lease.Current;
            Assert.Matches("^[A-Za-z0-9_-]{43}$", key);
            // A key that differs in one character is refused.
            Assert.False(lease.Consume(key.Substring(1) + "x"));
            Assert.False(lease.Consume(null));
            Assert.True(lease.Consume(key));
            // A key works once: after a successful Consume, the same key is refused and Current
            // becomes empty.
            Assert.False(lease.Consume(key));
            Assert.Equal("", lease.Current);
            // Rotate issues a key that differs from the one consumed.
            lease.Rotate();
            string next = lease.Current;
            Assert.NotEqual(key, next);
            // Setting the private issue time ten minutes back makes the key count as expired, so
            // Current is empty and Consume fails.
            Set(lease, "issued", DateTime.UtcNow.AddMinutes(-10));
            Assert.Equal("", lease.Current);
            Assert.False(lease.Consume(next));
        }
    }

    public class WireTests
    {
        /// <summary>
        /// Writes a 4-byte big-endian length header and then the body. The length can differ from
        /// the body's size, to test a header that promises more bytes than follow.
        /// </summary>
        static MemoryStream Framed(byte[] body, int length)
        {
            MemoryStream stream = new MemoryStream();
            // For example, length 15 is written as 0, 0, 0, 15.
            stream.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Position = 0;
            return stream;
        }

        static MemoryStream Framed(string json) { byte[] body = System.Text.Encoding.UTF8.GetBytes(json); return Framed(body, body.Length); }

        [Fact]
        public void ReadRefusesWhatIsNotOneFramedJsonObject()
        {
            // An empty body is refused, not read as an empty object.
            Assert.Throws<InvalidDataException>(() => Wire.Read(Framed(new byte[0], 0), 100));
            // {"type":"ping"} is 15 bytes, so a limit of 10 rejects it, while the last line shows
            // that a limit of exactly 15 is accepted.
            Assert.Throws<InvalidDataException>(() => Wire.Read(Framed("{\"type\":\"ping\"}"), 10));
            // A 0xFF byte is not valid UTF-8.
            Assert.Throws<InvalidDataException>(() => Wire.Read(Framed(new byte[] { 0x7B, 0xFF, 0x7D }, 3), 100));
            // A JSON array is valid JSON but not an object, so it is refused.
            Assert.Throws<InvalidDataException>(() => Wire.Read(Framed("[1,2]"), 100));
            Assert.Throws<InvalidDataException>(() => Wire.Read(Framed("{nope"), 100));
            // The header promises 2 bytes but only 1 follows, so the stream ends early.
            Assert.Throws<EndOfStreamException>(() => Wire.Read(Framed(new byte[] { 0x7B }, 2), 100));
            Assert.Equal("ping", Wire.Read(Framed("{\"type\":\"ping\"}"), 15)["type"]);
        }

        [Fact]
        public void WriteHasNoSizeLimitOfItsOwn()
        {
            Dictionary<string, object> frame = Wire.Message("frame");
            frame["jpeg"] = new string('A', 3000000);
            MemoryStream stream = new MemoryStream();
            Wire.Write(stream, frame);
            stream.Position = 0;
            Dictionary<string, object> read = Wire.Read(stream, int.MaxValue);
            // Wire.Message stamps every message with version 2.
            Assert.Equal(2, read["v"]);
            // A 3,000,000-character field survives a write and a read when the read limit is
            // int.MaxValue.
            Assert.Equal(3000000, Wire.Text(read, "jpeg", int.MaxValue).Length);
        }

        [Fact]
        public void FieldsMustHaveTheirTypeAndRange()
        {
            Dictionary<string, object> message = Wire.Read(Framed("{\"text\":\"abc\",\"n\":5,\"big\":9999999999,\"half\":2.5,\"quoted\":\"5\"}"), 1000);
            // Text requires a string no longer than the given maximum, so "abc" passes at 3 and
            // fails at 2.
            Assert.Equal("abc", Wire.Text(message, "text", 3));
            Assert.Throws<InvalidDataException>(() => Wire.Text(message, "text", 2));
            // A number is not accepted where text is expected.
            Assert.Throws<InvalidDataException>(() => Wire.Text(message, "n", 10));
            Assert.Throws<InvalidDataException>(() => Wire.Text(message, "missing", 10));
            // Number requires a whole JSON number inside the inclusive range. Out of range, beyond
            // int, fractional, quoted or missing values are all refused.
            Assert.Equal(5, Wire.Number(message, "n", 5, 5));
            Assert.Throws<InvalidDataException>(() => Wire.Number(message, "n", 6, 10));
            Assert.Throws<InvalidDataException>(() => Wire.Number(message, "big", 1, int.MaxValue));
            Assert.Throws<InvalidDataException>(() => Wire.Number(message, "half", 1, 10));
            Assert.Throws<InvalidDataException>(() => Wire.Number(message, "quoted", 1, 10));
            Assert.Throws<InvalidDataException>(() => Wire.Number(message, "missing", 1, 10));
        }

        [Fact]
        public void CaptionsAreCleanedAndBytesWrittenAsLowercaseHex()
        {
            // Cleaning trims the ends, turns CR LF and a lone CR into LF, and removes control
            // characters such as NUL and ESC.
            Assert.Equal("Bir\niki\nüç", Wire.CleanCaption("\t Bir\r\niki\rü\u0000ç\u001b \n"));
            Assert.Equal("", Wire.CleanCaption(" \r\n\u0007 "));
            // Each byte becomes two lowercase hex digits.
            Assert.Equal("00ff0a", Wire.Hex(new byte[] { 0, 255, 10 }));
        }

        [Fact]
        public void OnlyLoopbackAndPrivateIPv4AddressesArePrivate()
        {
            // The accepted ranges are 127/8, 10/8, 172.16/12 and 192.168/16.
            foreach (string address in new[] { "127.0.0.1", "127.9.9.9", "10.0.0.1", "10.255.255.255", "172.16.0.1", "172.31.255.255", "192.168.0.1" })
                Assert.True(Wire.PrivateAddress(IPAddress.Parse(address)), address);
            // Just outside those ranges, link-local, and every IPv6 address, even loopback, ULA
            // and IPv4-mapped private addresses, count as not private.
            foreach (string address in new[] { "172.15.255.255", "172.32.0.1", "192.169.0.1", "11.0.0.1", "169.254.1.1", "::1", "fd00::1", "::ffff:10.0.0.1" })
                Assert.False(Wire.PrivateAddress(IPAddress.Parse(address)), address);
        }
    }
}
