using IDTechSDK;
using RKIWeb;
using Xunit;

namespace Security.Tests
{
    /// <summary>Jobs 10, 13-16: custom keys, CALE, symmetric and legacy key injection through API.</summary>
    public class LegacyRkiTests
    {
        /// <summary>
        /// The same certificate files that RkiTests reads from the output's certs folder.
        /// </summary>
        static readonly byte[] TestCsk = RkiTests.Cert("csk-test.der"), Cek = RkiTests.Cert("cek-test.der");
        /// <summary>
        /// xUnit builds a new instance for each test, so these ref outputs start empty in every
        /// test.
        /// </summary>
        string rkmsBB = "", log = "", text = "";

        [Fact]
        public void CustomKeysComeForAKnownUserOnly()
        {
            Assert.True(API.GetCustomKeys(true, false, "alice", ref text));
            Assert.Equal("{USERNAME:ALICE,KEYS:4B4559303031,4B4559303032}", text);
            Assert.False(API.GetCustomKeys(false, true, "mallory", ref text));
            Assert.Contains("User mallory has no custom keys", text);
        }

        [Fact]
        public void CaleInjectionLoadsTheKey()
        {
            RkiTests.Use("KIOSK_III", "KIII0012345");
            Assert.True(API.ProcessRKICALE(true, "KIII0012345", TestCsk, ref rkmsBB, ref log), log);
            // A loaded key leaves a 64-character rkmsBB.
            Assert.Equal(64, rkmsBB.Length);
            Assert.True(API.ProcessRKICALE2(false, "KIII0012345", TestCsk, Cek, ref rkmsBB, ref log), log);
            // An empty CEK is accepted as well.
            Assert.True(API.ProcessRKICALE2(true, "KIII0012345", TestCsk, new byte[0], ref rkmsBB, ref log), log);
            Assert.Equal(64, rkmsBB.Length);
        }

        [Fact]
        public void SymmetricInjectionLoadsTheKeyWithOrWithoutKsid()
        {
            RkiTests.Use("SPECTRUM_PRO", "SPRO0001");
            Assert.True(API.ProcessRKISYM(true, "SPRO0001", "", ref log), log);
            Assert.Contains("Key Loading with RKI was Complete", log);
            // Both an empty KSID and a given one must load.
            Assert.True(API.ProcessRKISYM(false, "SPRO0001", "4B534944", ref log), log);
            Assert.True(API.ProcessRKISYM_NGA(true, "SPRO0001", "", ref log), log);
            Assert.True(API.ProcessRKISYM_NGA(true, "SPRO0001", "4B534944", ref log), log);
            Assert.Contains("Key Loading with RKI was Complete", log);
        }

        [Fact]
        public void LegacyInjectionReturnsItsLastPost()
        {
            RkiTests.Use("VP300", "VP300001");
            Assert.True(API.ProcessRKI_Legacy(true, "VP300001", ref log), log);
            Assert.Contains("Key Loading with RKI was Complete", log);
            // The reader refuses the key check, so the final exchange fails and the call returns
            // false.
            RkiTests.Use("VP300", "VP300001", "key_fault=verify\n");
            Assert.False(API.ProcessRKI_Legacy(true, "VP300001", ref log), log);
        }

        [Fact]
        public void LegacyInjectionLogsTheReadersErrors()
        {
            // A KIOSK_III reader does not take the legacy commands, and the reader's refusal
            // reaches the log.
            RkiTests.Use("KIOSK_III", "VP300001");
            Assert.False(API.ProcessRKI_Legacy(true, "VP300001", ref log));
            Assert.Contains("Command Not Supported", log);
            RkiTests.Use("VP300", "VP300001", "key_fault=load\n");
            Assert.False(API.ProcessRKI_Legacy(true, "VP300001", ref log));
            Assert.Contains("Error (0x7F04-Reader: key refused", log);
        }

        [Fact]
        public void LegacySecureMagInjection()
        {
            RkiTests.Use("SECUREMAG", "SMAG0001");
            Assert.True(API.ProcessRKILegacySecureMag(true, "SMAG0001", ref log), log);
            Assert.Contains("Server Pass", log);
            // Cleared so the Contains below can match only this call's output.
            log = "";
            Assert.True(API.ProcessRKILegacySecureMags(true, "SMAG0001", "4B534944", ref log), log);
            Assert.Contains("Key Loading with RKI was Complete", log);
            // The one-off reply lacks SEND, so the exchange stops at the first response.
            RkiTests.AnswerOnce("200 OK", "{\"Message\":\"BUSY\"}", () => Assert.False(API.ProcessRKILegacySecureMag(true, "SMAG0001", ref log)));
            Assert.Contains("ERROR: Did not receive the correct response 'SEND'", log);
        }

        [Fact]
        public void EveryCallFailsWithTheServersMessageForAnUnregisteredSerial()
        {
            RkiTests.Use("SECUREMAG", "NOPE0001");
            // Substring of the server's message, so it matches each call's wording of the error.
            const string message = "Serial number is not registered";
            Assert.False(API.ProcessRKICALE(true, "NOPE0001", TestCsk, ref rkmsBB, ref log));
            Assert.Contains(message, log);
            Assert.False(API.ProcessRKICALE2(true, "NOPE0001", TestCsk, Cek, ref rkmsBB, ref log));
            Assert.Contains(message, log);
            Assert.False(API.ProcessRKISYM(true, "NOPE0001", "", ref log));
            Assert.Contains(message, log);
            Assert.False(API.ProcessRKISYM_NGA(true, "NOPE0001", "", ref log));
            Assert.Contains(message, log);
            Assert.False(API.ProcessRKI_Legacy(true, "NOPE0001", ref log));
            Assert.Contains(message, log);
            Assert.False(API.ProcessRKILegacySecureMag(true, "NOPE0001", ref log));
            Assert.Contains(message, log);
            log = "";
            Assert.False(API.ProcessRKILegacySecureMags(true, "NOPE0001", "", ref log));
            Assert.Contains(message, log);
        }
    }
}
