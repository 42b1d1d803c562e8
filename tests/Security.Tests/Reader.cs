using System;
using System.IO;
using System.Windows.Forms;
using IDTechSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>The demo's form; closing it lets the SDK's event thread finish what it is handing the form.</summary>
    class Demo : IDisposable
    {
        public Form Form;

        /// <summary>Events come in order, so once a marker event has come, none is left for the form.</summary>
        public void Dispose()
        {
            var marker = new byte[0];
            var drained = new System.Threading.ManualResetEventSlim();
            IDTechComm.callback = (type, state, data, card, emv, rc) => { if (data == marker) drained.Set(); };
            IDTechComm.Raise(DeviceState.DEVICE_STATE_IN, marker);
            Reader.PumpUntil(() => drained.IsSet);
            IDTechComm.callback = null;
            Form.Dispose();
        }
    }

    /// <summary>Test helpers: a reader data file of the test's own, and the demo's form as Program.Main makes it.</summary>
    static class Reader
    {
        public const string Card1 = "5A0847617300000000195F24032812319F2701809F2608A1B2C3D4E5F60718";
        public const string Card2 = "5A0854133300896040199F2701409F26080123456789ABCDEF";

        /// <summary>Writes the reader's data file (null: no file) and connects the SDK to it over USB.</summary>
        public static void Use(string extraLines, bool connect = true)
        {
            string path = Path.Combine(Path.GetTempPath(), "reader-test.txt");
            File.Delete(path);
            if (extraLines != null)
                File.WriteAllText(path, "firmware=FW-TEST 9.8.7\ndevice_type=KIOSK_III\nserial=SN-T1\ntap_delay_ms=50\n"
                    + "terminal=9F1A0208405F2A020840\n" + extraLines);
            Environment.SetEnvironmentVariable("READER_DATA", path);
            IDTechComm.comm = null;
            if (connect) IDT_KioskIII.useUSB();
        }

        public static Demo Demo()
        {
            IDTechComm.comm = null;
            var form = new KioskIII_Simple_Demo.Form1();
            form.Show();
            return new Demo { Form = form };
        }

        public static string Text(this Form form, string name)
        {
            return form.Controls[name].Text;
        }

        public static void Press(this Form form, string name)
        {
            ((Button)form.Controls[name]).PerformClick();
        }

        /// <summary>Pumps the form's messages until the box holds the text, or fails after ten seconds.</summary>
        public static void WaitFor(this Form form, string box, string text, int count = 1)
        {
            PumpUntil(() => Occurrences(form.Text(box), text) >= count);
            Assert.True(Occurrences(form.Text(box), text) >= count, box + " lacks '" + text + "':\n" + form.Text(box));
        }

        /// <summary>Pumps the UI thread's messages until done holds, for at most ten seconds.</summary>
        public static void PumpUntil(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; System.Threading.Thread.Sleep(10))
                Application.DoEvents();
        }

        static int Occurrences(string all, string part)
        {
            int n = 0;
            for (int i = all.IndexOf(part); i >= 0; i = all.IndexOf(part, i + 1)) n++;
            return n;
        }
    }
}
