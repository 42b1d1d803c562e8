// Stand-in for the card reader SDK's types: the enums, the transaction data and the callback
// that 001, 002 and 003 use. Values are this stand-in's own.
using System;

namespace IDTechSDK
{
    public enum RETURN_CODE
    {
        RETURN_CODE_DO_SUCCESS = 0,
        IDTECH_SUCCESS = 0,
        VP3300_RETURN_CODE_DO_SUCCESS = 0,
        RETURN_CODE_ERR_DISCONNECT = 0x0001,
        VP3300_RETURN_CODE_ERR_INVALIDARGUMENT = 0x0002,
        VP3300_RETURN_CODE_NOT_READY = 0x0003,
        VP3300_RETURN_CODE_CMD_NOT_AVAILABLE = 0x0004,
        VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE = 0x0005,
        DEVICE_RESPONSE_INVALID = 0x0006,
        COMMAND_FAILED = 0x0007,
        RETURN_CODE_ERR_TIMEOUT = 0x0008,
        RETURN_CODE_NOT_SUPPORTED = 0x0009,
        P2_FRAME_ERROR = 0x0301,
        P2_UNKNOWN_COMMAND = 0x0302,
        P2_INVALID_PARAMETER = 0x0303,
        P2_FAILED = 0x030A,
        NGA_UNKNOWN_COMMAND = 0x7F01,
        NGA_NO_KEY_SESSION = 0x7F02,
        NGA_WRONG_FUNCTION = 0x7F03,
        NGA_KEY_REFUSED = 0x7F04,
    }

    public enum DeviceState
    {
        DEVICE_STATE_TO_CONNECT, DEVICE_STATE_DefaultDeviceTypeChange, DEVICE_STATE_OK, DEVICE_STATE_OFF,
        DEVICE_STATE_ERROR, DEVICE_STATE_TRANS_DATA, DEVICE_STATE_IN, DEVICE_STATE_OUT, DEVICE_STATE_CMD_TIMEOUT,
        DEVICE_STATE_UserInterfaceRequest, DEVICE_STATE_MSRDecodeError, DEVICE_STATE_SwipeTimeout,
        DEVICE_STATE_TransactionCancelled, DEVICE_STATE_DeviceTimeout, DEVICE_STATE_TransactionFailed,
        DEVICE_STATE_EMVCALLBACK
    }

    public enum IDT_DEVICE_Types
    {
        IDT_DEVICE_NONE, IDT_DEVICE_KIOSK_III, IDT_DEVICE_SPECTRUM_PRO, IDT_DEVICE_AUGUSTAS, IDT_DEVICE_HYDRAC,
        IDT_DEVICE_VP300, IDT_DEVICE_VP3300, IDT_DEVICE_SECUREMAG
    }

    public enum DEVICE_PROTOCOL_Types { DEVICE_PROTOCOL_UNKNOWN, DEVICE_PROTOCOL_IDG, DEVICE_PROTOCOL_NGA, DEVICE_PROTOCOL_VP3300 }

    public enum DEVICE_INTERFACE_Types { DEVICE_INTERFACE_UNKNOWN, DEVICE_INTERFACE_USB, DEVICE_INTERFACE_SERIAL }

    [Flags]
    public enum CARD_ACTION
    {
        CONTACT_INSERT = 0x01, CONTACT_INSERT_AGAIN = 0x02, CONTACT_REMOVE = 0x04, MSR_SWIPE = 0x08,
        MSR_SWIPE_AGAIN = 0x10, CTLS_TAP = 0x20, CTLS_TAP_AGAIN = 0x40
    }

    public enum EVENT_TRANSACTION_DATA_Types { EVENT_TRANSACTION_DATA_UNKNOWN, EVENT_TRANSACTION_DATA_Event_OK, EVENT_TRANSACTION_DATA_EmvCardDataResp }

    public enum CAPTURE_CARD_TYPE { UNKNOWN, CONTACT, CTLS_EMV, CTLS_MSD, MSR }

    public enum CAPTURE_ENCRYPT_TYPE { NONE, TDES, AES }

    public enum EMV_RESULT_CODE
    {
        NO_RESULT, APPROVED, APPROVED_OFFLINE, DECLINED_OFFLINE, DECLINED, GO_ONLINE, CALL_YOUR_BANK, NOT_ACCEPTED,
        FALLBACK_TO_MSR, TIMEOUT, AUTHENTICATE_TRANSACTION, SWIPE_NON_ICC, CTLS_ANOTHER_CARD,
        CTLS_TRANSACTION_TERMINATE, CTLS_TRANSACTION_TERMINATE_TRY_ANOTHER_INTERFACE
    }

    public delegate void CallBack(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData cardData,
        EMV_Callback emvCallback, RETURN_CODE transactionResultCode);

    public class EMV_Callback
    {
    }

    public class IDTTransactionData
    {
        public EVENT_TRANSACTION_DATA_Types Event;
        public byte[] msr_rawData = new byte[0];
        public string device_RSN;
        public int msr_track1Length, msr_track2Length, msr_track3Length;
        public string msr_track1, msr_track2, msr_track3;
        public byte[] msr_encTrack1, msr_encTrack2, msr_encTrack3, msr_hashTrack1, msr_hashTrack2, msr_hashTrack3, msr_KSN;
        public byte[] emv_clearingRecord, emv_unencryptedTags, emv_encryptedTags, emv_maskedTags;
        public bool emv_hasAdvise, emv_hasReversal;
        public int iccPresent, isCTLS;
        public CAPTURE_CARD_TYPE captureCardType;
        public CAPTURE_ENCRYPT_TYPE captureEncryptType;
        public EMV_RESULT_CODE emv_resultCode;
    }

    public static class errorCode
    {
        public static string getErrorString(RETURN_CODE code)
        {
            switch (code)
            {
                case RETURN_CODE.RETURN_CODE_DO_SUCCESS: return "Success";
                case RETURN_CODE.RETURN_CODE_ERR_DISCONNECT: return "No reader connected";
                case RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT: return "Invalid argument";
                case RETURN_CODE.VP3300_RETURN_CODE_NOT_READY: return "Not ready";
                case RETURN_CODE.VP3300_RETURN_CODE_CMD_NOT_AVAILABLE: return "Command not available";
                case RETURN_CODE.VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE: return "Waiting for the reader's response";
                case RETURN_CODE.DEVICE_RESPONSE_INVALID: return "Invalid response from the reader";
                case RETURN_CODE.COMMAND_FAILED: return "Command failed";
                case RETURN_CODE.RETURN_CODE_ERR_TIMEOUT: return "Timeout waiting for the reader";
                case RETURN_CODE.RETURN_CODE_NOT_SUPPORTED: return "Not supported by this SDK";
                case RETURN_CODE.P2_FRAME_ERROR: return "Reader: bad frame or check value";
                case RETURN_CODE.P2_UNKNOWN_COMMAND: return "Reader: unknown command";
                case RETURN_CODE.P2_INVALID_PARAMETER: return "Reader: invalid parameter";
                case RETURN_CODE.P2_FAILED: return "Reader: command failed";
                case RETURN_CODE.NGA_UNKNOWN_COMMAND: return "Reader: unknown key command";
                case RETURN_CODE.NGA_NO_KEY_SESSION: return "Reader: no key-loading step pending";
                case RETURN_CODE.NGA_WRONG_FUNCTION: return "Reader: wrong key function id";
                case RETURN_CODE.NGA_KEY_REFUSED: return "Reader: key refused";
            }
            return "Unknown error";
        }
    }
}
