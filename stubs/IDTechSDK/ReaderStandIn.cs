// Reader stand-in: a plain stand-in for the card reader device, not the device's firmware. The SDK
// stand-in talks to it for USB and for any COM port. It checks each command frame and answers from
// its data file: stubs/reader.txt beside the SDK, or the file that READER_DATA names, read at each
// connection. Lines are key=value: firmware, device_type, serial, burst, poll, l2, tap_delay_ms,
// terminal (TLV hex), terminal_header (7 hex bytes put before the terminal data's status), and one
// card=TLV hex line per card, read one per tap.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace IDTechSDK
{
    internal partial class ReaderStandIn
    {
        internal const byte OK = 0x00, FRAME_ERROR = 0x01, UNKNOWN_COMMAND = 0x02, INVALID_PARAMETER = 0x03,
            TIMED_OUT = 0x08, FAILED = 0x0A, CANCELLED = 0x0B, USER_INTERFACE = 0x63;
        internal const byte ACTIVATE = 0xB9, ACTIVATE_SUB = 0x6D;

        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly Queue<string> cards = new Queue<string>();
        readonly object sync = new object();
        Transaction pending;
        bool burst, poll, l2 = true;
        internal Action<byte[]> Unsolicited = delegate { };

        class Transaction { public string amount; public bool cancelled; }

        /// <summary>The reader at the data file's path, or null when there is no file (no reader).</summary>
        internal static ReaderStandIn Open()
        {
            string path = Environment.GetEnvironmentVariable("READER_DATA");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reader.txt");
            return File.Exists(path) ? new ReaderStandIn(File.ReadAllLines(path)) : null;
        }

        ReaderStandIn(string[] lines)
        {
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "card") cards.Enqueue(value);
                else settings[key] = value;
            }
            burst = Setting("burst", "0") == "1";
            poll = Setting("poll", "0") == "1";
            l2 = Setting("l2", "1") == "1";
        }

        internal string Setting(string key, string fallback)
        {
            string value;
            return settings.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>Answers one frame: a reply frame, or null while the answer is still to come.</summary>
        internal byte[] Process(byte[] frame)
        {
            byte cmd, sub;
            byte[] data;
            if (!Common.parseP2Frame(frame, out cmd, out sub, out data))
                return ProcessRaw(frame);
            lock (sync)
            {
                switch ((cmd << 8) | sub)
                {
                    case 0x1801:
                        var info = new Dictionary<string, string> {
                            { "DF01", burst ? "01" : "00" }, { "DF02", poll ? "01" : "00" },
                            { "DF03", Ascii(Setting("device_type", "KIOSK_III")) }, { "DF04", Ascii(Setting("serial", "")) } };
                        return Reply(cmd, OK, Common.encodeTags(info));
                    case 0x2900:
                        return Reply(cmd, OK, Encoding.ASCII.GetBytes(Setting("firmware", "")));
                    case 0xC402:
                        byte[] tlv = Common.getByteArray(Setting("terminal", ""));
                        byte[] head = Common.getByteArray(Setting("terminal_header", "C4"));
                        byte[] body = new byte[head.Length + 3 + tlv.Length];
                        head.CopyTo(body, 0);
                        body[head.Length] = tlv.Length == 0 ? FAILED : OK;
                        body[head.Length + 1] = (byte)tlv.Length;
                        body[head.Length + 2] = (byte)(tlv.Length >> 8);
                        tlv.CopyTo(body, head.Length + 3);
                        return Reply(cmd, OK, body);
                    case 0x0400:
                    case 0x0101:
                        if (data.Length != 1) return Reply(cmd, INVALID_PARAMETER, null);
                        if (cmd == 0x04) burst = data[0] != 0; else poll = data[0] != 0;
                        return Reply(cmd, OK, null);
                    case 0x6014:
                        if (data.Length != 1) return Reply(cmd, INVALID_PARAMETER, null);
                        l2 = data[0] != 0;
                        return Reply(cmd, OK, new byte[] { 0 });
                    case (ACTIVATE << 8) | ACTIVATE_SUB:
                        return Activate(data);
                    case 0x0501:
                        if (pending == null) return Reply(cmd, FAILED, null);
                        pending.cancelled = true;
                        pending = null;
                        Monitor.PulseAll(sync);
                        ThreadPool.QueueUserWorkItem(_ => Unsolicited(Reply(ACTIVATE, CANCELLED, null)));
                        return Reply(cmd, OK, null);
                }
                return ProcessKeyCommand(cmd, sub, data) ?? Reply(cmd, UNKNOWN_COMMAND, null);
            }
        }

        /// <summary>A USB bus reset: the reader drops a transaction it was running, without answering it.</summary>
        internal void BusReset()
        {
            lock (sync)
            {
                if (pending != null) pending.cancelled = true;
                pending = null;
                Monitor.PulseAll(sync);
            }
        }

        byte[] Activate(byte[] data)
        {
            if (!l2 || pending != null) return Reply(ACTIVATE, FAILED, null);
            if (data.Length < 1) return Reply(ACTIVATE, INVALID_PARAMETER, null);
            string amount;
            Common.processTLVUnencrypted(Common.Sub(data, 1, data.Length - 1), true).TryGetValue("9F02", out amount);
            var txn = pending = new Transaction { amount = amount };
            int timeout = data[0] * 1000, tapDelay = int.Parse(Setting("tap_delay_ms", "500"));
            new Thread(() => RunTransaction(txn, tapDelay, timeout)) { IsBackground = true }.Start();
            return null;
        }

        void RunTransaction(Transaction txn, int tapDelay, int timeout)
        {
            Unsolicited(Reply(ACTIVATE, USER_INTERFACE, new byte[] { (byte)CARD_ACTION.CTLS_TAP }));
            byte[] answer;
            lock (sync)
            {
                string card = null;
                DateTime end = DateTime.Now.AddMilliseconds(cards.Count > 0 ? tapDelay : timeout);
                while (!txn.cancelled && DateTime.Now < end)
                    Monitor.Wait(sync, end - DateTime.Now);
                if (txn.cancelled) return;
                pending = null;
                if (cards.Count > 0) card = cards.Dequeue();
                if (card == null)
                    answer = Reply(ACTIVATE, TIMED_OUT, null);
                else
                {
                    var tags = Common.processTLVUnencrypted(Common.getByteArray(card), true);
                    if (txn.amount != null) tags["9F02"] = txn.amount;
                    answer = Reply(ACTIVATE, OK, Common.encodeTags(tags));
                }
            }
            Unsolicited(answer);
        }

        static byte[] Reply(byte cmd, byte status, byte[] data)
        {
            return Common.grsiP2Command(cmd, status, data);
        }

        static string Ascii(string text)
        {
            return Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(text));
        }
    }
}
