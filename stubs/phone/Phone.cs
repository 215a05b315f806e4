// Stand-in for the phone app, which is not to be had here: a command-line program that plays its
// part in a session. It takes the pairing link, connects over TLS 1.2, refuses a server whose
// certificate's SHA-256 is not the link's cert, sends hello with the key, pulls frames (saving
// each JPEG), optionally sends one caption for the last frame, pings and closes. It prints every
// reply and exits 1 on a refusal.
//   phone.exe 'onipc://HOST:PORT/v2?key=KEY&cert=HEX' [--pulls N] [--out DIR] [--caption TEXT]
//             [--ttl MS] [--size PX] [--position PERCENT] [--color #RRGGBB] [--hold MS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Syvara.PcRemote
{
    internal static class Phone
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length % 2 == 0) { Console.Error.WriteLine("usage: phone.exe LINK [--pulls N] [--out DIR] [--caption TEXT] [--ttl MS] [--size PX] [--position PERCENT] [--color #RRGGBB] [--hold MS]"); return 2; }
            var options = new Dictionary<string, string> { { "--pulls", "1" }, { "--out", "." }, { "--ttl", "4000" }, { "--size", "32" }, { "--position", "82" }, { "--color", "#FFFFFF" }, { "--hold", "0" } };
            for (int i = 1; i < args.Length; i += 2) options[args[i]] = args[i + 1];
            try
            {
                using (SslStream stream = Connect(args[0]))
                {
                    Dictionary<string, object> hello = Wire.Message("hello");
                    hello["key"] = Query(args[0], "key");
                    Wire.Write(stream, hello);
                    if (Reply(stream) != "ready") return 1;
                    int seq = 0;
                    for (int i = 0; i < int.Parse(options["--pulls"]); i++)
                    {
                        Wire.Write(stream, Wire.Message("pull"));
                        Dictionary<string, object> reply = Wire.Read(stream, int.MaxValue);
                        if (Wire.Text(reply, "type", 16) != "frame") { Console.WriteLine(Wire.Text(reply, "type", 16)); continue; }
                        seq = Wire.Number(reply, "seq", 1, int.MaxValue);
                        byte[] jpeg = Convert.FromBase64String(Wire.Text(reply, "jpeg", int.MaxValue));
                        File.WriteAllBytes(Path.Combine(options["--out"], "frame-" + seq + ".jpg"), jpeg);
                        Console.WriteLine("frame seq=" + seq + " bytes=" + jpeg.Length + " fullHeight=" + Wire.Number(reply, "fullHeight", 0, int.MaxValue));
                    }
                    if (options.ContainsKey("--caption") && seq > 0)
                    {
                        Dictionary<string, object> caption = Wire.Message("caption");
                        caption["seq"] = seq; caption["text"] = options["--caption"]; caption["ttl"] = int.Parse(options["--ttl"]);
                        caption["size"] = int.Parse(options["--size"]); caption["position"] = int.Parse(options["--position"]); caption["color"] = options["--color"];
                        Wire.Write(stream, caption);
                        Console.WriteLine("caption sent for seq=" + seq);
                    }
                    System.Threading.Thread.Sleep(int.Parse(options["--hold"]));
                    Wire.Write(stream, Wire.Message("ping"));
                    Reply(stream);
                    Wire.Write(stream, Wire.Message("close"));
                    return 0;
                }
            }
            catch (Exception error) when (error is IOException || error is AuthenticationException || error is SocketException)
            {
                Console.WriteLine("refused: " + error.Message);
                return 1;
            }
        }

        private static string Reply(SslStream stream)
        {
            string type = Wire.Text(Wire.Read(stream, 65536), "type", 16);
            Console.WriteLine(type);
            return type;
        }

        internal static string Query(string link, string name)
        {
            Match match = Regex.Match(link, "[?&]" + name + "=([^&]*)");
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>TLS 1.2 to the link's host and port, trusting only the certificate whose SHA-256 is the link's cert.</summary>
        internal static SslStream Connect(string link)
        {
            Match address = Regex.Match(link, "^onipc://([^:/]+):([0-9]+)/");
            if (!address.Success) throw new ArgumentException("not a pairing link: " + link);
            string pinned = Query(link, "cert");
            TcpClient client = new TcpClient(address.Groups[1].Value, int.Parse(address.Groups[2].Value));
            SslStream stream = new SslStream(client.GetStream(), false, delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
            {
                using (SHA256 hash = SHA256.Create()) return Wire.Hex(hash.ComputeHash(certificate.GetRawCertData())) == pinned;
            });
            stream.ReadTimeout = 15000;
            stream.AuthenticateAsClient(address.Groups[1].Value, null, SslProtocols.Tls12, false);
            return stream;
        }
    }
}
