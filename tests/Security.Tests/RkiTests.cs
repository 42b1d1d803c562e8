/*
 * Runs the key injection calls of API against a reader whose type and serial come from a data file
 * written for each test, and checks the result flag, the returned key block and the log text. Use
 * writes that file, connects, and returns the protocol that the later calls take. rkmsBB, log and
 * url are instance fields passed by ref to every call, so each test starts with them empty and
 * successive calls in one test overwrite them. AnswerOnce swaps the process-wide default web proxy
 * for a one-shot local listener for the length of one call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using IDTechSDK;
using RKIWeb;
using Xunit;

namespace Security.Tests
{
    /// <summary>Jobs 11-12: PKI and manufacturing key injection through API, against the key server
    /// stand-in (reached through http_proxy, as run-tests.sh starts it) and the reader stand-in.</summary>
    public class RkiTests
    {
        const DEVICE_PROTOCOL_Types IDG = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, NGA = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA;
        /// <summary>
        /// These are read from the certs folder beside the test assembly once, before the class is
        /// first used; NoCek is an empty array passed where a CEK certificate would go.
        /// </summary>
        static readonly byte[] TestCsk = Cert("csk-test.der"), ProdCsk = Cert("csk-prod.der"), Cek = Cert("cek-test.der"), NoCek = new byte[0];
        string rkmsBB = "", log = "", url = "";

        internal static byte[] Cert(string name)
        {
            return File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "certs", name));
        }

        /// <summary>Connects a reader of this type and serial number; returns its protocol.</summary>
        internal static DEVICE_PROTOCOL_Types Use(string type, string serial, string extra = "")
        {
            Reader.Use("device_type=" + type + "\nserial=" + serial + "\n" + extra);
            // The protocol reported after connecting is what the tests hand back to each API call.
            return IDT_Device.getProtocolType();
        }

        void Loaded(bool ok)
        {
            Assert.True(ok, log);
            // A loaded key block in rkmsBB must be 64 characters long.
            Assert.Equal(64, rkmsBB.Length);
            Assert.Contains("Command 610D Passed.", log);
            // Clearing the log makes the next call's checks see only that call's output.
            log = "";
        }

        [Theory]
        [InlineData("KIOSK_III", "KIII0012345")]
        [InlineData("SPECTRUM_PRO", "SPRO0001")]
        [InlineData("AUGUSTAS", "AUGS0001")]
        public void PkiInjectionLoadsTheKey(string type, string serial)
        {
            var protocol = Use(type, serial);
            Loaded(API.ProcessRKIPKI(protocol, serial, TestCsk, ref rkmsBB, ref log));
            Loaded(API.ProcessRKIPKI2(protocol, serial, ProdCsk, Cek, ref rkmsBB, ref log));
            Loaded(API.ProcessRKIPKI2(protocol, serial, TestCsk, NoCek, ref rkmsBB, ref log));
            Loaded(API.ProcessRKIPKI2_URL(protocol, serial, ProdCsk, Cek, ref rkmsBB, ref log, ref url));
            // The returned URL is checked only for IDG readers.
            if (protocol == IDG) Assert.Equal("https://keys.keyhost-a.example/RKIService/api/RKI", url);
        }

        [Theory]
        [InlineData("KIOSK_III", "KIII0012345")]
        [InlineData("SPECTRUM_PRO", "SPRO0001")]
        [InlineData("AUGUSTAS", "AUGS0001")]
        public void ManufacturingInjectionLoadsTheKey(string type, string serial)
        {
            var protocol = Use(type, serial);
            Loaded(API.ProcessRKIMFG(protocol, serial, TestCsk, ref rkmsBB, ref log));
            Loaded(API.ProcessRKIMFG_URL(protocol, serial, ProdCsk, ref rkmsBB, ref log, ref url));
            Loaded(API.ProcessRKIMFG2(protocol, serial, TestCsk, Cek, ref rkmsBB, ref log));
            Loaded(API.ProcessRKIMFG2(protocol, serial, ProdCsk, NoCek, ref rkmsBB, ref log));
            Loaded(API.ProcessRKIMFG2_URL(protocol, serial, ProdCsk, Cek, ref rkmsBB, ref log, ref url));
            API.ProcessRKIMFG2_URL(protocol, serial, TestCsk, NoCek, ref rkmsBB, ref log, ref url);
            if (protocol == IDG) Assert.Contains("Server message: TEST MANUFACTURING KEY LOAD FOR KIII0012345", log);
            Loaded(true);
        }

        [Fact]
        public void UnregisteredSerialFailsWithTheServersMessage()
        {
            Use("KIOSK_III", "KIII0099999");
            Assert.False(API.ProcessRKIPKI(IDG, "KIII0099999", TestCsk, ref rkmsBB, ref log));
            Assert.Contains("Serial number is not registered", log);
            Use("SPECTRUM_PRO", "SPRO0099");
            Assert.False(API.ProcessRKIMFG2(NGA, "SPRO0099", TestCsk, Cek, ref rkmsBB, ref log));
            Assert.Contains("Serial number is not registered", log);
        }

        [Fact]
        public void ServerRefusesAKeyTheReaderDidNotVerify()
        {
            Use("KIOSK_III", "KIII0012345", "key_fault=verify\n");
            Assert.False(API.ProcessRKIPKI(IDG, "KIII0012345", TestCsk, ref rkmsBB, ref log));
            Assert.Contains("Key verification failed for KIII0012345", log);
            // rkmsBB is still its initial empty string because no earlier call in this test set
            // it.
            Assert.Equal("", rkmsBB);
        }

        [Fact]
        public void NgaKeyLoadNotConfirmedIsLoggedAsFailed()
        {
            Use("SPECTRUM_PRO", "SPRO0001", "key_fault=load\n");
            Assert.False(API.ProcessRKIPKI(NGA, "SPRO0001", TestCsk, ref rkmsBB, ref log));
            Assert.Contains("ERROR: Key load was not confirmed.", log);
            Assert.DoesNotContain("Command 6107 Passed.", log);
        }

        [Fact]
        public void ShortErrorBodyFromTheServerFailsTheInjection()
        {
            Use("SPECTRUM_PRO", "SPRO0001");
            // The assertion runs inside the call, while the local proxy is in place.
            AnswerOnce("503 Service Unavailable", "Busy", () => Assert.False(API.ProcessRKIMFG2(NGA, "SPRO0001", TestCsk, Cek, ref rkmsBB, ref log)));
            Assert.EndsWith("Busy", log);
        }

        /// <summary>Makes the call through a proxy and key host of the test's own, with the key server stand-in's
        /// certificate, that answers one request with this status and body.</summary>
        internal static void AnswerOnce(string status, string body, Action call)
        {
            // Port 0 lets the system pick a free port, which is read back after Start to build the
            // proxy address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/KeyServer/certs/server.p12"), "keyserver");
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var tls = new SslStream(client.GetStream()))
                {
                    // The listener stops after one connection, so it accepts no further requests.
                    listener.Stop();
                    var connect = new StringBuilder();
                    while (!connect.ToString().EndsWith("\r\n\r\n")) connect.Append((char)client.GetStream().ReadByte());
                    byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    client.GetStream().Write(established, 0, established.Length);
                    tls.AuthenticateAsServer(certificate);
                    var request = new StreamReader(tls);
                    int length = 0;
                    // Header lines are read until the blank line. The length comes from the text
                    // after the 15-character prefix; for "Content-Length: 120", " 120" parses to
                    // 120.
                    for (string line = request.ReadLine(); line != ""; line = request.ReadLine())
                        if (line.StartsWith("Content-Length:")) length = int.Parse(line.Substring(15));
                    // The request body is read and discarded before the answer is sent.
                    request.Read(new char[length], 0, length);
                    // Because the body is ASCII, body.Length equals its byte count; for "Busy",
                    // Content-Length is 4.
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    tls.Write(answer, 0, answer.Length);
                }
            }) { IsBackground = true }.Start();
            // The previous proxy is restored in finally, even when the call or its assertion
            // throws.
            IWebProxy keyServer = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                call();
            }
            finally
            {
                WebRequest.DefaultWebProxy = keyServer;
            }
        }

        [Fact]
        public void UndefinedProtocolTypeIsReported()
        {
            Assert.False(API.ProcessRKIPKI2(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN, "X", TestCsk, Cek, ref rkmsBB, ref log));
            // The whole log must equal this message, since log starts empty in a fresh test
            // instance.
            Assert.Equal("Device type could not be defined for RKI. Check device type using getDeviceType()", log);
        }
    }
}
