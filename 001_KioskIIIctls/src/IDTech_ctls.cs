/*
 * Wraps contactless reader commands: reading terminal TLV data, turning the level-2 application on
 * or off, and starting a transaction. Each method builds a command frame with grsiP2Command,
 * rejects it if it is shorter than a minimum length, sends it through IDTechComm, and maps the
 * reply bytes to a RETURN_CODE. The two activate methods share their steps: decode the caller's
 * tags into a dictionary, switch off burst and poll modes on the connection profile when they are
 * set, arm a possible response, then send a one-byte hex timeout followed by the encoded tags. The
 * KIII variant uses its own profile, listen timeout and send path, and resets the USB bus before
 * sending.
 */
using System;
using System.Collections.Generic;


namespace KioskIII_ctls
{
    internal partial class IDTech_ctls
    {
        /// <summary>
        /// Fills tlv with the terminal data TLV; tlv keeps its old value on every path except a
        /// zero status byte.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] result = new byte[300];
            byte[] p2cmd = IDTechSDK.Common.grsiP2Command(196, 2);
            if (p2cmd.Length < 4)
            {
                return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT;
            }
            else
            {
                IDTechSDK.RETURN_CODE r = IDTechSDK.IDTechComm.sendCommand(p2cmd, ref result, false, "");
                if (r != IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS)
                {
                    return r;
                }
                // A two-byte reply that starts with zero means the reader does not offer this
                // command.
                if (result.Length == 2 && result[0] == 0)
                {
                    return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_CMD_NOT_AVAILABLE;
                }
                else
                {
                    // The status and length fields normally start at byte 1. If the reply has at
                    // least eight bytes and byte 6 is 8 or 32, they are read six bytes further in,
                    // so the status is at result[7] and the length at result[8..9].
                    int offset = 0;
                    if (result.Length >= 8)
                    {
                        if (result[6] == 8 || result[6] == 32)
                        {
                            offset = 6;
                        }
                    }
                    // The status byte comes just before the two length bytes.
                    if (result[1 + offset] != 0)
                    {
                        return IDTechSDK.Common.getIDGError(result[offset], result[1 + offset]);
                    }
                    else
                    {
                        // The length is stored low byte first. For example, bytes 0x2C, 0x01 give
                        // 44 + 1*256 = 300 bytes, copied from index 4 + offset.
                        tlv = new byte[result[2 + offset] + result[3 + offset] * 256];
                        Array.Copy(result, 4 + offset, tlv, 0, tlv.Length);
                        return r;
                    }
                }
            }
        }

        public static IDTechSDK.RETURN_CODE ctls_enableL2Application(bool enable)
        {
            // The payload is one flag byte: 1 to enable, 0 to disable.
            byte[] p2cmd = IDTechSDK.Common.grsiP2Command(96, 20, new byte[] { (byte)(enable ? 1 : 0) });
            byte[] result = new byte[100];
            if (p2cmd.Length < 9)
            {
                return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT;
            }
            else
            {
                IDTechSDK.RETURN_CODE r = IDTechSDK.IDTechComm.sendCommand(p2cmd, ref result, false, "");
                if (r != IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS)
                {
                    return r;
                }
                else
                {
                    // A reply whose first byte is zero is success, and r is returned unchanged.
                    if (result[0] != 0x00)
                    {
                        if (result.Length == 10 || result.Length == 12)
                        {

                            // For a 10- or 12-byte reply with byte 2 zero, bytes 8 and 9 form a
                            // big-endian code. For example, 0x01, 0x02 gives 258.
                            if (result[2] == 0x00)
                            {
                                return (IDTechSDK.RETURN_CODE)((result[8] << 8) + result[9]);
                            }

                        }
                        // Otherwise, a 12-byte reply with byte 10 zero offsets byte 11 from
                        // 0x10000. For example, 0x05 gives 0x10005.
                        if (result.Length == 12 && result[10] == 0x00)
                        {
                            return (IDTechSDK.RETURN_CODE)(0x10000 + result[11]);
                        }
                        // Any other reply with a nonzero first byte is reported as not available.
                        return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_CMD_NOT_AVAILABLE;

                    }
                    return r;
                }

            }

        }

        /// <summary> Activates a transaction.
        /// </summary>
        /// <param name="timeout">time from 0-255 seconds</param>
        public static IDTechSDK.RETURN_CODE ctls_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            // The timeout must fit in one byte, because it is sent as two hex digits.
            if (timeout < 0 || timeout > 255)
            {
                return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT;
            }
            IDTechSDK.IDTechComm.setFastEMV(isFastEMV, "");
            IDTechSDK.IDTechComm comm = IDTechSDK.IDTechComm.currentComm("");
            byte[] result = new byte[300];
            byte[] p2cmd;
            bool checkForAck = false;
            // The listen timeout is one second shorter than the device timeout, in milliseconds. A
            // timeout of 30 gives 29000, and a timeout of 0 gives -1000.
            IDTechSDK.IDTechComm.setListenTimeout((timeout - 1) * 1000, "");

            // These statics on IDT_Device keep the last request's settings for other code that
            // reads them.
            IDTechSDK.IDT_Device._forceOnline = forceOnline;
            IDTechSDK.IDT_Device._timeout = timeout;

            // A null tag array is treated as empty, so the command carries only the timeout.
            if (tags == null) tags = new byte[0];

            Dictionary<string, string> tlv = IDTechSDK.Common.processTLVUnencrypted(tags, true);

            IDTechSDK.IDTechComm c = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), "");
            if (c != null)
            {
                // Burst and poll modes are switched off before activation; the bypass check is set
                // before each mode change.
                if (c.burstMode)
                {
                    IDTechSDK.IDT_Device.setbypassCheck(true, "");
                    IDTechSDK.IDT_Device.SharedController.device_setBurstMode(0x00);
                }
                if (c.autoPoll)
                {
                    IDTechSDK.IDT_Device.setbypassCheck(true, "");
                    IDTechSDK.IDT_Device.SharedController.device_setPollMode(0x00);
                }
            }

            IDTechSDK.IDTechComm.possibleResponse("");
            // The payload is the timeout as two hex digits followed by the encoded tags. For
            // example, a timeout of 30 gives 0x1E and then the tag bytes.
            p2cmd = IDTechSDK.Common.grsiP2Command(185, 109, IDTechSDK.Common.getByteArray(timeout.ToString("X2") + IDTechSDK.Common.getHexStringFromBytes(IDTechSDK.Common.encodeTags(tlv))));
            IDTechSDK.RETURN_CODE r = IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_NOT_READY;
            if (p2cmd.Length < 4)
            {
                return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT;
            }

            r = IDTechSDK.IDTechComm.sendCommand(p2cmd, ref result, checkForAck, 0, "");

            // A raw -3 is recast as waiting for a listen response. Otherwise, a reply with a
            // nonzero byte 2 and byte 3 equal to 0xFD, 0xFC or 0xFE cancels the wait for more data
            // and returns the error built from bytes 0 and 1.
            if ((int)r == -3) r = IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE;
            else if (result.Length > 3 && result[2] != 0 && result[3] == 0xFD)
            {
                IDTechSDK.IDTechComm.cancelWaitForAdditionalData("");
                return IDTechSDK.Common.getIDGError(result[0], result[1]);
            }
            else if (result.Length > 3 && result[2] != 0)
            {
                if (result[3] == 0xFC || result[3] == 0xFE)
                {
                    IDTechSDK.IDTechComm.cancelWaitForAdditionalData("");
                    return IDTechSDK.Common.getIDGError(result[0], result[1]);
                }
            }
            // Only success or waiting goes on to flag the EMV event.
            if (r != IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS && r != IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE) return r;
           
            // The flag is set on the connection captured before the send.
            if (comm != null) comm.emvEvent = true;

            return r;
        }

        public static IDTechSDK.RETURN_CODE ctls_activateTransactionKIII(int timeout, byte[] tags, bool forceOnline)
        {
            byte[] result = new byte[300];
            byte[] p2cmd;
            bool checkForAck = false;

            // The command carries a 30-second timeout whatever the argument was, sent as 0x1E,
            // with a listen timeout of 30000 ms.
            timeout = 30;
            IDTechSDK.IDTechComm.setListenTimeoutKIII(timeout * 1000);

            if (tags == null)
            {
                tags = new byte[0];
            }

            Dictionary<string, string> tlv = IDTechSDK.Common.processTLVUnencrypted(tags, true);

            // The KIII profile takes the place of the device-type and connection-type lookup.
            IDTechSDK.IDTechComm c = IDTechSDK.Profile.KioskIIIComm;
            if (c != null)
            {
                if (c.burstMode)
                {
                    IDTechSDK.IDT_Device.setbypassCheck(true, "");
                    IDTechSDK.IDT_Device.SharedController.device_setBurstMode(0x00);
                }
                if (c.autoPoll)
                {
                    IDTechSDK.IDT_Device.setbypassCheck(true, "");
                    IDTechSDK.IDT_Device.SharedController.device_setPollMode(0x00);
                }
            }

            IDTechSDK.IDTechComm.possibleResponseKIII();
            p2cmd = IDTechSDK.Common.grsiP2CommandKIII(185, 109, IDTechSDK.Common.getByteArray(timeout.ToString("X2") + IDTechSDK.Common.getHexStringFromBytes(IDTechSDK.Common.encodeTags(tlv))));
            IDTechSDK.RETURN_CODE r = IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_NOT_READY;
            if (p2cmd.Length < 4)
            {
                return IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT;
            }

            // The USB bus is reset just before the command is sent on the KIII path.
            IDTechSDK.IDTechComm.forceResetUSBBusKIII();
            r = IDTechSDK.IDTechComm.sendCommandKIII(p2cmd, ref result, checkForAck, 0);

            // The error checks match the general version but cancel the wait through the KIII
            // call.
            if ((int)r == -3) r = IDTechSDK.RETURN_CODE.VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE;
            else if (result.Length > 3 && result[2] != 0 && result[3] == 0xFD)
            {
                IDTechSDK.IDTechComm.cancelWaitForAdditionalDataKIII();
                return IDTechSDK.Common.getIDGError(result[0], result[1]);
            }
            else if (result.Length > 3 && result[2] != 0)
            {
                if (result[3] == 0xFC || result[3] == 0xFE)
                {
                    IDTechSDK.IDTechComm.cancelWaitForAdditionalDataKIII();
                    return IDTechSDK.Common.getIDGError(result[0], result[1]);
                }
            }

            // Any other code, including failures, is returned as is; emvEvent and the IDT_Device
            // statics are left untouched.
            return r;
        }
    }
}
