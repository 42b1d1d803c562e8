/*
 * Runs remote key injection for card-reader devices by passing messages between a connected device
 * and a key web service over HTTPS. The public entry points choose a sequence from the protocol
 * type, the certificate kind and manufacturing mode. The usual exchange posts a request tagged FT
 * 3, passes the server's SEND payload to the device, posts the device reply as FT 5 and expects
 * SEND11. It then loads the returned data into the device, posts the verification reply as FT 7
 * and expects PASS. Each step consumes the previous reply, so the order is fixed, and results come
 * back through ref strings.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using RKIUtility;
using IDTechSDK;
using IDTechPKI;

namespace RKIWeb
{
    /// <summary>
    /// Every member is static and the class keeps no instance state. Calls still share static SDK
    /// state: IDT_Device.SharedController, IDT_SpectrumPro.SharedController and the
    /// IDTechComm.calcNextITP and calcNextNGA flags. A flag set by one sequence therefore stays in
    /// place for any device command sent afterwards.
    /// </summary>
    public class API
    {
        private const string CE_PaddingMethod = "2";
        private const string SA_SaltLength = "2";
        private const string FC_ServerSessionKey = "1";
        private const string RF_ReturnMethod = "0";
        private const string RG_HashAlgorithm = "1";
        private const string SuccessCode = "89";

        private const string strMessageDeviceRKIIdentified = "Device identified for RKI.";
        private const string strMessageDeviceCertReceived = "Device certificate was received.";
        private const string strMessageHostCertReceived = "Host certificates were received.";
        private const string strMessageHostCertValidated = "Host certificates were validated.";
        private const string strMessageHostCertValidatedErr = "Error validating Host certificates.";
        private const string strMessageDeviceKeyRequest = "Key request from device was successful.";
        private const string strMessageDeviceKeyRequestErr = "Device failed on Key Request command.";
        private const string strMessageHostKeyRequest = "Received key from the host.";
        private const string strMessageHostKeyRequestErr = "Error receiving key from the host.";
        private const string strMessageDeviceLoadKey = "Device successfully loaded the key.";
        private const string strMessageDeviceLoadKeyErr = "Device failed to load the key.";
        private const string strMessageDeviceVerifyKey = "Device key verification command was successful.";
        private const string strMessageDeviceVerifyKeyErr = "Device failed on key verification command.";
        private const string strMessageHostVerifyKeyErr = "Host failed to verify device key loaded. Device sent wrong message.";


        private const bool isClearInstallation = true;

        /// <summary>
        /// Posts a username to the key service and returns true with the reply in responseText, or
        /// false with an error text. The reply is upper-cased and has its double quotes removed,
        /// the same way the RKI transports below normalise theirs. The host is chosen from IsTest
        /// and isMFG with the same rules ProcessRKI uses, so both calls reach the same server for
        /// the same flags.
        /// </summary>
        public static bool GetCustomKeys(bool IsTest, bool isMFG, string username, ref string responseText)
        {
            try
            {
                // The username is joined to the fixed body prefix exactly as given, with no
                // escaping, so whatever characters it contains are sent unchanged.
                var formData = "{\"username\":\"" + username;

                bool isNGA = false;
                string domainName = "keyhost-a.example";
                string hostName = "www";
                string servicePath = "/RKIService/api/RKI";
                if (isNGA)
                {
                    hostName = "rki";
                    domainName = "keyhost-b.example";
                    if (isMFG)
                        domainName = "keyhost-c.example";
                }
                else
                {
                    // The host depends on both flags. Test manufacturing keeps the www label and
                    // moves to another domain. Production manufacturing uses the keys label on a
                    // third domain. Production non-manufacturing uses the keys label on the
                    // default domain. Test non-manufacturing keeps the starting www label and
                    // default domain. For example, IsTest=false with isMFG=true takes the second
                    // if and gives keys on the third domain.
                    if (IsTest && isMFG)
                        domainName = "keyhost-d.example";

                    if (IsTest == false && isMFG)
                    {
                        hostName = "keys";
                        domainName = "keyhost-c.example";
                    }

                    if (!IsTest && !isMFG)
                    {
                        hostName = "keys";
                        domainName = "keyhost-a.example";
                    }
                }
                // The address is assembled as https, the host label, a dot, the domain and the
                // fixed service path, so changing any of the three pieces above changes the target
                // server.
                var fullURL = "https://" + hostName + "." + domainName + servicePath;

                var request = (HttpWebRequest)WebRequest.Create(fullURL);
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] fileToSend = System.Text.Encoding.UTF8.GetBytes(formData);
                // ContentLength must equal the number of bytes actually written. StreamWriter over
                // a stream defaults to UTF-8 without a byte-order mark, so this byte count matches
                // what Write sends, including for non-ASCII usernames where characters and bytes
                // differ.
                request.ContentLength = fileToSend.Length;

                var writer = new StreamWriter(request.GetRequestStream());
                writer.Write(formData);
                // Flush moves the buffered text into the request stream before GetResponse.
                // Without it the declared ContentLength would not be reached when the request is
                // completed.
                writer.Flush();
                // GetResponse raises WebException for error HTTP statuses as well as transport
                // failures, so only success replies reach the reader below and every failure goes
                // to the catch block.
                var response = (HttpWebResponse)request.GetResponse();
                using (var responseStream = new StreamReader(response.GetResponseStream()))
                {
                    // Upper-casing and quote removal set up the fixed-offset checks the callers
                    // make. Callers compare substrings with upper-case status words such as SEND
                    // and PASS, and removing each quote shifts later characters left. Hex payloads
                    // in the reply also come out upper-case.
                    var retvalue = responseStream.ReadToEnd().ToUpper();
                    responseText = retvalue.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException web_ex)
            {
                // The exception message is kept for failures with no HTTP body, such as timeouts
                // or connection errors.
                responseText = web_ex.Message;
                // ProtocolError means the server answered with an error status, so the body text
                // is used instead. Here it replaces the message even when empty. Unlike the
                // success path, it is neither upper-cased nor stripped of quotes.
                if (web_ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(web_ex.Response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            // Reached only after a WebException. Exceptions of other types are not caught and
            // reach the caller.
            return false;
        }

        // Function to Validate all the certificates supported and process the ones that match what is on the device.
        static bool ProcessRKI(bool IsTest, bool isMFG, string postData, ref string responseText)
        {
            // Shared transport for the IDG and NGA sequences. It posts postData as JSON to the
            // host chosen from IsTest and isMFG, with the same rules as GetCustomKeys. It returns
            // true with the normalised reply, or false with error text, and the IDG and NGA steps
            // read status words from that reply at fixed offsets.
            bool isNGA = false;
            string domainName = "keyhost-a.example";
            string hostName = "www";
            string servicePath = "/RKIService/api/RKI";
            if (isNGA)
            {
                hostName = "rki";
                domainName = "keyhost-b.example";
                if (isMFG)
                    domainName = "keyhost-c.example";
            }
            else
            {
                if (IsTest && isMFG)
                    domainName = "keyhost-d.example";

                if (IsTest == false && isMFG)
                {
                    hostName = "keys";
                    domainName = "keyhost-c.example";
                }

                if (!IsTest && !isMFG)
                {
                    hostName = "keys";
                    domainName = "keyhost-a.example";
                }
            }

            // The URL is built after host selection, so the catch block below can include the
            // exact address in its name-resolution message.
            string serviceURL = "https://" + hostName + "." + domainName + servicePath;

            if (!IsTest && isMFG == false && isNGA == true)
                serviceURL = "https://keyhost-b.example/RKIService/api/RKI";

            try
            {
                // WebRequest.Create sits inside the try, but only WebException is caught. A URL
                // that fails to parse raises a different exception that passes straight to the
                // caller.
                var request = (HttpWebRequest)WebRequest.Create(serviceURL);
                request.ContentType = "application/json";
                request.Method = "POST";

                // The byte count must match what the StreamWriter writes in its default UTF-8
                // encoding. Otherwise the request fails when the body is shorter or longer than
                // declared.
                byte[] fileToSend = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = fileToSend.Length;

                var writer = new StreamWriter(request.GetRequestStream());

                writer.Write(postData);
                writer.Flush();
                var response = (HttpWebResponse)request.GetResponse();
                using (var responseStream = new StreamReader(response.GetResponseStream()))
                {
                    // Normalised the same way as in GetCustomKeys. ProcessRKI_IDG and
                    // ProcessRKI_NGA read the status word at characters 9 to 12, which relies on
                    // quotes having been removed.
                    var retvalue = responseStream.ReadToEnd().ToUpper();
                    responseText = retvalue.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException web_ex)
            {
                responseText = web_ex.Message;
                string newresp = "";
                // A name-resolution failure for the test manufacturing host is recognised by its
                // exact English message text and returned with the URL in front, so the log shows
                // which address failed. Any other wording falls through to the generic handling
                // below.
                if (responseText == "The remote name could not be resolved: 'keyhost-d.example'")
                {
                    responseText = serviceURL + "-" + web_ex.Message;
                    return false;
                }

                // For an error HTTP status the server body is read, because it usually says more
                // than the exception message does.
                if (web_ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(web_ex.Response.GetResponseStream()))
                    {
                        newresp = reader.ReadToEnd();
                    }
                }

                // The body replaces the message only when it is non-empty, so an error status with
                // an empty body still leaves the exception text in responseText.
                if (!String.IsNullOrEmpty(newresp))
                    responseText = newresp;
            }
            return false;
        }
        static bool ProcessRKI_URL(bool IsTest, bool isMFG, string postData, ref string responseText, ref string URLWebService)
        {
            bool isNGA = false;
            string domainName = "keyhost-a.example";
            // The incoming value is discarded. The variable first holds only the host label and is
            // rewritten with the full URL once the request object exists.
            URLWebService = "www";
            string servicePath = "/RKIService/api/RKI";
            if (isNGA)
            {
                URLWebService = "rki";
                domainName = "keyhost-b.example";
                if (isMFG)
                    domainName = "keyhost-c.example";
            }
            else
            {
                if (IsTest && isMFG)
                    domainName = "keyhost-d.example";

                if (IsTest == false && isMFG)
                {
                    URLWebService = "keys";
                    domainName = "keyhost-c.example";
                }

                if (!IsTest && !isMFG)
                {
                    URLWebService = "keys";
                    domainName = "keyhost-a.example";
                }
            }

            // Built from the host label held in URLWebService at this point, before that variable
            // is overwritten with the complete address.
            string serviceURL = "https://" + URLWebService + "." + domainName + servicePath;

            if (!IsTest && isMFG == false && isNGA == true)
                serviceURL = "https://keyhost-b.example/RKIService/api/RKI";

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(serviceURL);
                request.ContentType = "application/json";
                request.Method = "POST";

                // Set right after Create succeeds, so a WebException during sending or receiving
                // still leaves the full failing URL in the caller's variable.
                URLWebService = serviceURL;
                byte[] fileToSend = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = fileToSend.Length;

                var writer = new StreamWriter(request.GetRequestStream());

                writer.Write(postData);
                writer.Flush();
                var response = (HttpWebResponse)request.GetResponse();
                using (var responseStream = new StreamReader(response.GetResponseStream()))
                {
                    var retvalue = responseStream.ReadToEnd().ToUpper();
                    // Same normalisation as ProcessRKI, so ProcessRKI_IDG_URL and
                    // ProcessRKI_IDG2_URL can apply the same fixed offsets.
                    responseText = retvalue.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException web_ex)
            {
                responseText = web_ex.Message;
                string newresp = "";
                // Same exact-text check as ProcessRKI. The URL is put in front of the message so
                // the log names the unresolved address.
                if (responseText == "The remote name could not be resolved: 'keyhost-d.example'")
                {
                    responseText = serviceURL + "-" + web_ex.Message;
                    return false;
                }

                if (web_ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(web_ex.Response.GetResponseStream()))
                    {
                        newresp = reader.ReadToEnd();
                    }
                }

                // A non-empty error body takes precedence over the exception message, matching
                // ProcessRKI.
                if (!String.IsNullOrEmpty(newresp))
                    responseText = newresp;
            }
            return false;
        }
        // Function to Validate all the certificates supported and process the ones that match what is on the device.
        static bool ProcessRKI_LegacyAPI(bool isTest, string postData, ref string responseText)
        {
            // Legacy transport used by ProcessRKI_Legacy, ProcessRKILegacySecureMag and
            // ProcessRKILegacySecureMags. It posts to the default domain's service path with no
            // host label and returns the normalised reply, or error text on failure.
            string domainName = "keyhost-a.example";
            string serviceURL = "https://keyhost-a.example/RKIService/api/RKI";
            try
            {
                if (isTest)
                {
                    serviceURL = "https://" + domainName + "/RKIService/api/RKI";
                }

                // The URL is final at this point. Each legacy step posts to the same address
                // whatever FT value the body carries.
                var request = (HttpWebRequest)WebRequest.Create(serviceURL);
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] fileToSend = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = fileToSend.Length;

                var writer = new StreamWriter(request.GetRequestStream());

                writer.Write(postData);
                writer.Flush();
                using (var responseStream = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                {
                    // Upper-cased and stripped of quotes so the legacy callers can test characters
                    // 9 to 12 for SEND or PASS.
                    var retvalue = responseStream.ReadToEnd().ToUpper();
                    responseText = retvalue.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException web_ex)
            {
                responseText = web_ex.Message;
                string newresp = "";
                if (responseText == "The remote name could not be resolved: 'keyhost-d.example'" + serviceURL + "\",\"CEK\":\"" + postData)
                {
                    return false;
                }

                // For an HTTP error status the body text is collected. It replaces the exception
                // message only when non-empty, which is checked just below.
                if (web_ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(web_ex.Response.GetResponseStream()))
                    {
                        newresp = reader.ReadToEnd();
                    }
                }

                if (!String.IsNullOrEmpty(newresp))
                    responseText = newresp;
            }
            return false;
        }

        // Function to post cert stuff to RKI or CALE server compare.
        static bool ProcessSymmetricRKI(bool isTest, string postData, ref string postURL, ref string responseText)
        {
            // Transport for ProcessRKISYM and ProcessRKISYM_NGA. It returns the normalised reply
            // and reports through postURL the address it used, which those callers write into
            // their logs.
            string serviceURL = "";
            try
            {
                bool useDefaultHost = true;
                string domainName = "keyhost-a.example";
                string hostName = "www";
                if (!isTest)
                {
                    hostName = "www";
                    domainName = "keyhost-d.example";
                }

                // This assignment comes after the isTest choice and sets both host label and
                // domain. While useDefaultHost is set, it decides the URL.
                if (useDefaultHost)
                {
                    hostName = "rki";
                    domainName = "keyhost-a.example";
                }

                serviceURL = "https://" + hostName + "." + domainName + "/RKIService/api/RKI";
                if (!isTest && !useDefaultHost)
                    serviceURL = "https://keyhost-d.example/RKIService/api/RKI";

                // postURL is filled before the request is created, so the caller can log the
                // address even when the post then fails.
                postURL = serviceURL;
                var request = (HttpWebRequest)WebRequest.Create(serviceURL);
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] fileToSend = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = fileToSend.Length;

                var writer = new StreamWriter(request.GetRequestStream());

                writer.Write(postData);
                writer.Flush();
                using (var responseStream = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                {
                    var retvalue = responseStream.ReadToEnd().ToUpper();
                    responseText = retvalue.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException web_ex)
            {
                responseText = web_ex.Message;
                // For an error HTTP status the body replaces the exception message
                // unconditionally, even when the body is empty.
                if (web_ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(web_ex.Response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            return false;
        }

        static bool PostRKICALE(bool IsTest, string postData, ref string responseText)
        {
            // Posts to the CALE certificate-services endpoint, which has a different path from the
            // RKI service. Test and production use different domains, and isTest picks between
            // them.
            string serviceURL = "https://keyhost-b.example/CertificateServices/api/RKI/cale";
            try
            {
                if (!IsTest)
                {
                    serviceURL = "https://keyhost-c.example/CertificateServices/api/RKI/cale";
                }
                var request = (HttpWebRequest)WebRequest.Create(serviceURL);
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] fileToSend = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = fileToSend.Length;

                var writer = new StreamWriter(request.GetRequestStream());

                writer.Write(postData);
                writer.Flush();
                // The response is wrapped and read in one expression. GetResponse raises
                // WebException on error statuses, so reaching the reader means success.
                using (var responseStream = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                {
                    var retvalue = responseStream.ReadToEnd().ToUpper();
                    responseText = retvalue.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException web_ex)
            {
                responseText = web_ex.Message;
                if (web_ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(web_ex.Response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
                // On any failure the URL follows a CRLF, so the caller's log shows which CALE
                // endpoint was contacted. Success leaves the reply text untouched.
                responseText = responseText + "\r\n" + serviceURL;
            }
            return false;
        }

        /// <summary>
        /// Runs the full CALE exchange for one device. It sends FT 3 with the serial and CSK
        /// certificate, then commands 61 03 and 61 21, then FT 5, then 61 07 and 61 0D, then FT 7.
        /// It returns true with a 64-character rkmsBB only when every device command succeeds and
        /// the server answers SEND, SEND11 and PASS in turn. Any failure returns false with the
        /// reason added to strOutputLog.
        /// </summary>
        public static bool ProcessRKICALE(bool isTest, string serialnum, byte[] certCSK,
                            ref string rkmsBB, ref string strOutputLog)
        {
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string cmdStringData = "";
            string cmdStringData2 = "";
            string postData = "";
            byte[] SendData = null;
            string postResponse = "";
            // Both outputs are cleared first, so after a failure rkmsBB is empty and strOutputLog
            // holds only this run's messages.
            rkmsBB = "";
            strOutputLog = "";

            int len;

            // The certificate bytes become upper-case hex, matching the upper-case normalised text
            // the server exchange works with.
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();

            // The FT 3 body carries the serial number followed directly by the CSK hex, with no
            // separator between them.
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK;

            // PostRKICALE already adds the endpoint URL to its error text, so the log below shows
            // both the failure reason and the address.
            bool rv = PostRKICALE(isTest, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Web Service Failed.";
                return false;
            }

            // The status word sits at characters 9 to 12 of the normalised reply. A reply shorter
            // than 13 characters makes Substring throw ArgumentOutOfRangeException, which nothing
            // in this method catches.
            if (postResponse.Substring(9, 4) != "SEND")
            {
                // On a wrong status the log takes the reply from index 12 and drops its last
                // character. For a 20-character reply that is the 7 characters at indices 12 to
                // 18.
                strOutputLog += postResponse.Substring(12, postResponse.Length - 13) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return false;
            }

            // The payload starts after the 13-character prefix. For a 60-character reply, 47
            // characters remain. Characters 3 and 4 become cmdStringData2, and cmdStringData is
            // the 40 characters from index 5, leaving out the last 2.
            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 7);

            // Common.getByteArray turns the hex text into the bytes the device command carries.
            SendData = Common.getByteArray(cmdStringData);
            int delay = 0;

            byte[] g_RecvData = null;
            // Command bytes 61 and 03 come from single-byte hex strings, with the first byte taken
            // from each. The device gets the server's first payload as data, and delay is 0 for
            // every command in this method.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("03")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                // The error shows as hex of its ushort value with at least two digits. For
                // example, 0x1F prints as 0x1F and 0x0105 prints as 0x105.
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            strOutputLog += "Command 6103 Passed.\r\n";

            cmdStringData = "";

            // IDTechPKI builds the key request from the fixed function ID FFFD03 and the
            // two-character field taken from the SEND reply. cmdStringData was cleared so only the
            // builder's output is sent.
            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            SendData = Common.getByteArray(cmdStringData);
            // Command 61 21 carries the key request. Its reply in g_RecvData is what the server
            // receives next as FT 5.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("21")[0],
                    SendData, ref g_RecvData, delay, false, "");
            // The reply is converted before err is checked. On failure the converted text is not
            // used because the method returns.
            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            strOutputLog += "Command 6121 Passed.\r\n";

            // The FT 5 body carries the device's key-request reply as upper-case hex after the
            // serial number.
            String cmdstr = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdStringData;
            bool rval = PostRKICALE(isTest, cmdstr, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return false;
            }
            // SEND11 is six characters at index 9, so it checks two more characters than the first
            // SEND test.
            if (postResponse.Substring(9, 6) != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return false;
            }

            strOutputLog += "Key Request for Load Key Passed.\r\n";
            // Same layout as the first reply. cmdStringData2 is replaced with the field from this
            // reply, and the later verification command is built from it.
            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 7);

            SendData = Common.getByteArray(cmdStringData);
            // Command 61 07 loads the key data from the SEND11 reply. On success the reply is
            // converted to hex, but cmdStringData is cleared next, so only the success status
            // matters here.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("07")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 6107 Passed.\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            cmdStringData = "";

            // The verification string is built with the same FFFD03 function ID and the second
            // reply's field.
            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2,
                     ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            SendData = Common.getByteArray(cmdStringData);
            // Command 61 0D is sent with a null data argument. Its reply is what the server checks
            // in the FT 7 step.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("0D")[0],
                    null, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            strOutputLog += "Command 610D Passed.\r\n";

            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();

            // FT 7 carries the verification reply as hex.
            cmdstr = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdStringData;
            rval = PostRKICALE(isTest, cmdstr, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return false;
            }

            // Only PASS counts as success on this path. A DONE reply, accepted by the IDG
            // sequences, is treated as an error here.
            if (postResponse.Substring(9, 4) != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return false;
            }

            // After the 13-character prefix is removed, rkmsBB is the 64 characters starting at
            // index 5, so characters 18 to 81 of the normalised reply. A shorter reply throws
            // ArgumentOutOfRangeException.
            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            rkmsBB = postResponse.Substring(5, 64);
            // EndSecureTask gets the remaining reply text. Its return code is stored in err and
            // the method returns true whatever the code is.
            err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
            return true;
        }

        /// <summary>
        /// Same CALE exchange as ProcessRKICALE, but the FT 3 body also carries the CEK certificate
        /// and every device command uses a delay of 10 in place of 0. The later steps, offsets and
        /// outputs match the single-certificate version.
        /// </summary>
        public static bool ProcessRKICALE2(bool isTest, string serialnum, byte[] certCSK, byte[] certCEK,
                            ref string rkmsBB, ref string strOutputLog)
        {
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string cmdStringData = "";
            string cmdStringData2 = "";
            string postData = "";
            byte[] SendData = null;
            string postResponse = "";
            rkmsBB = "";
            strOutputLog = "";

            int len;
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();
            string stringCEK = "";
            // certCEK must not be null because its Length is read. An array of 0 or 1 bytes leaves
            // stringCEK empty, so the body then ends with an empty CEK field.
            if (certCEK.Length > 1)
            {
                stringCEK = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            // The CEK hex follows the CSK after a field separator, so the server receives both
            // certificates in the first request.
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK + "\",\"CEK\":\"" + stringCEK;

            bool rv = PostRKICALE(isTest, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Web Service Failed.";
                return false;
            }

            if (postResponse.Substring(9, 4) != "SEND")
            {
                // On a wrong status the log takes the reply from index 12 and drops its last
                // character, the same slice the single-certificate version uses.
                strOutputLog += postResponse.Substring(12, postResponse.Length - 13) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return false;
            }

            len = 13;
            // The payload is split as before: characters 3 and 4 form the field, and the rest from
            // index 5 drops the last 2 characters.
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 7);

            SendData = Common.getByteArray(cmdStringData);
            // The delay of 10 applies to all five device commands below, since the variable is
            // reused throughout.
            int delay = 10;

            byte[] g_RecvData = null;
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("03")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            strOutputLog += "Command 6103 Passed." + "\r\n";

            cmdStringData = "";

            // The key request is built from the SEND reply's field before cmdStringData is
            // replaced by the builder's output.
            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("21")[0],
                    SendData, ref g_RecvData, delay, false, "");
            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            strOutputLog += "Command 6121 Passed." + "\r\n";

            String cmdstr = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdStringData;
            bool rval = PostRKICALE(isTest, cmdstr, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return false;
            }
            if (postResponse.Substring(9, 6) != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return false;
            }

            strOutputLog += "Key Request for Load Key Passed." + "\r\n";

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The load data drops the last 2 characters of the trimmed reply, the same as the
            // first payload.
            cmdStringData = postResponse.Substring(5, postResponse.Length - 7);

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("07")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 6107 Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            cmdStringData = "";

            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2,
                     ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            SendData = Common.getByteArray(cmdStringData);
            // Command 61 0D again goes with null data. Its reply becomes the FT 7 body.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("0D")[0],
                    null, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return false;
            }

            strOutputLog += "Command 610D Passed." + "\r\n";

            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();

            cmdstr = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdStringData;
            rval = PostRKICALE(isTest, cmdstr, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return false;
            }

            if (postResponse.Substring(9, 4) != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return false;
            }

            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            // rkmsBB is taken from index 5 of the text after the 13-character prefix, exactly 64
            // characters.
            rkmsBB = postResponse.Substring(5, 64);
            err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
            return true;
        }

        /// <summary>
        /// Entry point for a non-manufacturing PKI key injection. It converts the CSK certificate
        /// to hex and asks IDTechPKI whether it is a test certificate, then runs the IDG or NGA
        /// sequence with manufacturing mode off. It returns true only when that sequence reports
        /// IDTECH_SUCCESS.
        /// </summary>
        public static bool ProcessRKIPKI(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK,
                            ref string rkmsBB, ref string strOutputLog)
        {
            bool retVal = false;
            // isTestCert decides between test and production hosts for every post in the chosen
            // sequence.
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();

            // err starts as DEVICE_RESPONSE_INVALID, so an unsupported protocol ends with false
            // and no sequence runs.
            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_IDG(isTest, false, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_NGA(isTest, false, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                // The whole log is replaced and rkmsBB is emptied, so the caller sees only this
                // message for an unknown protocol.
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            // The SDK return code becomes a boolean. Any code other than IDTECH_SUCCESS, including
            // COMMAND_FAILED from the sequences, gives false.
            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }
            return retVal;
        }

        public static bool ProcessRKIPKI2(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK,
                            ref string rkmsBB, ref string strOutputLog)
        {
            // Like ProcessRKIPKI, but a CEK certificate can be passed. For IDG devices a non-empty
            // CEK selects ProcessRKI_IDG2, which sends both certificates in its first request.
            bool retVal = false;
            bool isMFG = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();
            string stringCEK = "";
            // The CEK counts only when it has more than one byte. A one-byte or empty array leaves
            // stringCEK empty, and IDG devices then take the CSK-only sequence. certCEK itself
            // must not be null.
            if (certCEK.Length > 1)
            {
                stringCEK = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            // The same default as ProcessRKIPKI. Unknown protocols keep DEVICE_RESPONSE_INVALID
            // and the method returns false.
            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                // Test, MFG, serialnum, stringCSK, ref rkmsBB, out
                if (string.IsNullOrEmpty(stringCEK))
                  err = ProcessRKI_IDG(isTest, isMFG, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                else
                    err = ProcessRKI_IDG2(isTest, isMFG, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_NGA(isTest, isMFG, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                // For an unknown protocol the log is overwritten, not added to.
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }

            return retVal;
        }

        public static bool ProcessRKIPKI2_URL(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK,
                            ref string rkmsBB, ref string strOutputLog, ref string webURL)
        {
            // Same selection as ProcessRKIPKI2, with one addition: when an IDG device gets a CEK,
            // ProcessRKI_IDG2_URL writes the service address into webURL. The CSK-only IDG path
            // and the NGA path leave webURL as the caller passed it.
            bool retVal = false;
            bool isMFG = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();
            string stringCEK = "";
            // Arrays of one byte or less count as no CEK, which sends IDG devices down
            // ProcessRKI_IDG.
            if (certCEK.Length > 1)
            {
                stringCEK = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                // Test, MFG, serialnum, stringCSK, ref rkmsBB, out
                if (string.IsNullOrEmpty(stringCEK))
                    err = ProcessRKI_IDG(isTest, isMFG, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                else
                    err = ProcessRKI_IDG2_URL(isTest, isMFG, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog, ref webURL);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_NGA(isTest, isMFG, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                // Log replaced and rkmsBB emptied when the protocol is neither IDG nor NGA.
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }

            return retVal;
        }


        public static bool ProcessRKIMFG(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK,
            ref string rkmsBB, ref string strOutputLog)
        {
            // Manufacturing entry point. It runs the IDG or NGA sequence with manufacturing mode
            // on, so the host changes and IDG sequences expect a length-prefixed server message
            // after the SEND status.
            bool retVal = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);

            // These lines are added to the caller's existing log. ProcessRKI_NGA clears
            // strOutputLog on entry, so on the NGA path they do not survive.
            if (isTest == false)
            {
                strOutputLog += "Configured for Production Cert\r\n";
            }
            else
            {
                strOutputLog += "Configured for Test Cert\r\n";
            }
            // The CSK hex is built after the log lines and passed unchanged into both sequences.
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();

            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_IDG(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_NGA(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                // An unknown protocol replaces the whole log, including the certificate-kind line
                // just written.
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }
            return retVal;
        }
        public static bool ProcessRKIMFG_URL(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK,
            ref string rkmsBB, ref string strOutputLog, ref string webURL)
        {
            // Same as ProcessRKIMFG, but IDG devices use ProcessRKI_IDG_URL, which reports the
            // service address through webURL. On the NGA path webURL is left as passed.
            bool retVal = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);

            // Records whether the CSK is a test or production certificate before any network call,
            // so the log shows which host family was chosen.
            if (isTest == false)
            {
                strOutputLog += "Configured for Production Cert\r\n";
            }
            else
            {
                strOutputLog += "Configured for Test Cert\r\n";
            }
            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();

            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_IDG_URL(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog, ref webURL);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                err = ProcessRKI_NGA(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }
            return retVal;
        }

        // MFG Support to process the secure message first
        public static bool ProcessRKIMFG2(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK,
                           ref string rkmsBB, ref string strOutputLog)
        {
            // Manufacturing entry point that also takes a CEK certificate. IDG devices with a CEK
            // run ProcessRKI_IDG2_URL, and IDG devices without one run ProcessRKI_IDG. NGA devices
            // always run ProcessRKI_NGA2, which sends a second certificate in every case.
            bool retVal = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);

            if (isTest == false)
            {
                strOutputLog += "Configured for Production Cert\r\n";
            }
            else
            {
                strOutputLog += "Configured for Test Cert\r\n";
            }

            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();
            string stringCEK = "";
            // certCEK must not be null. A CEK of 0 or 1 bytes becomes an empty string and counts
            // as absent.
            if (certCEK.Length > 1)
            {
                stringCEK = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            string webUrl = string.Empty;
            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                if (string.IsNullOrEmpty(stringCEK))
                    // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                    err = ProcessRKI_IDG(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                else
                    // TestCert, MFG, serialnum, stringCSK, stringCEK,  ref rkmsBB, out
                    err = ProcessRKI_IDG2_URL(isTest, true, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog, ref webUrl);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                if (stringCEK.Length < 256)
                    stringCEK = stringCSK;
                // For NGA devices the CSK hex replaces the CEK whenever the CEK hex is shorter
                // than 256 characters, that is under 128 bytes. That includes an empty CEK, so for
                // example a missing CEK makes ProcessRKI_NGA2 send the CSK twice.
                err = ProcessRKI_NGA2(isTest, true, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                // An unrecognised protocol overwrites the log and empties rkmsBB.
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }
            return retVal;
        }

        // MFG Support to process the secure message first
        public static bool ProcessRKIMFG2_URL(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK,
                           ref string rkmsBB, ref string strOutputLog, ref string webURL)
        {
            // Same routing as ProcessRKIMFG2, but the service address from the IDG-with-CEK path
            // comes back to the caller through webURL.
            bool retVal = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);

            if (isTest == false)
            {
                strOutputLog += "Configured for Production Cert\r\n";
            }
            else
            {
                strOutputLog += "Configured for Test Cert\r\n";
            }

            string stringCSK = Common.getHexStringFromBytes(certCSK).ToUpper();
            string stringCEK = "";
            if (certCEK.Length > 1)
            {
                stringCEK = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            // webURL is cleared first. Paths that do not set it, such as plain IDG or NGA, return
            // an empty string and not a stale address.
            webURL = string.Empty;
            IDTechSDK.RETURN_CODE err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                if (string.IsNullOrEmpty(stringCEK))
                    // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                    err = ProcessRKI_IDG(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                else
                    // TestCert, MFG, serialnum, stringCSK, stringCEK,  ref rkmsBB, out
                    err = ProcessRKI_IDG2_URL(isTest, true, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog, ref webURL);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
            {
                // TestCert, MFG, serialnum, stringCSK, ref rkmsBB, out
                if (stringCEK.Length < 256)
                    stringCEK = stringCSK;
                // ProcessRKI_NGA2 gets the CSK in place of a CEK shorter than 256 hex characters,
                // the same substitution as in ProcessRKIMFG2.
                err = ProcessRKI_NGA2(isTest, true, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog);
            }
            else
            {
                // For any other protocol the log is overwritten and rkmsBB emptied.
                strOutputLog = "Device type could not be defined for RKI. Check device type using getDeviceType()";
                rkmsBB = "";
            }

            if (err == IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                retVal = true;
            }
            return retVal;
        }

        public static bool ProcessRKISYM_NGA(bool isTest, string serialnum, string KSID, ref string strOutputLog
            )
        {
            // Symmetric key injection for NGA-protocol devices over ProcessSymmetricRKI. The
            // device's reply to the fixed 46 FFFAFFFA command goes out as FT 3, and the server's
            // SEND payload goes back to the device behind a 46 prefix. The device reply is posted
            // as FT 5, the SEND11 payload is sent behind a 26 prefix, and that reply is posted as
            // FT 7. It returns true only if the server finally answers PASS.
            bool retVal = false;
            string postURL = "";
            strOutputLog = "";
            string stringData = "";
            string RandFFFA = "";
            // The 2048-byte buffer is passed by ref. sendCommand may give back a different array,
            // and only what it returns is converted to hex.
            byte[] bRecvData = new byte[2048];
            // The first device command is the fixed byte sequence 46 FF FA FF FA, sent raw through
            // IDTechComm and not through a device controller.
            IDTechSDK.RETURN_CODE err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("46FFFAFFFA"), ref bRecvData, false, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog += stringData + "\r\n";
                return false;
            }

            // The whole returned buffer becomes upper-case hex and forms the data of the FT 3
            // request.
            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            string postData = "";
            stringData = "";
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + RandFFFA;
            // When a KSID is supplied it is joined directly after the device data in the FT 3
            // body. Null and empty count the same.
            if (!string.IsNullOrEmpty(KSID))
            {
                postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + RandFFFA + KSID;
            }

            retVal = ProcessSymmetricRKI(isTest, postData, ref postURL, ref stringData);
            // strOutputLog was cleared on entry, so the log now starts with the URL line followed
            // by an empty line. The URL line is written even when the post failed.
            strOutputLog = "URL: " + postURL + "\r\n" + strOutputLog + "\r\n";

            // An empty reply is treated as a failure even when the post succeeded, which also
            // keeps the Substring calls below from running on empty text.
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }
            // SEND is read at characters 9 to 12. A reply of 1 to 12 characters makes Substring
            // throw, and this method has no catch.
            if (stringData.Substring(9, 4) != "SEND")
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }

            strOutputLog += "Received First SEND\r\n";
            // The payload starts at index 13 and drops the last 4 characters. For a 50-character
            // reply that is the 33 characters at indices 13 to 45, sent behind a 46 prefix.
            err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("46" + stringData.Substring(13, stringData.Length - 17)), ref bRecvData, false, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog += stringData + "\r\n";
                return false;
            }

            // RandFFFA is reused to hold the device's reply to the forwarded payload, which
            // becomes the FT 5 data.
            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            strOutputLog += "Command 6121 Passed.\r\n";

            stringData = "";
            postData = "{\"FT\":\"5\",\"SN\":\"" + serialnum + RandFFFA;

            retVal = ProcessSymmetricRKI(isTest, postData, ref postURL, ref stringData);
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }

            // On a wrong status only a fixed message is logged, without the server reply.
            if (stringData.Substring(9, 6) != "SEND11")
            {
                strOutputLog += "Server uploadSymmetricVerify21 Failed\r\n";
                return false;
            }

            strOutputLog += "Key Request for Load Key Passed.\r\n";
            // The SEND11 payload drops its last 3 characters and goes behind a 26 prefix. This
            // command uses the overload with a 5000 timeout argument, unlike the earlier ones.
            err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("26" + stringData.Substring(13, stringData.Length - 16)), ref bRecvData, false, 5000, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog += stringData + "\r\n";
                return false;
            }

            // The key-load reply is posted as FT 7 for the server's final check.
            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            strOutputLog += "Command 6107 Passed.\r\n";

            stringData = "";
            postData = "{\"FT\":\"7\",\"SN\":\"" + serialnum + RandFFFA;

            retVal = ProcessSymmetricRKI(isTest, postData, ref postURL, ref stringData);
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }

            if (stringData.Substring(9, 4) != "PASS")
            {
                // On a wrong final status the log takes the reply from index 9 and drops its last
                // 2 characters.
                strOutputLog += stringData.Substring(9, stringData.Length - 11) + "\r\n";
                return false;
            }

            strOutputLog += "SECURE PASS\r\n";
            strOutputLog += "Key Loading with RKI was Complete\r\n";
            // retVal is true here, since the FT 7 post succeeded and the PASS test passed.
            return retVal;
        }

        public static bool ProcessRKISYM(bool isTest, string serialnum, string KSID, ref string strOutputLog
            )
        {
            // Same symmetric sequence as ProcessRKISYM_NGA, but the device command prefixes
            // differ. The first command is 50 FFFAFFFA and the first forwarded payload goes behind
            // 56. The final payload still goes behind 26.
            bool retVal = false;
            string postURL = "";
            strOutputLog = "";
            string stringData = "";
            string RandFFFA = "";
            byte[] bRecvData = new byte[2048];
            // The first command bytes are 50 FF FA FF FA. This is the only difference from the NGA
            // variant's opening step.
            IDTechSDK.RETURN_CODE err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("50FFFAFFFA"), ref bRecvData, false, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog += stringData + "\r\n";
                return false;
            }

            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            string postData = "";
            stringData = "";
            // The FT 3 body is the serial, then the device reply hex, then the KSID when one is
            // given.
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + RandFFFA;
            if (!string.IsNullOrEmpty(KSID))
            {
                postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + RandFFFA + KSID;
            }

            // ProcessSymmetricRKI sets postURL before posting, so the URL line below is available
            // even when the post fails.
            retVal = ProcessSymmetricRKI(isTest, postData, ref postURL, ref stringData);
            strOutputLog = "URL: " + postURL + "\r\n" + strOutputLog + "\r\n";

            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }
            if (stringData.Substring(9, 4) != "SEND")
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }

            strOutputLog += "Received First SEND\r\n";
            // The forwarded payload drops the prefix and the last 4 characters, as in the NGA
            // variant, and is sent behind 56.
            err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("56" + stringData.Substring(13, stringData.Length - 17)), ref bRecvData, false, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog += stringData + "\r\n";
                return false;
            }

            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            strOutputLog += "Command 6121 Passed.\r\n";

            stringData = "";
            postData = "{\"FT\":\"5\",\"SN\":\"" + serialnum + RandFFFA;

            retVal = ProcessSymmetricRKI(isTest, postData, ref postURL, ref stringData);
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }

            // Only a fixed message is logged when SEND11 is missing.
            if (stringData.Substring(9, 6) != "SEND11")
            {
                strOutputLog += "Server uploadSymmetricVerify21 Failed\r\n";
                return false;
            }

            strOutputLog += "Key Request for Load Key Passed.\r\n";
            // The final payload drops 3 trailing characters and is sent behind 26 with the 5000
            // timeout overload.
            err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("26" + stringData.Substring(13, stringData.Length - 16)), ref bRecvData, false, 5000, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog += stringData + "\r\n";
                return false;
            }

            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            strOutputLog += "Command 6107 Passed.\r\n";

            stringData = "";
            postData = "{\"FT\":\"7\",\"SN\":\"" + serialnum + RandFFFA;

            retVal = ProcessSymmetricRKI(isTest, postData, ref postURL, ref stringData);
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog += stringData + "\r\n";
                return false;
            }

            if (stringData.Substring(9, 4) != "PASS")
            {
                // Failure logging starts at index 9 and leaves out the last 2 characters of the
                // reply.
                strOutputLog += stringData.Substring(9, stringData.Length - 11) + "\r\n";
                return false;
            }

            strOutputLog += "SECURE PASS\r\n";
            strOutputLog += "Key Loading with RKI was Complete\r\n";
            return retVal;
        }

        public static bool ProcessRKI_Legacy(bool isTest, string serialnum, ref string strOutputLog
            )
        {
            // Legacy key injection through ProcessRKI_LegacyAPI and device_sendDataCommand_ext.
            // The sequence is FFFAFFFA, then FT 3, then a 46-prefixed payload, then FT 5, then a
            // second 46-prefixed payload, then FT 7. Exceptions are caught, and their message is
            // added to the log.
            bool retVal = false;
            try
            {
                IDT_Device.getDeviceType();
                // The protocol type and device type read here decide the checksum flags set below.
                DEVICE_PROTOCOL_Types protType = IDT_Device.getProtocolType();
                string postResponse = "";
                strOutputLog = "\r\n";
                strOutputLog += "Starting RKI\r\n";
                string postData = "";
                string cmdString;
                RETURN_CODE err;
                bool calcNext = false;
                // Both static IDTechComm flags are reset before the device-specific choice. They
                // keep their values after this method returns, so later device calls anywhere in
                // the program see them.
                IDTechSDK.IDTechComm.calcNextITP = false;
                IDTechSDK.IDTechComm.calcNextNGA = false;
                int timeout = 0;

                IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();
                // VP3300-protocol devices send with calcNext set. For Augusta S and Hydra C types,
                // calcNextNGA is also turned on while calcNextITP stays off.
                if (protType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
                {
                    calcNext = true;
                    if (device_type == IDT_DEVICE_Types.IDT_DEVICE_AUGUSTAS)
                    {
                        IDTechSDK.IDTechComm.calcNextITP = false;
                        IDTechSDK.IDTechComm.calcNextNGA = calcNext;
                    }
                    if (device_type == IDT_DEVICE_Types.IDT_DEVICE_HYDRAC)
                    {
                        IDTechSDK.IDTechComm.calcNextITP = false;
                        IDTechSDK.IDTechComm.calcNextNGA = calcNext;
                    }
                }
                else
                {
                    // Every other protocol sends without calcNext, and both static flags end up
                    // false whether or not the device is Augusta S.
                    if (IDT_DEVICE_Types.IDT_DEVICE_VP300 != device_type)
                    {
                        calcNext = false;
                        timeout = 1;
                        IDTechSDK.IDTechComm.calcNextITP = false;
                        IDTechSDK.IDTechComm.calcNextNGA = calcNext;
                    }

                    if (IDT_DEVICE_Types.IDT_DEVICE_AUGUSTAS == device_type)
                    {
                        calcNext = false;
                        timeout = 2;
                        IDTechSDK.IDTechComm.calcNextITP = false;
                        IDTechSDK.IDTechComm.calcNextNGA = false;
                    }
                }


                // A two-second pause comes before the first command.
                Common.pause(2000);
                cmdString = "FFFAFFFA";
                byte[] g_RecvData = new byte[1024];
                // A timeout of 10 applies to every device command in the rest of this method,
                // since the variable is reused.
                timeout = 10;
                err = IDT_Device.SharedController.device_sendDataCommand_ext(cmdString, calcNext, ref g_RecvData, timeout, false, "");
                // A reply starting with 0x7F is an error frame. One byte means the command is not
                // supported, and three bytes carry an error code. Other 0x7F lengths fall through
                // to the err check.
                if (g_RecvData != null && g_RecvData.Length != 0 && g_RecvData[0] == 0x7F)
                {
                    if (g_RecvData.Length == 1)
                    {
                        strOutputLog += "Command Not Supported\r\n";
                        return false;
                    }
                    if (g_RecvData.Length == 3)
                    {
                        // The code is read big-endian from bytes 1 and 2. For example 7F 01 02
                        // gives 0x0102, which is 258, and is looked up in the SDK's error strings.
                        short errCode = (short)(g_RecvData[1] * 256 + g_RecvData[2]);
                        strOutputLog = strOutputLog + "Error (" + String.Format("0x{0:X2}", (ushort)errCode) + "-" + IDTechSDK.errorCode.getErrorString((IDTechSDK.RETURN_CODE)errCode) + "\r\n";
                        return false;
                    }
                }

                if (err != RETURN_CODE.IDTECH_SUCCESS)
                {
                    strOutputLog = strOutputLog + "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                    return false;
                }
                cmdString = Common.getHexStringFromBytes(g_RecvData).ToUpper();
                // Fewer than 6 hex characters means fewer than 3 reply bytes, which is rejected
                // before anything is posted.
                if (cmdString.Length < 6)
                {
                    strOutputLog += "ERROR: Device Response too short.\r\n";
                    return false;
                }

                postData = "";
                postResponse = "";
                // The FT 3 body carries the device's FFFAFFFA reply after the serial number.
                postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + cmdString;
                bool rv = ProcessRKI_LegacyAPI(isTest, postData, ref postResponse);
                retVal = rv;
                if (!retVal)
                {
                    strOutputLog = strOutputLog + postResponse;
                    return false;
                }

                // A reply of fewer than 13 characters makes Substring throw. The outer catch then
                // adds the exception message to the log.
                string testStr = postResponse.Substring(9, 4);
                if (testStr != "SEND")
                {
                    strOutputLog = strOutputLog + postResponse + "\r\n";
                    strOutputLog = strOutputLog + "ERROR: Did not receive the correct response 'SEND'";
                    return false;
                }
                strOutputLog = strOutputLog + "Server uploadFirstPartSend\r\n";
                // The payload runs from index 13 and drops the last 2 characters. For a
                // 40-character reply that is 25 characters, upper-cased and sent behind 46.
                postResponse = postResponse.Substring(13, postResponse.Length - 15).ToUpper();
                timeout = 10;
                cmdString = "46" + postResponse;
                err = IDT_Device.SharedController.device_sendDataCommand_ext(cmdString, calcNext, ref g_RecvData, timeout, false, "");
                if (g_RecvData != null && g_RecvData.Length != 0 && g_RecvData[0] == 0x7F)
                {
                    if (g_RecvData.Length == 1)
                    {
                        strOutputLog += "Command Not Supported\r\n";
                        return false;
                    }
                    if (g_RecvData.Length == 3)
                    {
                        short errCode = (short)(g_RecvData[1] * 256 + g_RecvData[2]);
                        strOutputLog = strOutputLog + "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)errCode) + "-" + IDTechSDK.errorCode.getErrorString((IDTechSDK.RETURN_CODE)errCode) + "\r\n";
                        return false;
                    }
                }

                if (err != RETURN_CODE.IDTECH_SUCCESS)
                {
                    strOutputLog = strOutputLog + "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                    return false;
                }

                // The device reply becomes the hex data of the FT 5 request.
                cmdString = Common.getHexStringFromBytes(g_RecvData).ToUpper();
                strOutputLog = strOutputLog + "Command 6121 Passed.\r\n";

                postResponse = "";
                postData = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdString;
                // The full FT 5 body, serial and device data included, is written to the log.
                strOutputLog = strOutputLog + postData + "\r\n";

                rv = ProcessRKI_LegacyAPI(isTest, postData, ref postResponse);
                retVal = rv;
                if (!retVal)
                {
                    strOutputLog = strOutputLog + postResponse;
                    return false;
                }

                // SEND11 is expected at index 9. A mismatch adds only a fixed message, not the
                // reply.
                testStr = postResponse.Substring(9, 6);
                if (testStr != "SEND11")
                {
                    strOutputLog = strOutputLog + "Server uploadFirstPartSend Failed";
                    return false;
                }
                strOutputLog = strOutputLog + "Server uploadFirstPartSendReceive\r\n";
                // The second payload is trimmed the same way, from index 13 dropping the last 2
                // characters, and sent behind the same 46 prefix.
                postResponse = postResponse.Substring(13, postResponse.Length - 15).ToUpper();
                timeout = 10;
                cmdString = "46" + postResponse;
                err = IDT_Device.SharedController.device_sendDataCommand_ext(cmdString, calcNext, ref g_RecvData, timeout, false, "");
                if (g_RecvData != null && g_RecvData.Length != 0 && g_RecvData[0] == 0x7F)
                {
                    if (g_RecvData.Length == 1)
                    {
                        strOutputLog += "Command Not Supported\r\n";
                        return false;
                    }
                    if (g_RecvData.Length == 3)
                    {
                        short errCode = (short)(g_RecvData[1] * 256 + g_RecvData[2]);
                        strOutputLog = strOutputLog + "Error (" + String.Format("0x{0:X2}", (ushort)errCode) + "-" + IDTechSDK.errorCode.getErrorString((IDTechSDK.RETURN_CODE)errCode) + "\r\n";
                        return false;
                    }
                }

                if (err != RETURN_CODE.IDTECH_SUCCESS)
                {
                    strOutputLog = strOutputLog + "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                    return false;
                }

                cmdString = Common.getHexStringFromBytes(g_RecvData).ToUpper();
                strOutputLog += "UMFG First Part response was Successful" + "\r\n";

                postResponse = "";
                postData = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdString;
                // The success lines are written before the final post. If the FT 7 check fails,
                // the server reply is added after them.
                strOutputLog = strOutputLog + "SECURE PASS\r\n";
                strOutputLog = strOutputLog + "Key Loading with RKI was Complete\r\n";

                try
                {
                    rv = ProcessRKI_LegacyAPI(isTest, postData, ref postResponse);
                    // The && makes Substring run only after a successful post. An exception from
                    // this step is caught by the inner handler, which adds its message to the log.
                    retVal = rv && postResponse.Substring(9, 4) == "PASS";
                    if (!retVal)
                        strOutputLog = strOutputLog + postResponse;
                }
                catch (Exception ex)
                {
                    strOutputLog = strOutputLog + ex.Message;
                }

                return retVal;
            }
            catch (Exception ex1)
            {
                // Exceptions from any earlier step land here and their message is added to the
                // log.
                strOutputLog = strOutputLog + ex1.Message;
            }
            return retVal;
        }//ProcessRKI_Legacy

        public static bool ProcessRKILegacySecureMag(bool isTest, string serialnum, ref string strOutputLog
          )
        {
            // Runs only the opening legacy exchange. It sends FFFAFFFA with calcNext off and
            // timeout 2, posts the reply as FT 3, and returns true once the server answers SEND.
            // Nothing from the SEND payload is sent to the device in this method.
            bool retVal = false;
            try
            {
                IDT_Device.getDeviceType();
                DEVICE_PROTOCOL_Types protType = IDT_Device.getProtocolType();
                string postResponse = "";
                strOutputLog = "Legacy SecureMag RKI\r\n";
                strOutputLog = strOutputLog + "Starting RKI\r\n";
                string postData = "";
                string cmdString;
                RETURN_CODE err;
                // Both static IDTechComm flags are cleared, so this and any later device command
                // go without those calculations.
                IDTechSDK.IDTechComm.calcNextITP = false;
                IDTechSDK.IDTechComm.calcNextNGA = false;
                int timeout = 2;

                IDT_Device.getDeviceType();
                cmdString = "FFFAFFFA";
                byte[] g_RecvData = new byte[1024];
                IDTechSDK.IDTechComm.calcNextITP = false;
                IDTechSDK.IDTechComm.calcNextNGA = false;
                err = IDT_Device.SharedController.device_sendDataCommand_ext(cmdString, false, ref g_RecvData, timeout, false, "");
                if (err != RETURN_CODE.IDTECH_SUCCESS)
                {
                    strOutputLog = strOutputLog + "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                    return retVal;
                }

                cmdString = Common.getHexStringFromBytes(g_RecvData).ToUpper();

                // A device reply under 3 bytes, which is 6 hex characters, is rejected before
                // posting.
                if (cmdString.Length < 6)
                {
                    strOutputLog = strOutputLog + "ERROR: Device Response too short.\r\n";
                    return retVal;
                }

                postData = "";
                postResponse = "";
                postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + cmdString;
                strOutputLog = strOutputLog + "Sending: ";
                // The FT 3 body is logged before sending, so a failed post still shows what was
                // sent.
                strOutputLog = strOutputLog + postData + "\r\n";
                bool rv = ProcessRKI_LegacyAPI(isTest, postData, ref postResponse);
                retVal = rv;
                if (!retVal)
                {
                    strOutputLog = strOutputLog + postResponse;
                    return retVal;
                }

                // SEND is read at index 9. A reply shorter than 13 characters throws, and the
                // catch below adds the message to the log.
                string testStr = postResponse.Substring(9, 4);
                if (testStr != "SEND")
                {
                    strOutputLog = strOutputLog + postResponse + "\r\n";
                    strOutputLog = strOutputLog + "ERROR: Did not receive the correct response 'SEND'";
                    return false;
                }

                strOutputLog = strOutputLog + "Server uploadFirstPartSend\r\n";
                strOutputLog = strOutputLog + "Server Pass\r\n";
                // The full server reply is logged on success. The method returns true here, and no
                // key data goes back to the device.
                strOutputLog = strOutputLog + postResponse + "\r\n";
                postResponse = postResponse.Substring(13, postResponse.Length - 15).ToUpper();
                return true;
            }
            catch (Exception ex1)
            {
                strOutputLog = strOutputLog + ex1.Message;
            }
            return retVal;
        }//ProcessRKILegacySecureMag

        public static bool ProcessRKILegacySecureMags(bool isTest, string serialnum, string KSID, ref string strOutputLog
            )
        {
            // Legacy symmetric variant sent through IDTechComm.sendCommand and
            // ProcessRKI_LegacyAPI. strOutputLog is never cleared, so every message is added after
            // whatever the caller passed in.
            bool retVal = false;
            string stringData = "";
            string RandFFFA = "";
            byte[] bRecvData = new byte[2048];
            // The opening command is the raw FFFAFFFA bytes, with no prefix.
            IDTechSDK.RETURN_CODE err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("FFFAFFFA"), ref bRecvData, false, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();

            string postData = "";
            stringData = "";
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + RandFFFA;
            // The KSID is joined after the device data only when it is neither null nor empty.
            if (!string.IsNullOrEmpty(KSID))
            {
                postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + RandFFFA + KSID;
            }

            retVal = ProcessRKI_LegacyAPI(isTest, postData, ref stringData);
            // An empty reply counts as a failure, which also prevents Substring from running on an
            // empty string.
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            if (stringData.Substring(9, 4) != "SEND")
            {
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            strOutputLog = strOutputLog + "Received First SEND\r\n";
            // The SEND payload runs from index 13 and drops the last 2 characters, then goes
            // behind 46.
            err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("46" + stringData.Substring(13, stringData.Length - 15)), ref bRecvData, false, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            strOutputLog = strOutputLog + "Command 6121 Passed.\r\n";

            stringData = "";
            postData = "{\"FT\":\"5\",\"SN\":\"" + serialnum + RandFFFA;

            retVal = ProcessRKI_LegacyAPI(isTest, postData, ref stringData);
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            // Only a fixed message is logged when SEND11 is missing.
            if (stringData.Substring(9, 6) != "SEND11")
            {
                strOutputLog = strOutputLog + "Server uploadSymmetricVerify21 Failed\r\n";
                return false;
            }

            strOutputLog = strOutputLog + "Key Request for Load Key Passed.\r\n";
            // The final payload drops its last 3 characters and goes behind 46 FFFAFFFA, with the
            // 5000 timeout overload.
            err = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("46FFFAFFFA" + stringData.Substring(13, stringData.Length - 16)), ref bRecvData, false, 5000, "");
            if (err != IDTechSDK.RETURN_CODE.IDTECH_SUCCESS)
            {
                stringData = "[IDT_DeviceRKI] " + String.Format("0x{0:X2}", (ushort)err) + "-" + IDTechSDK.errorCode.getErrorString(err) + "\r\n";
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            RandFFFA = Common.getHexStringFromBytes(bRecvData).ToUpper();
            strOutputLog = strOutputLog + "Command 6107 Passed.\r\n";

            stringData = "";
            postData = "{\"FT\":\"7\",\"SN\":\"" + serialnum + RandFFFA;

            retVal = ProcessRKI_LegacyAPI(isTest, postData, ref stringData);
            if (!retVal || String.IsNullOrEmpty(stringData))
            {
                strOutputLog = strOutputLog + stringData + "\r\n";
                return false;
            }

            if (stringData.Substring(9, 4) != "PASS")
            {
                // On a wrong final status the log takes the reply from index 9 and drops its last
                // 2 characters.
                strOutputLog = strOutputLog + stringData.Substring(9, stringData.Length - 11) + "\r\n";
                return false;
            }

            strOutputLog = strOutputLog + "SECURE PASS\r\n";
            strOutputLog = strOutputLog + "Key Loading with RKI was Complete\r\n";
            return retVal;
        }//function ProcessRKILegacySecureMags

        //... Protocol Specific ...//
        private static RETURN_CODE ProcessRKI_IDG(bool isTest, bool isMfg, string serialnum, string stringCSK,
             ref string rkmsBB, ref string strOutputLog
            )
        {
            // IDG-protocol PKI sequence. Each post goes through ProcessRKI, and device commands go
            // through IDT_Device.SharedController. It returns IDTECH_SUCCESS after a final PASS
            // (setting rkmsBB) or DONE (leaving it empty), and COMMAND_FAILED at the first failing
            // step. strOutputLog is added to, never cleared.
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string cmdStringData = "";
            string cmdStringData2 = "";
            string postData = "";
            string postData2 = "";
            byte[] SendData = null;
            string postResponse = "";
            rkmsBB = "";
            int len = 0;

            // The FT 3 body is the serial followed by the CSK hex passed in by the dispatcher.
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK;

            bool rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            // The status word is at characters 9 to 12. Anything shorter than 13 characters throws
            // ArgumentOutOfRangeException out of this method.
            string testStr = postResponse.Substring(9, 4);
            if (testStr != "SEND")
            {
                // On a wrong status the log takes the reply from index 9 and drops the last 3
                // characters.
                strOutputLog += postResponse.Substring(9, postResponse.Length - 12) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            cmdStringData2 = "";
            string serverMessage = "";
            // In manufacturing mode a 4-digit decimal length and that many message characters sit
            // between the prefix and the payload. For example, 0012 followed by 12 characters
            // moves len from 13 to 29. Non-digits make int.Parse throw FormatException.
            if (isMfg)
            {
                int messageLength = int.Parse(postResponse.Substring(len, 4));
                serverMessage = postResponse.Substring(len + 4, messageLength);
                len = len + messageLength + 4;
            }
            strOutputLog += "Message from server\r\n";

            // The payload is split after len characters. Characters 3 and 4 form the field for the
            // key request, and the data runs from index 5, dropping the last 3 characters.
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);


            SendData = Common.getByteArray(cmdStringData);
            int delay = 0;

            byte[] g_RecvData = null;
            // Command 61 03 carries the server's first payload, and delay 0 is used for every
            // device command here.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("03")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Command 6103 Passed.\r\n";
            // The server message is logged only after the device has accepted command 61 03.
            if (isMfg)
            {
                strOutputLog += "Server message: " + serverMessage + "\r\n";
            }

            cmdStringData = "";

            // The key request is built from the fixed FFFD03 function ID and the two-character
            // field from the SEND reply.
            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("21")[0],
                    SendData, ref g_RecvData, delay, false, "");
            // The reply is converted to hex before err is checked. It is used only when the
            // command succeeded.
            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6121 Passed.\r\n";

            // The FT 5 body carries the device's key-request reply.
            postData2 = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdStringData;

            bool rval = ProcessRKI(isTest, isMfg, postData2, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            // SEND11 occupies six characters at index 9.
            testStr = postResponse.Substring(9, 6);
            if (testStr != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Key Request for Load Key Passed.\r\n";

            // The SEND11 reply has no manufacturing message, so the payload is taken right after
            // the 13-character prefix, dropping the last 3 characters.
            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);


            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("07")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 6107 Passed.\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            cmdStringData = "";

            // The verification string uses the field from the SEND11 reply, not the one from the
            // first SEND.
            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            // Command 61 0D goes with null data, and its reply becomes the FT 7 body.
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("0D")[0],
                    null, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 610D Passed.\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            postData2 = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdStringData;

            rval = ProcessRKI(isTest, isMfg, postData2, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 4);
            // A DONE reply finishes the sequence successfully with an empty rkmsBB. EndSecureTask
            // gets the untrimmed reply here, and its result is not checked.
            if (testStr == "DONE")
            {
                strOutputLog += postResponse + "\r\n";
                rkmsBB = "";
                err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
                return RETURN_CODE.IDTECH_SUCCESS;
            }
            // Any status other than DONE or PASS fails, and the full reply is logged.
            if (testStr != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            // rkmsBB is the 64 characters starting at index 5 after the 13-character prefix. A
            // shorter reply throws.
            rkmsBB = postResponse.Substring(5, 64);
            err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);

            return RETURN_CODE.IDTECH_SUCCESS;
        }
        /// <summary>
        /// Same sequence as ProcessRKI_IDG, with ProcessRKI_URL as the transport for every post.
        /// After each request webURL holds the full address used, and the offsets, manufacturing
        /// message handling, DONE and PASS outcomes match the non-URL version.
        /// </summary>
        private static RETURN_CODE ProcessRKI_IDG_URL(bool isTest, bool isMfg, string serialnum, string stringCSK,
             ref string rkmsBB, ref string strOutputLog, ref string webURL
            )
        {
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string cmdStringData = "";
            string cmdStringData2 = "";
            string postData = "";
            string postData2 = "";
            byte[] SendData = null;
            string postResponse = "";
            rkmsBB = "";
            int len = 0;

            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK;

            // ProcessRKI_URL overwrites webURL, so the caller's value is lost as soon as the first
            // post starts.
            bool rv = ProcessRKI_URL(isTest, isMfg, postData, ref postResponse, ref webURL);
            if (!rv)
            {
                strOutputLog += postResponse + "\r\n";

                return RETURN_CODE.COMMAND_FAILED;
            }
            string testStr = postResponse.Substring(9, 4);
            if (testStr != "SEND")
            {
                // A wrong first status logs the reply from index 9, dropping the last 3
                // characters.
                strOutputLog += postResponse.Substring(9, postResponse.Length - 12) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            cmdStringData2 = "";
            string serverMessage = "";
            if (isMfg)
            {
                // The manufacturing reply holds a 4-digit length, then the message, then the
                // payload. len moves past all three parts before the payload is split.
                int messageLength = int.Parse(postResponse.Substring(len, 4));
                serverMessage = postResponse.Substring(len + 4, messageLength);
                len = len + messageLength + 4;
            }
            strOutputLog += "Message from server\r\n";

            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The first payload drops the last 3 characters of the trimmed reply before hex
            // decoding.
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);


            SendData = Common.getByteArray(cmdStringData);
            int delay = 0;

            byte[] g_RecvData = null;
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("03")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6103 Passed." + "\r\n";
            if (isMfg)
            {
                strOutputLog += "Server message: " + serverMessage + "\r\n";
            }

            cmdStringData = "";

            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("21")[0],
                    SendData, ref g_RecvData, delay, false, "");
            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6121 Passed." + "\r\n";

            postData2 = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdStringData;

            // The FT 5 post also goes through ProcessRKI_URL, so webURL is rewritten with the same
            // host choice.
            bool rval = ProcessRKI_URL(isTest, isMfg, postData2, ref postResponse, ref webURL);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 6);
            if (testStr != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Key Request for Load Key Passed." + "\r\n";
            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The SEND11 payload is cut with the same index-5 start and three-character trailing
            // drop.
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);


            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("07")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 6107 Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            cmdStringData = "";

            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("0D")[0],
                    null, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 610D Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            postData2 = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdStringData;

            // The final post keeps updating webURL, so on return it names the address of the FT 7
            // request.
            rval = ProcessRKI_URL(isTest, isMfg, postData2, ref postResponse, ref webURL);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 4);
            // DONE is success with no key block. EndSecureTask gets the untrimmed reply, as in
            // ProcessRKI_IDG.
            if (testStr == "DONE")
            {
                strOutputLog += postResponse + "\r\n";
                rkmsBB = "";
                err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
                return RETURN_CODE.IDTECH_SUCCESS;
            }
            if (testStr != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            // A PASS reply gives 64 characters from index 5 after the prefix is removed.
            rkmsBB = postResponse.Substring(5, 64);

            err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);

            return RETURN_CODE.IDTECH_SUCCESS;
        }

        // MFG Support to process the secure message first
        private static RETURN_CODE ProcessRKI_IDG2(bool isTest, bool isMfg, string serialnum, string stringCSK, string stringCEK,
             ref string rkmsBB, ref string strOutputLog
            )
        {
            // IDG sequence that sends both CSK and CEK in the first request. The steps, offsets
            // and outcomes otherwise match ProcessRKI_IDG. Only two details differ: the
            // wrong-status log takes the whole reply from index 9, and on DONE the prefix is
            // removed before EndSecureTask.
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string cmdStringData = "";
            string cmdStringData2 = "";
            string postData = "";
            string postData2 = "";
            byte[] SendData = null;
            string postResponse = "";
            rkmsBB = "";
            int len = 0;

            // The CEK hex follows the CSK after a field separator. The dispatchers call this only
            // with a non-empty CEK.
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK + "\",\"CEK\":\"" + stringCEK;

            bool rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse + "\r\n";

                return RETURN_CODE.COMMAND_FAILED;
            }
            string testStr = postResponse.Substring(9, 4);
            if (testStr != "SEND")
            {
                // Unlike ProcessRKI_IDG, the failure log keeps the reply from index 9 to its end
                // with nothing dropped.
                strOutputLog += postResponse.Substring(9, postResponse.Length - 9) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            cmdStringData2 = "";
            string serverMessage = "";
            if (isMfg)
            {
                // A non-numeric length field makes int.Parse throw FormatException, which is not
                // caught in this method.
                int messageLength = int.Parse(postResponse.Substring(len, 4));
                serverMessage = postResponse.Substring(len + 4, messageLength);
                len = len + messageLength + 4;
            }
            strOutputLog += "Message from server\r\n";

            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The data passed to command 61 03 runs from index 5 and drops the last 3 characters.
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);

            SendData = Common.getByteArray(cmdStringData);
            int delay = 0;
            byte[] g_RecvData = null;
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("03")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6103 Passed." + "\r\n";
            if (isMfg)
            {
                strOutputLog += "Server message: " + serverMessage + "\r\n";
            }

            cmdStringData = "";

            // The key request uses the field from the first SEND reply, read before cmdStringData
            // is overwritten.
            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("21")[0],
                    SendData, ref g_RecvData, delay, false, "");
            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6121 Passed." + "\r\n";

            postData2 = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdStringData;

            bool rval = ProcessRKI(isTest, isMfg, postData2, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 6);
            if (testStr != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Key Request for Load Key Passed." + "\r\n";

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The SEND11 payload is split with the same offsets. The new field goes into the
            // verification command.
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("07")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 6107 Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            cmdStringData = "";

            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("0D")[0],
                    null, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 610D Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            postData2 = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdStringData;
            rval = ProcessRKI(isTest, isMfg, postData2, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 4);
            if (testStr == "DONE")
            {
                strOutputLog += postResponse + "\r\n";
                // On DONE the 13-character prefix is removed before EndSecureTask gets the rest,
                // and rkmsBB stays empty.
                postResponse = postResponse.Substring(13, postResponse.Length - 13);
                rkmsBB = "";
                err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
                return RETURN_CODE.IDTECH_SUCCESS;
            }
            if (testStr != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            // PASS yields the 64 characters at index 5 of the trimmed reply.
            rkmsBB = postResponse.Substring(5, 64);

            err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);


            return RETURN_CODE.IDTECH_SUCCESS;
        }
        // MFG Support to process the secure message first
        private static RETURN_CODE ProcessRKI_IDG2_URL(bool isTest, bool isMfg, string serialnum, string stringCSK, string stringCEK,
                     ref string rkmsBB, ref string strOutputLog, ref string webURL
            )
        {
            // Two-certificate IDG sequence that reports the service address through webURL. FT 3
            // and FT 5 go through ProcessRKI_URL and FT 7 through ProcessRKI. Both transports
            // choose the host with the same rules, so all three posts reach the same address.
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string cmdStringData = "";
            string cmdStringData2 = "";
            string postData = "";
            string postData2 = "";
            byte[] SendData = null;
            string postResponse = "";
            rkmsBB = "";
            int len = 0;

            // The body carries CSK then CEK, separated as in ProcessRKI_IDG2.
            postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK + "\",\"CEK\":\"" + stringCEK;

            bool rv = ProcessRKI_URL(isTest, isMfg, postData, ref postResponse, ref webURL);
            if (!rv)
            {
                strOutputLog += postResponse + "\r\n";

                return RETURN_CODE.COMMAND_FAILED;
            }
            string testStr = postResponse.Substring(9, 4);
            if (testStr != "SEND")
            {
                // A wrong first status logs from index 9, dropping the last 3 characters.
                strOutputLog += postResponse.Substring(9, postResponse.Length - 12) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            cmdStringData2 = "";
            string serverMessage = "";
            if (isMfg)
            {
                // The 4-digit length sets how far len moves. For example, 0005 and a 5-character
                // message move the payload start to index 22.
                int messageLength = int.Parse(postResponse.Substring(len, 4));
                serverMessage = postResponse.Substring(len + 4, messageLength);
                len = len + messageLength + 4;
            }
            strOutputLog += "Message from server\r\n";

            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);

            SendData = Common.getByteArray(cmdStringData);
            int delay = 0;
            byte[] g_RecvData = null;
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("03")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6103 Passed." + "\r\n";
            if (isMfg)
            {
                strOutputLog += "Server message: " + serverMessage + "\r\n";
            }

            cmdStringData = "";

            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("21")[0],
                    SendData, ref g_RecvData, delay, false, "");
            cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Command 6121 Passed." + "\r\n";

            postData2 = "{\"FT\":\"5\",\"SN\":\"" + serialnum + cmdStringData;

            // This post updates webURL, and it is the last one that does.
            bool rval = ProcessRKI_URL(isTest, isMfg, postData2, ref postResponse, ref webURL);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 6);
            if (testStr != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Key Request for Load Key Passed." + "\r\n";

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            cmdStringData2 = postResponse.Substring(3, 2);
            cmdStringData = postResponse.Substring(5, postResponse.Length - 8);

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("07")[0],
                    SendData, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 6107 Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            cmdStringData = "";

            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2, ref cmdStringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(cmdStringData);
            err = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                    Common.getByteArray("61")[0], Common.getByteArray("0D")[0],
                    null, ref g_RecvData, delay, false, "");
            if (err == RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "Command 610D Passed." + "\r\n";
                cmdStringData = Common.getHexStringFromBytes(g_RecvData).ToUpper();
            }
            else
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            postData2 = "{\"FT\":\"7\",\"SN\":\"" + serialnum + cmdStringData;
            // The FT 7 post uses ProcessRKI, so webURL keeps the address written during the FT 5
            // step.
            rval = ProcessRKI(isTest, isMfg, postData2, ref postResponse);
            if (!rval)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }

            testStr = postResponse.Substring(9, 4);
            if (testStr == "DONE")
            {
                strOutputLog += postResponse + "\r\n";
                // On DONE the prefix is removed before EndSecureTask, matching ProcessRKI_IDG2.
                postResponse = postResponse.Substring(13, postResponse.Length - 13);
                rkmsBB = "";
                err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
                return RETURN_CODE.IDTECH_SUCCESS;
            }
            if (testStr != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            len = 13;
            postResponse = postResponse.Substring(len, postResponse.Length - len);
            // rkmsBB is 64 characters from index 5 of the text after the prefix. A shorter reply
            // throws.
            rkmsBB = postResponse.Substring(5, 64);

            err = IDTechPKI.UMFG.EndSecureTask(ref postResponse);
            return RETURN_CODE.IDTECH_SUCCESS;
        }

        //... Protocol Specific ...//
        private static RETURN_CODE ProcessRKI_NGA(bool isTest, bool isMfg, string serialnum, string stringCSK,
             ref string rkmsBB, ref string strOutputLog)
        {
            // NGA-protocol PKI sequence. Device commands go raw through IDTechComm.sendCommand, or
            // through the SpectrumPro controller for that device type, and command strings come
            // from RKIUtility. It returns IDTECH_SUCCESS with rkmsBB after a final PASS; unlike
            // the IDG paths it has no DONE outcome and does not call EndSecureTask.
            RKIUtility.RKI rki = new RKIUtility.RKI();
            IDTechSDK.RETURN_CODE err;
            string functionID = "FFFD03";
            bool isAugusta = false;
            IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();
            // Augusta S devices use function ID FFFD04 in the key-request and verification
            // builders, and a 10-second timeout in place of 2 seconds.
            if (device_type == IDT_DEVICE_Types.IDT_DEVICE_AUGUSTAS)
            {
                functionID = "FFFD04";
                isAugusta = true;
            }
            string postResponse = "";
            string stringData = "";
            string stringData2 = "";
            byte[] SendData;
            byte[] recvData = new byte[1024];
            rkmsBB = "";
            // strOutputLog is cleared here, so any line the caller wrote before this call, such as
            // the certificate kind, is lost.
            strOutputLog = "";
            string postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK;
            bool rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }
            string testStr = postResponse.Substring(9, 4);
            if (testStr != "SEND")
            {
                // A wrong first status logs from index 12, dropping the last 3 characters.
                strOutputLog += postResponse.Substring(12, postResponse.Length - 15) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return RETURN_CODE.COMMAND_FAILED;
            }
            strOutputLog += "Message from server\r\n";
            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            stringData = postResponse.Substring(3, 2);
            // After the 13-character prefix, characters 3 and 4 form the field, and the raw
            // command data runs from index 5, dropping the last 10 characters. For a 60-character
            // remainder that is 45 characters of hex.
            stringData2 = postResponse.Substring(5, postResponse.Length - 15);
            SendData = Common.getByteArray(stringData2);
            int timeout = 2000;
            if (isAugusta)
                timeout = 10000;

            // An empty payload is not sent. It sets DEVICE_RESPONSE_INVALID and fails at the check
            // below.
            if (SendData.Length < 1)
            {
                err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            }
            else
            {
                err = IDTechSDK.IDTechComm.sendCommand(SendData, ref recvData, false, timeout, "");
                // A successful transport can still carry a 0x7F error frame. Three bytes give a
                // big-endian code; for example, 7F 00 05 becomes code 5. Any other length becomes
                // DEVICE_RESPONSE_INVALID.
                if (err == RETURN_CODE.IDTECH_SUCCESS && recvData.Length > 0 && recvData[0] == 0x7F)
                {
                    if (recvData.Length == 3)
                        err = (RETURN_CODE)((recvData[1] << 8) + recvData[2]);
                    else
                        err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
                }
            }

            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            stringData2 = "";
            // RKIUtility builds the key request from the field and the function ID chosen above,
            // so Augusta S gets FFFD04 here.
            bool rvCmd = rki.cmdStringKeyRequestWithFunctionID(stringData, functionID, ref stringData2);
            if (!rvCmd)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(stringData2);
            err = IDTechSDK.IDTechComm.sendCommand(SendData, ref recvData, false, timeout, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                // When the send fails and the reply is a 3-byte 0x7F frame, the device's own code
                // replaces the transport error and is logged as well.
                if (recvData.Length == 3 && recvData[0] == 0x7F)
                {
                    err = (RETURN_CODE)((recvData[1] << 8) + recvData[2]);
                    strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                }
            }

            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            // The whole reply buffer becomes upper-case hex for the FT 5 post.
            stringData2 = Common.getHexStringFromBytes(recvData).ToUpper();
            strOutputLog += "Command 6121 Passed.\r\n";

            postData = "{\"FT\":\"5\",\"SN\":\"" + serialnum + stringData2;
            rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }
            testStr = postResponse.Substring(9, 6);
            if (testStr != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Key Request for Load Key Passed.\r\n";
            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            stringData = postResponse.Substring(3, 2);
            // The SEND11 payload is cut with the same offsets, dropping the last 10 characters.
            // The new field drives the verification command.
            stringData2 = postResponse.Substring(5, postResponse.Length - 15);

            bool keyLoaded = false;
            byte[] loadResponse = null;
            // Spectrum Pro devices get the load data as a hex string through their own controller.
            // Every other device gets decoded bytes through IDTechComm.
            if (device_type == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                err = IDTechSDK.IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(stringData2, false, ref loadResponse, timeout, false);
            }
            else
            {
                SendData = Common.getByteArray(stringData2);
                err = IDTechSDK.IDTechComm.sendCommand(SendData, ref loadResponse, false, timeout, "");
            }

            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            // The load counts as confirmed only when the reply's first byte is 0. Any other first
            // byte, or an empty reply, returns DEVICE_RESPONSE_INVALID.
            if (loadResponse.Length != 0 && loadResponse[0] == 0)
            {
                keyLoaded = true;
            }

            if (!keyLoaded)
            {
                strOutputLog += "ERROR: Key load was not confirmed.\r\n";
                return RETURN_CODE.DEVICE_RESPONSE_INVALID;
            }

            strOutputLog += "Command 6107 Passed.\r\n";

            stringData2 = "";
            // Spectrum Pro uses the verification builder without a function ID. Other devices pass
            // FFFD03, or FFFD04 on Augusta S.
            if (device_type == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                rvCmd = rki.cmdStringKeyVerification(stringData, ref stringData2);
            }
            else
            {
                rvCmd = rki.cmdStringKeyVerificationFunctionID(stringData, functionID, ref stringData2);
            }

            if (!rvCmd)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            // The verification command goes over the same channel the key load used for this
            // device type.
            if (device_type == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                err = IDTechSDK.IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(stringData2, false, ref loadResponse, timeout, false);
            }
            else
            {
                SendData = Common.getByteArray(stringData2);
                err = IDTechSDK.IDTechComm.sendCommand(SendData, ref loadResponse, false, timeout, "");
            }

            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Command 610D Passed.\r\n";
            // The verification reply is converted to hex and posted as FT 7.
            stringData2 = Common.getHexStringFromBytes(loadResponse).ToUpper();
            postData = "{\"FT\":\"7\",\"SN\":\"" + serialnum + stringData2;

            rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }
            testStr = postResponse.Substring(9, 4);
            if (testStr != "PASS")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            // rkmsBB is the 64 characters at index 5 after the 13-character prefix is removed.
            rkmsBB = postResponse.Substring(5, 64);
            return RETURN_CODE.IDTECH_SUCCESS;
        }//function ProcessRKI_NGA

        //... Protocol Specific ...//
        private static RETURN_CODE ProcessRKI_NGA2(bool isTest, bool isMfg, string serialnum, string stringCSK, string stringCEK,
             ref string rkmsBB, ref string strOutputLog)
        {
            // NGA sequence that sends both CSK and CEK. Command strings come from IDTechPKI with
            // the fixed FFFD03 function ID. The first two device commands go through IDTechComm,
            // and the key load and verification go through the SpectrumPro controller whatever the
            // device type. It returns IDTECH_SUCCESS with rkmsBB after PASS.
            IDTechSDK.RETURN_CODE err;
            string cmdString = "FFFD03";
            string postResponse = "";
            string stringData = "";
            string cmdStringData2 = "";
            byte[] SendData;
            byte[] recvData = new byte[1024];
            // The 10-second timeout applies to every device command in this sequence.
            int timeout = 10000;
            rkmsBB = "";
            strOutputLog = "";

            string postData = "{\"FT\":\"3\",\"SN\":\"" + serialnum + stringCSK + "\",\"CEK\":\"" + stringCEK;
            // Both certificates are written to the log in full hex before anything is posted.
            strOutputLog += "CSK: " + stringCSK + "\r\n";
            strOutputLog += "CEK: " + stringCEK + "\r\n";

            bool rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }
            string testStr = postResponse.Substring(9, 4);
            if (testStr != "SEND")
            {
                // A wrong first status logs from index 12, dropping the last 3 characters, as in
                // ProcessRKI_NGA.
                strOutputLog += postResponse.Substring(12, postResponse.Length - 15) + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Message from server\r\n";
            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The first payload drops the last 10 characters. The field at characters 3 and 4 is
            // kept for the key request.
            stringData = postResponse.Substring(5, postResponse.Length - 15);
            SendData = Common.getByteArray(stringData);

            if (SendData.Length < 1)
            {
                err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
            }
            else
            {
                err = IDTechSDK.IDTechComm.sendCommand(SendData, ref recvData, false, timeout, "");
                // A 3-byte 0x7F frame turns into the device's big-endian error code, and other
                // 0x7F lengths become DEVICE_RESPONSE_INVALID.
                if (err == RETURN_CODE.IDTECH_SUCCESS && recvData.Length > 0 && recvData[0] == 0x7F)
                {
                    if (recvData.Length == 3)
                        err = (RETURN_CODE)((recvData[1] << 8) + recvData[2]);
                    else
                        err = RETURN_CODE.DEVICE_RESPONSE_INVALID;
                }
            }

            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            stringData = "";
            // IDTechPKI builds the key request with FFFD03 for every device, unlike
            // ProcessRKI_NGA's per-device function ID.
            err = IDTechPKI.RKI.Create_KeyRequestCommandString(cmdString, cmdStringData2, ref stringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            SendData = Common.getByteArray(stringData);
            err = IDTechSDK.IDTechComm.sendCommand(SendData, ref recvData, false, timeout, "");
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                // On a failed send, a 3-byte 0x7F reply supplies the more specific code, which is
                // also logged.
                if (recvData.Length == 3 && recvData[0] == 0x7F)
                {
                    err = (RETURN_CODE)((recvData[1] << 8) + recvData[2]);
                    strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                }
            }

            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Command 6121 Passed.\r\n";
            stringData = Common.getHexStringFromBytes(recvData).ToUpper();
            postData = "{\"FT\":\"5\",\"SN\":\"" + serialnum + stringData;
            rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }
            testStr = postResponse.Substring(9, 6);
            if (testStr != "SEND11")
            {
                strOutputLog += postResponse + "\r\n";
                strOutputLog += "ERROR: Did not receive the correct response 'SEND11'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Key Request for Load Key Passed.\r\n";
            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            cmdStringData2 = postResponse.Substring(3, 2);
            // The SEND11 payload is cut with the same offsets. Its field replaces the earlier one
            // for the verification command.
            stringData = postResponse.Substring(5, postResponse.Length - 15);

            bool keyLoaded = false;
            byte[] loadResponse = null;
            // The key load always goes through the SpectrumPro controller as a hex string,
            // whatever device is connected.
            err = IDTechSDK.IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(stringData, false, ref loadResponse, timeout, false);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            // A first reply byte of 0 confirms the load. Any other value, or an empty reply, fails
            // with DEVICE_RESPONSE_INVALID.
            if (loadResponse.Length != 0 && loadResponse[0] == 0)
            {
                keyLoaded = true;
            }

            if (!keyLoaded)
            {
                strOutputLog += "ERROR: Key load was not confirmed.\r\n";
                return RETURN_CODE.DEVICE_RESPONSE_INVALID;
            }

            stringData = "";
            err = IDTechPKI.RKI.Create_KeyVerificationCommandString(cmdString, cmdStringData2, ref stringData);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            // The verification reply goes into recvData, and its hex becomes the FT 7 body.
            err = IDTechSDK.IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(stringData, false, ref recvData, timeout, false);
            if (err != RETURN_CODE.IDTECH_SUCCESS)
            {
                strOutputLog += "ERROR: " + String.Format("0x{0:X2}", (ushort)err) + "\r\n";
                return RETURN_CODE.COMMAND_FAILED;
            }

            strOutputLog += "Command 610D Passed.\r\n";
            stringData = Common.getHexStringFromBytes(recvData).ToUpper();
            postData = "{\"FT\":\"7\",\"SN\":\"" + serialnum + stringData;
            rv = ProcessRKI(isTest, isMfg, postData, ref postResponse);
            if (!rv)
            {
                strOutputLog += postResponse;
                return RETURN_CODE.COMMAND_FAILED;
            }
            testStr = postResponse.Substring(9, 4);
            // A wrong final status logs only a fixed message, without the server reply.
            if (testStr != "PASS")
            {
                strOutputLog += "ERROR: Did not receive the correct response 'PASS'";
                return RETURN_CODE.COMMAND_FAILED;
            }

            postResponse = postResponse.Substring(13, postResponse.Length - 13);
            // PASS yields the 64 characters at index 5 of the trimmed reply. A shorter reply
            // throws.
            rkmsBB = postResponse.Substring(5, 64);
            return RETURN_CODE.IDTECH_SUCCESS;
        }
    }//class API
}//namespace RKIWeb
