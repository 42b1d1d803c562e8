// Stand-in for the card reader SDK's key-injection helpers (IDTechPKI, RKIUtility).
using System;
using IDTechSDK;

namespace IDTechPKI
{
    public static class RKI
    {
        public static bool isTestCert(byte[] cert) { throw new NotSupportedException(); }
        public static RETURN_CODE Create_KeyRequestCommandString(string functionId, string slot, ref string command) { throw new NotSupportedException(); }
        public static RETURN_CODE Create_KeyVerificationCommandString(string functionId, string slot, ref string command) { throw new NotSupportedException(); }
    }

    public static class UMFG
    {
        public static RETURN_CODE EndSecureTask(ref string response) { throw new NotSupportedException(); }
    }
}

namespace RKIUtility
{
    public class RKI
    {
        public bool cmdStringKeyRequestWithFunctionID(string slot, string functionId, ref string command) { throw new NotSupportedException(); }
        public bool cmdStringKeyVerification(string slot, ref string command) { throw new NotSupportedException(); }
        public bool cmdStringKeyVerificationFunctionID(string slot, string functionId, ref string command) { throw new NotSupportedException(); }
    }
}
