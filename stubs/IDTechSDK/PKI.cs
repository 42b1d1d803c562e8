// Stand-in for the card reader SDK's key-injection helpers (IDTechPKI, RKIUtility): certificate checks
// and the reader's key commands. A key command's data is its function id (FFFD03, or FFFD04 on an
// AugustaS) and the key slot; the verification command uses FFFB with the same last byte.
using System;
using System.Security.Cryptography.X509Certificates;
using IDTechSDK;

namespace IDTechPKI
{
    public static class RKI
    {
        /// <summary>True for a certificate (DER) whose issuer names TEST; false for any other or for bytes that don't parse.</summary>
        public static bool isTestCert(byte[] cert)
        {
            try
            {
                return new X509Certificate2(cert).Issuer.ToUpperInvariant().Contains("TEST");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static RETURN_CODE Create_KeyRequestCommandString(string functionId, string slot, ref string command)
        {
            return Build(functionId, functionId, slot, ref command);
        }

        public static RETURN_CODE Create_KeyVerificationCommandString(string functionId, string slot, ref string command)
        {
            return Build(functionId, "FFFB" + functionId.Substring(4), slot, ref command);
        }

        static RETURN_CODE Build(string functionId, string code, string slot, ref string command)
        {
            if (functionId.Length != 6 || !functionId.StartsWith("FFFD") || slot.Length != 2 || Common.getByteArray(slot).Length != 1)
                return RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT;
            command = code + slot;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }

    public static class UMFG
    {
        /// <summary>Ends the reader's key-loading session; response gets the reader's reply as hex.</summary>
        public static RETURN_CODE EndSecureTask(ref string response)
        {
            byte[] reply = null;
            RETURN_CODE rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x61, 0x0F, null, ref reply, 0, false, "");
            response = Common.getHexStringFromBytes(reply);
            return rt;
        }
    }
}

namespace RKIUtility
{
    /// <summary>The raw NGA key commands.</summary>
    public class RKI
    {
        public bool cmdStringKeyRequestWithFunctionID(string slot, string functionId, ref string command)
        {
            return IDTechPKI.RKI.Create_KeyRequestCommandString(functionId, slot, ref command) == RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        public bool cmdStringKeyVerification(string slot, ref string command)
        {
            return cmdStringKeyVerificationFunctionID(slot, "FFFD03", ref command);
        }

        public bool cmdStringKeyVerificationFunctionID(string slot, string functionId, ref string command)
        {
            return IDTechPKI.RKI.Create_KeyVerificationCommandString(functionId, slot, ref command) == RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }
}
