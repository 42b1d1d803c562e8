// Reader stand-in, continued: the key-loading commands, as P2 commands 61-xx and as raw NGA commands
// (FFFC host data, FFFD key request, FFFE key, FFFB verification), and the symmetric and legacy
// commands (FFFAFFFA random data; 46, 50, 56 and 26 with host data or, after 11, a key), which a
// KioskIII does not support. Setting key_fault=load makes the reader refuse the key; key_fault=verify
// makes it keep a damaged key.
using System;
using System.Collections.Generic;

namespace IDTechSDK
{
    internal partial class ReaderStandIn
    {
        byte[] hostData, random;
        bool symmetricRequest;
        string requestSlot, lastSlot;
        readonly Dictionary<string, string> keys = new Dictionary<string, string>();

        byte[] ProcessKeyCommand(byte cmd, byte sub, byte[] data)
        {
            if (cmd != 0x61) return null;
            string hex = Common.getHexStringFromBytes(data);
            byte[] answer;
            switch (sub)
            {
                case 0x03: answer = LoadHost(data); break;
                case 0x21: answer = hex.StartsWith("FFFD") && data.Length == 4 ? KeyRequest(hex) : null; break;
                case 0x07: answer = LoadKey(hex); break;
                case 0x0D: answer = Verify(lastSlot); break;
                case 0x0F:
                    hostData = null;
                    requestSlot = null;
                    answer = new byte[0];
                    break;
                default: return null;
            }
            if (answer == null || (answer.Length > 0 && answer[0] == 0x7F)) return Reply(cmd, FAILED, null);
            if (sub == 0x07 && answer[0] != 0) return Reply(cmd, FAILED, null);
            return Reply(cmd, OK, answer);
        }

        byte[] ProcessRaw(byte[] frame)
        {
            string hex = Common.getHexStringFromBytes(frame);
            lock (sync)
            {
                if (hex.StartsWith("FFFC")) return LoadHost(Common.Sub(frame, 2, frame.Length - 2));
                if (hex.StartsWith("FFFD") && frame.Length == 4) return KeyRequest(hex);
                if (hex.StartsWith("FFFE")) return LoadKey(hex.Substring(4));
                if (hex.StartsWith("FFFB") && frame.Length == 4)
                    return Supports("FFFD" + hex.Substring(4, 2)) ? Verify(hex.Substring(6)) : Error(3);
                return ProcessLegacy(hex) ?? Error(1);
            }
        }

        /// <summary>Every reader has key function FFFD03; an AugustaS has FFFD04 as well.</summary>
        bool Supports(string functionId)
        {
            return functionId == "FFFD03" || (functionId == "FFFD04" && Setting("device_type", "") == "AUGUSTAS");
        }

        static byte[] Error(byte code)
        {
            return new byte[] { 0x7F, 0x7F, code };
        }

        byte[] LoadHost(byte[] data)
        {
            if (data.Length == 0) return Error(2);
            hostData = data;
            return new byte[] { 0 };
        }

        byte[] KeyRequest(string hex)
        {
            if (!Supports(hex.Substring(0, 6))) return Error(3);
            if (hostData == null) return Error(2);
            requestSlot = hex.Substring(6, 2);
            return Common.getByteArray(KeyMath.Request(Setting("serial", ""), requestSlot));
        }

        byte[] LoadKey(string key)
        {
            if (requestSlot == null || key.Length == 0) return Error(2);
            if (Setting("key_fault", "") == "load") return new byte[] { 1 };
            keys[requestSlot] = Kept(key);
            lastSlot = requestSlot;
            requestSlot = null;
            return new byte[] { 0 };
        }

        /// <summary>The key as the reader keeps it: with key_fault=verify its first byte is damaged.</summary>
        string Kept(string key)
        {
            if (Setting("key_fault", "") != "verify") return key;
            return (key.StartsWith("00") ? "FF" : "00") + key.Substring(2);
        }

        byte[] Verify(string slot)
        {
            string key;
            if (slot == null || !keys.TryGetValue(slot, out key)) return Error(2);
            return Common.getByteArray(KeyMath.Check(key));
        }

        byte[] ProcessLegacy(string hex)
        {
            string code = hex.Length >= 2 ? hex.Substring(0, 2) : "";
            if (hex != "FFFAFFFA" && code != "46" && code != "50" && code != "56" && code != "26") return null;
            if (Setting("device_type", "") == "KIOSK_III") return new byte[] { 0x7F };
            string body = hex == "FFFAFFFA" ? hex : hex.Substring(2);
            if (body.StartsWith("FFFAFFFA")) body = body.Substring(8);
            if (body == "")
            {
                random = new byte[8];
                new Random().NextBytes(random);
                return random;
            }
            if (!body.StartsWith("11"))
            {
                if (random == null) return Error(2);
                symmetricRequest = true;
                return Common.getByteArray(KeyMath.Request(Setting("serial", ""), Common.getHexStringFromBytes(random)));
            }
            if (!symmetricRequest) return Error(2);
            if (Setting("key_fault", "") == "load") return Error(4);
            symmetricRequest = false;
            random = null;
            return Common.getByteArray(KeyMath.Check(Kept(body.Substring(2))));
        }
    }
}
