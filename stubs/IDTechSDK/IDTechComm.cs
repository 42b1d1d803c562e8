// Stand-in for the card reader SDK's link to the reader: frames go to the reader stand-in, every
// frame sent and received is reported (DEVICE_STATE_OUT / DEVICE_STATE_IN), and all events reach the
// one callback from a single worker thread, in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace IDTechSDK
{
    public class IDTechComm
    {
        public bool emvEvent;
        public bool burstMode;
        public bool autoPoll;
        public static bool calcNextITP;
        public static bool calcNextNGA;

        internal static IDTechComm comm;
        internal static CallBack callback;
        static readonly BlockingCollection<Action> events = new BlockingCollection<Action>();

        internal ReaderStandIn reader;
        internal DEVICE_INTERFACE_Types connection;
        internal IDT_DEVICE_Types deviceType;
        internal string serial = "";
        bool listening, deliverAlways;

        static IDTechComm()
        {
            new Thread(() => { foreach (Action a in events.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
        }

        internal static void Raise(DeviceState state, byte[] data = null, IDTTransactionData card = null)
        {
            IDT_DEVICE_Types type = comm == null ? IDT_DEVICE_Types.IDT_DEVICE_NONE : comm.deviceType;
            events.Add(() =>
            {
                CallBack cb = callback;
                if (cb != null) cb(type, state, data, card, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
            });
        }

        /// <summary>Opens the reader (its data file is read now) and asks it what it is.</summary>
        internal static void Connect(DEVICE_INTERFACE_Types connection)
        {
            ReaderStandIn reader = ReaderStandIn.Open();
            comm = null;
            if (reader == null)
            {
                Raise(DeviceState.DEVICE_STATE_ERROR);
                return;
            }
            var c = new IDTechComm { reader = reader, connection = connection };
            reader.Unsolicited = c.OnUnsolicited;
            byte[] info = null;
            if (c.Send(Common.grsiP2Command(0x18, 0x01), ref info) != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                Raise(DeviceState.DEVICE_STATE_ERROR);
                return;
            }
            var tags = Common.processTLVUnencrypted(info, true);
            c.burstMode = tags["DF01"] == "01";
            c.autoPoll = tags["DF02"] == "01";
            c.deviceType = (IDT_DEVICE_Types)Enum.Parse(typeof(IDT_DEVICE_Types), "IDT_DEVICE_" + Ascii(tags["DF03"]));
            c.serial = Ascii(tags["DF04"]);
            comm = c;
            Raise(DeviceState.DEVICE_STATE_OK);
        }

        static string Ascii(string hex)
        {
            return Encoding.ASCII.GetString(Common.getByteArray(hex));
        }

        /// <summary>Sends one frame. A P2 command gets its reply's data, and the reply's status as the
        /// return code; a raw command gets the raw reply. No reply while a listener is armed gives -3.</summary>
        internal RETURN_CODE Send(byte[] command, ref byte[] response)
        {
            Raise(DeviceState.DEVICE_STATE_OUT, command);
            byte[] reply = reader.Process(command);
            response = new byte[0];
            if (reply == null)
                return listening ? (RETURN_CODE)(-3) : RETURN_CODE.RETURN_CODE_ERR_TIMEOUT;
            Raise(DeviceState.DEVICE_STATE_IN, reply);
            byte cmd, status, code;
            byte[] data;
            if (!Common.parseP2Frame(command, out cmd, out code, out data))
            {
                response = reply;
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            if (!Common.parseP2Frame(reply, out cmd, out status, out data))
                return RETURN_CODE.DEVICE_RESPONSE_INVALID;
            response = data;
            return Common.getIDGError(cmd, status);
        }

        void OnUnsolicited(byte[] frame)
        {
            Raise(DeviceState.DEVICE_STATE_IN, frame);
            byte cmd, status;
            byte[] data;
            if (!Common.parseP2Frame(frame, out cmd, out status, out data)) return;
            if (status == ReaderStandIn.USER_INTERFACE)
            {
                Raise(DeviceState.DEVICE_STATE_UserInterfaceRequest, data);
                return;
            }
            bool deliver;
            lock (this)
            {
                if (!listening) return;
                listening = false;
                deliver = deliverAlways || emvEvent;
                emvEvent = false;
            }
            if (status == ReaderStandIn.OK && deliver)
                Raise(DeviceState.DEVICE_STATE_TRANS_DATA, data, TransactionData(data));
            else if (status == ReaderStandIn.TIMED_OUT)
                Raise(DeviceState.DEVICE_STATE_DeviceTimeout);
            else if (status == ReaderStandIn.CANCELLED)
                Raise(DeviceState.DEVICE_STATE_TransactionCancelled);
            else if (status != ReaderStandIn.OK)
                Raise(DeviceState.DEVICE_STATE_TransactionFailed);
        }

        IDTTransactionData TransactionData(byte[] tlv)
        {
            var card = new IDTTransactionData
            {
                Event = EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_EmvCardDataResp,
                emv_unencryptedTags = tlv,
                device_RSN = serial,
                isCTLS = 1,
                captureCardType = CAPTURE_CARD_TYPE.CTLS_MSD
            };
            string cid;
            if (Common.processTLVUnencrypted(tlv, true).TryGetValue("9F27", out cid))
            {
                card.captureCardType = CAPTURE_CARD_TYPE.CTLS_EMV;
                switch (Convert.ToByte(cid, 16) & 0xC0)
                {
                    case 0x00: card.emv_resultCode = EMV_RESULT_CODE.DECLINED_OFFLINE; break;
                    case 0x40: card.emv_resultCode = EMV_RESULT_CODE.APPROVED_OFFLINE; break;
                    case 0x80: card.emv_resultCode = EMV_RESULT_CODE.GO_ONLINE; break;
                    default: card.emv_resultCode = EMV_RESULT_CODE.NOT_ACCEPTED; break;
                }
            }
            return card;
        }

        static RETURN_CODE SendCurrent(byte[] command, ref byte[] response)
        {
            IDTechComm c = comm;
            if (c == null)
            {
                response = new byte[0];
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return c.Send(command, ref response);
        }

        static void Listen(bool always)
        {
            IDTechComm c = comm;
            if (c == null) return;
            lock (c)
            {
                c.listening = true;
                c.deliverAlways = always;
            }
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool checkForAck, string id)
        {
            return SendCurrent(command, ref response);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool checkForAck, int timeout, string id)
        {
            return SendCurrent(command, ref response);
        }

        public static RETURN_CODE sendCommandKIII(byte[] command, ref byte[] response, bool checkForAck, int timeout)
        {
            return SendCurrent(command, ref response);
        }

        public static IDTechComm currentComm(string id)
        {
            return comm;
        }

        /// <summary>The reader stand-in runs one kind of transaction, and the reader's own timeout
        /// ends a transaction's wait, so neither setting changes what the stand-in does.</summary>
        public static void setFastEMV(bool fast, string id)
        {
        }

        public static void setListenTimeout(int milliseconds, string id)
        {
        }

        public static void setListenTimeoutKIII(int milliseconds)
        {
            setListenTimeout(milliseconds, "");
        }

        /// <summary>Arms the listener: a reply that comes later is the transaction's, delivered once
        /// emvEvent is set.</summary>
        public static void possibleResponse(string id)
        {
            Listen(false);
        }

        /// <summary>Arms the listener for the KioskIII, which delivers the transaction's data as it comes.</summary>
        public static void possibleResponseKIII()
        {
            Listen(true);
        }

        public static void cancelWaitForAdditionalData(string id)
        {
            if (comm != null) comm.listening = false;
        }

        public static void cancelWaitForAdditionalDataKIII()
        {
            cancelWaitForAdditionalData("");
        }

        public static void forceResetUSBBusKIII()
        {
            IDTechComm c = comm;
            if (c != null && c.connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB) c.reader.BusReset();
        }
    }

    public static class Profile
    {
        public static IDTechComm KioskIIIComm
        {
            get { return IDTechComm.comm != null && IDTechComm.comm.deviceType == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III ? IDTechComm.comm : null; }
        }

        public static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string id)
        {
            IDTechComm c = IDTechComm.comm;
            return c != null && c.deviceType == type && c.connection == connection ? c : null;
        }
    }
}
