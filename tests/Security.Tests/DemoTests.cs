using System.Windows.Forms;
using IDTechSDK;
using Xunit;

namespace Security.Tests
{
    /// <summary>Jobs 1-5: the KioskIII demo's form driven as a user drives it.</summary>
    public class DemoTests
    {
        [Fact]
        public void ConnectsAtStartAndReconnectsOverComAndUsb()
        {
            // connect: false, because the demo form opens the connection itself at start.
            Reader.Use("", connect: false);
            using (Demo demo = Reader.Demo())
            {
                Form form = demo.Form;
                form.WaitFor("tbOutput", "Callback:Connected");
                form.Controls["tbCOMPort"].Text = "3";
                ((RadioButton)form.Controls["rbCOMM"]).Checked = true;
                // The expected Connected count rises by one with each interface switch; the first
                // came at start.
                form.WaitFor("tbOutput", "Callback:Connected", 2);
                Assert.Equal(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL, IDT_Device.getConnectionType());
                ((RadioButton)form.Controls["rbUSB"]).Checked = true;
                form.WaitFor("tbOutput", "Callback:Connected", 3);
                Assert.Equal(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, IDT_Device.getConnectionType());
            }
        }

        [Fact]
        public void FirmwareVersionComesFromTheReaderOrFailsWithoutOne()
        {
            Reader.Use("", connect: false);
            using (Demo demo = Reader.Demo())
            {
                Form form = demo.Form;
                form.Press("btnFirmwareVersion");
                form.WaitFor("tbOutput", "Firmware Ver: FW-TEST 9.8.7");
                // The log must show both the command frame sent and the reader's reply frame.
                form.WaitFor("logOutput", " OUT: 5669564F74656368320029");
                form.WaitFor("logOutput", " IN: 5669564F746563683200290000");
            }
            // A null script means no reader at all. The start-up connection fails, and the
            // firmware request then reports error 0x1.
            Reader.Use(null, connect: false);
            using (Demo demo = Reader.Demo())
            {
                Form form = demo.Form;
                form.WaitFor("tbOutput", "Callback:ConnectionFailed");
                form.Press("btnFirmwareVersion");
                form.WaitFor("tbOutput", "Get Firmware Fail Error Code: 0x1: No reader connected");
            }
        }

        [Fact]
        public void StartShowsEachTappedCardsData()
        {
            // Two cards are queued. Each Start press takes the next one in order.
            Reader.Use("card=" + Reader.Card1 + "\ncard=" + Reader.Card2 + "\n", connect: false);
            using (Demo demo = Reader.Demo())
            {
                Form form = demo.Form;
                form.Press("btnStartEMVTransaction");
                form.WaitFor("tbOutput", "Start CTLS Successful");
                form.WaitFor("tbOutput", "Card Action Request: TAP");
                form.WaitFor("tbOutput", "Callback:TransactionData");
                form.WaitFor("tbOutput", "5A: 4761730000000019");
                form.WaitFor("tbOutput", "9F02: 000000000100");
                form.WaitFor("tbOutput", "Serial Number: SN-T1");
                form.WaitFor("tbOutput", "Card Type: CTLS EMV");
                form.WaitFor("tbOutput", "EMV RESULT: EMV_RESULT_CODE_GO_ONLINE");
                form.Press("btnStartEMVTransaction");
                form.WaitFor("tbOutput", "5A: 5413330089604019");
                form.WaitFor("tbOutput", "EMV RESULT: EMV_RESULT_CODE_APPROVED_OFFLINE");
                form.WaitFor("logOutput", " OUT: 5669564F746563683200B96D");
            }
        }

        [Fact]
        public void CancelEndsAWaitingTransactionAndFailsWithoutOne()
        {
            Reader.Use("", connect: false);
            using (Demo demo = Reader.Demo())
            {
                Form form = demo.Form;
                // With no transaction waiting, cancel fails with reader error 0x30A. After Start
                // it succeeds and raises TransactionCancelled.
                form.Press("btnCancelEMVTransaction");
                form.WaitFor("tbOutput", "Cancel Transaction failed Error Code: 0x30A: Reader: command failed");
                form.Press("btnStartEMVTransaction");
                form.WaitFor("tbOutput", "Card Action Request: TAP");
                form.Press("btnCancelEMVTransaction");
                form.WaitFor("tbOutput", "Cancel Transaction Successful");
                form.WaitFor("tbOutput", "Callback:TransactionCancelled");
            }
        }
    }
}
