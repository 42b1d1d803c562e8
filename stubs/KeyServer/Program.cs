// Key server stand-in: a plain stand-in for the remote key server (which commands the reader), not
// the real service. It listens on 127.0.0.1 as an HTTP proxy (http_proxy=http://127.0.0.1:<port>),
// accepts CONNECT for the key hosts and serves TLS there with its own certificate (certs/server.p12,
// made by make-certs.sh). It answers each key exchange from its registry data file (registry.txt beside
// it, or the file KEYSERVER_REGISTRY names), computing each reply from the request, and shapes each
// reply so that the calling function's own offsets take out exactly the data it sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace KeyServer
{
    class Program
    {
        static X509Certificate2 certificate;
        static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        class Session { public string slot, key, random, ksid = ""; }

        class Reply
        {
            public int status = 200;
            public string body;
            public static Reply Error(string message, int status = 400) { return new Reply { status = status, body = "{\"Message\":\"" + message + "\"}\n" }; }
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8888;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            certificate = new X509Certificate2(Path.Combine(dir, "certs", "server.p12"), "keyserver");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Key server stand-in: proxy on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream net = client.GetStream())
            {
                try
                {
                    string[] connect = ReadLine(net).Split(' ');
                    while (ReadLine(net) != "") { }
                    if (connect[0] != "CONNECT" || !connect[1].Split(':')[0].EndsWith(".example"))
                    {
                        Write(net, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n");
                        return;
                    }
                    Write(net, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(net))
                    {
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        string[] request = ReadLine(tls).Split(' ');
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (string line = ReadLine(tls); line != ""; line = ReadLine(tls))
                            headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                        string length;
                        byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                        for (int read = 0; read < body.Length;)
                            read += tls.Read(body, read, body.Length - read);
                        Reply reply = Handle(headers["Host"].Split(':')[0].ToLowerInvariant(), request[1], Encoding.UTF8.GetString(body));
                        byte[] answer = Encoding.UTF8.GetBytes(reply.body);
                        Write(tls, "HTTP/1.1 " + reply.status + (reply.status == 200 ? " OK" : " Error") +
                            "\r\nContent-Type: application/json\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                        tls.Write(answer, 0, answer.Length);
                        tls.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Key server stand-in: " + ex);
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
                if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>The registry: "serial SN FAMILY SLOT" and "user NAME KEY..." lines.</summary>
        static List<string[]> Registry(string kind)
        {
            string path = Environment.GetEnvironmentVariable("KEYSERVER_REGISTRY");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry.txt");
            return File.ReadAllLines(path).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length > 2 && f[0] == kind).ToList();
        }

        static string Field(string body, string name)
        {
            int at = body.IndexOf("\"" + name + "\":\"");
            if (at < 0) return null;
            at += name.Length + 4;
            int end = body.IndexOf('"', at);
            return end < 0 ? body.Substring(at) : body.Substring(at, end - at);
        }

        static Reply Handle(string host, string path, string body)
        {
            string user = Field(body, "username");
            if (user != null)
            {
                string[] keys = Registry("user").FirstOrDefault(f => f[1] == user);
                if (keys == null) return Reply.Error("User " + user + " has no custom keys", 404);
                return new Reply { body = "{\"Username\":\"" + user + "\",\"Keys\":\"" + string.Join(",", keys.Skip(2)) + "\"}" };
            }
            string ft = Field(body, "FT"), rest = Field(body, "SN") ?? "";
            string[] device = Registry("serial").Where(f => rest.StartsWith(f[1])).OrderByDescending(f => f[1].Length).FirstOrDefault();
            if (device == null)
                return Reply.Error("Serial number is not registered for RKI");
            string serial = device[1], family = device[2], slot = device[3], data = rest.Substring(serial.Length);
            bool mfg = host == "www.keyhost-d.example" || host == "keys.keyhost-c.example", cale = path.EndsWith("/cale");
            bool symmetric = host == "rki.keyhost-a.example", legacy = host == "keyhost-a.example", pki = !symmetric && !legacy;
            bool raw = family == "NGA" && pki && !cale;
            // Each caller reads the data from its own offset after the 13-character head and leaves
            // this many characters at the end.
            int tail = cale ? 2 : raw ? 10 : symmetric ? (ft == "3" ? 4 : 3) : legacy ? (ft == "5" && family == "SECUREMAG" ? 3 : 2) : 3;
            lock (sessions)
            {
                Session session;
                sessions.TryGetValue(serial, out session);
                switch (ft)
                {
                    case "3":
                        session = sessions[serial] = new Session { slot = slot };
                        if (!pki)
                        {
                            if (data.Length < 16) return Reply.Error("No random data from device " + serial);
                            session.random = data.Substring(0, 16);
                            session.ksid = data.Substring(16);
                            return Send("SEND", "10" + KeyMath.Hash("HOST" + serial + data, 16), tail);
                        }
                        string hostData = KeyMath.Hash("HOST" + data + Field(body, "CEK"), 16), message = "";
                        if (mfg && family == "IDG")
                        {
                            message = (host.Contains("keyhost-d") ? "Test" : "Production") + " manufacturing key load for " + serial;
                            message = message.Length.ToString("D4") + message;
                        }
                        return Send("SEND" + message + "\",\"K\":\"" + slot, (raw ? "FFFC" : "") + hostData, tail);
                    case "5":
                        if (session == null) return Reply.Error("No key session for " + serial);
                        if (data != KeyMath.Request(serial, pki ? session.slot : session.random))
                            return Reply.Error("Key request does not match device " + serial);
                        session.key = KeyMath.Hash("KEY" + serial + data + session.ksid, 16);
                        return Send("SEND11" + (pki ? "," + session.slot : ""), (raw ? "FFFE" : "") + session.key, tail);
                    case "7":
                        if (session == null || session.key == null) return Reply.Error("No key loaded for " + serial);
                        sessions.Remove(serial);
                        if (data != KeyMath.Check(session.key))
                            return Reply.Error("Key verification failed for " + serial);
                        return new Reply { body = "{\"Message\":\"PASS\",\"KBB\":\"" + KeyMath.Hash(serial + session.key, 32) + "\"}\r\n" };
                }
            }
            return Reply.Error("Unknown function " + ft);
        }

        /// <summary>A reply whose head and data the caller cuts out; the tail's characters (after the client
        /// drops the quotes) are a closing brace and line feeds.</summary>
        static Reply Send(string head, string data, int tail)
        {
            return new Reply { body = "{\"Message\":\"" + head + data + "\"}" + new string('\n', tail - 1) };
        }
    }
}
