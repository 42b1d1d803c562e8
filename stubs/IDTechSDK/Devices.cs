// Stand-in for the card reader SDK's device classes: the calls that 001, 002 and 003 make, each
// sent to the reader stand-in as a command frame.
using System;
using System.Collections.Generic;

namespace IDTechSDK
{
    public class IDT_Device
    {
        public static bool _forceOnline;
        public static int _timeout;
        public static IDT_Device SharedController = new IDT_Device();

        public static IDT_DEVICE_Types getDeviceType()
        {
            IDTechComm c = IDTechComm.comm;
            return c == null ? IDT_DEVICE_Types.IDT_DEVICE_NONE : c.deviceType;
        }

        public static DEVICE_INTERFACE_Types getConnectionType()
        {
            IDTechComm c = IDTechComm.comm;
            return c == null ? DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN : c.connection;
        }

        public static DEVICE_PROTOCOL_Types getProtocolType()
        {
            switch (getDeviceType())
            {
                case IDT_DEVICE_Types.IDT_DEVICE_NONE: return DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN;
                case IDT_DEVICE_Types.IDT_DEVICE_VP3300: return DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300;
                case IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III:
                case IDT_DEVICE_Types.IDT_DEVICE_VP300: return DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG;
            }
            return DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA;
        }

        /// <summary>The stand-in reads every reply directly, so there is no check to bypass.</summary>
        public static bool setbypassCheck(bool bypass, string id)
        {
            return true;
        }

        /// <summary>Sends a P2 command with its two code bytes and data; gives the reply's data.</summary>
        public RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response,
            int timeout, bool noResponse, string id)
        {
            return IDTechComm.sendCommand(Common.grsiP2Command(command, subCommand, data), ref response, false, "");
        }

        /// <summary>Sends a raw (unframed) command given as hex; gives the raw reply.</summary>
        public RETURN_CODE device_sendDataCommand_ext(string command, bool calcNext, ref byte[] response, int timeout,
            bool noResponse, string id = "")
        {
            return IDTechComm.sendCommand(Common.getByteArray(command), ref response, false, "");
        }

        public RETURN_CODE device_setBurstMode(byte mode)
        {
            byte[] reply = null;
            RETURN_CODE rt = IDTechComm.sendCommand(Common.grsiP2Command(0x04, 0x00, new byte[] { mode }), ref reply, false, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS) IDTechComm.comm.burstMode = mode != 0;
            return rt;
        }

        public RETURN_CODE device_setPollMode(byte mode)
        {
            byte[] reply = null;
            RETURN_CODE rt = IDTechComm.sendCommand(Common.grsiP2Command(0x01, 0x01, new byte[] { mode }), ref reply, false, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS) IDTechComm.comm.autoPoll = mode != 0;
            return rt;
        }
    }

    public class IDT_SpectrumPro : IDT_Device
    {
        public static new IDT_SpectrumPro SharedController = new IDT_SpectrumPro();
    }

    public class IDT_KioskIII : IDT_Device
    {
        public static new IDT_KioskIII SharedController = new IDT_KioskIII();

        /// <summary>Registers the one callback; at the first registration the SDK finds the reader on USB.</summary>
        public static void setCallback(CallBack callback)
        {
            IDTechComm.callback = callback;
            if (IDTechComm.comm == null) IDTechComm.Connect(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
        }

        public static void useUSB()
        {
            IDTechComm.Connect(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
        }

        public static void useSerialPort(int port)
        {
            IDTechComm.Connect(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL);
        }

        public RETURN_CODE device_getFirmwareVersion(ref string version)
        {
            byte[] reply = null;
            RETURN_CODE rt = IDTechComm.sendCommand(Common.grsiP2Command(0x29, 0x00), ref reply, false, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS) version = System.Text.Encoding.ASCII.GetString(reply);
            return rt;
        }

        /// <summary>Puts the amounts and the transaction type into the tags and activates the
        /// transaction; one waiting for the card counts as started.</summary>
        public RETURN_CODE ctls_startTransaction(double amount, double amtOther, int type, int category, int timeout,
            byte[] tags, bool forceOnline)
        {
            Dictionary<string, string> tlv = Common.processTLVUnencrypted(tags, true);
            tlv["9F02"] = ((long)Math.Round(amount * 100)).ToString("D12");
            tlv["9F03"] = ((long)Math.Round(amtOther * 100)).ToString("D12");
            tlv["9C"] = type.ToString("X2");
            RETURN_CODE rt = KioskIII_ctls.IDTech_ctls.ctls_activateTransactionKIII(timeout, Common.encodeTags(tlv), forceOnline);
            return rt == RETURN_CODE.VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE ? RETURN_CODE.RETURN_CODE_DO_SUCCESS : rt;
        }

        public RETURN_CODE ctls_cancelTransaction()
        {
            byte[] reply = null;
            return IDTechComm.sendCommand(Common.grsiP2Command(0x05, 0x01), ref reply, false, "");
        }
    }
}
