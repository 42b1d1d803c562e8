// Example host for RKIWeb: connects to the reader over USB and loads its keys with a CSK (and optional
// CEK) certificate file. Usage: RKIWebExample.exe SERIAL CSK.der [CEK.der]
using System;
using System.IO;
using IDTechSDK;
using RKIWeb;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: RKIWebExample SERIAL CSK.der [CEK.der]");
            return 2;
        }
        IDT_KioskIII.useUSB();
        byte[] cek = args.Length > 2 ? File.ReadAllBytes(args[2]) : new byte[0];
        string rkmsBB = "", log = "", url = "";
        bool ok = API.ProcessRKIPKI2_URL(IDT_Device.getProtocolType(), args[0], File.ReadAllBytes(args[1]), cek,
            ref rkmsBB, ref log, ref url);
        Console.WriteLine("Result: " + ok);
        Console.WriteLine("URL: " + url);
        Console.WriteLine("rkmsBB: " + rkmsBB);
        Console.WriteLine(log);
        return ok ? 0 : 1;
    }
}
