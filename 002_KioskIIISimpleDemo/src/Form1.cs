/*
 * Drives a card reader through the IDT_KioskIII SDK from a single form. Buttons ask for the
 * firmware version and start or cancel a contactless transaction on IDT_KioskIII.SharedController,
 * and each reports its return code in tbOutput. The radio buttons choose USB or a serial port. The
 * SDK reports device events through MessageCallBack, which sends raw traffic in hex to logOutput
 * and everything else to tbOutput, using displayCardData and tlvToValues to format card data.
 * Callback output always goes through SetOutputText or SetOutputTextLog, which move the write onto
 * the UI thread; button handlers already run there and append directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

using IDTechSDK;

namespace KioskIII_Simple_Demo
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Matches the signature of both SetOutputText and SetOutputTextLog, so each can wrap
        /// itself and be re-run on the UI thread through Form.Invoke.
        /// </summary>
        private delegate void SetTextCallback(string text);

        /// <summary>
        /// Only builds the controls; the SDK callback is hooked up later, in Form1_Shown.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The callback is registered once the form is shown, when the form, tbOutput and logOutput
        /// have their window handles. Callbacks may come from a non-UI thread, and the output
        /// helpers hand them to this thread only once InvokeRequired sees those handles; before
        /// that, a callback would write to the text boxes while this thread creates them.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            IDT_KioskIII.setCallback(MessageCallBack);
        }

        /// <summary>
        /// rbCOMM has no handler of its own. Selecting it unchecks rbUSB, which raises this event
        /// and takes the serial branch. The port number is read only at that moment, so editing
        /// tbCOMPort later has no effect until the radio buttons are toggled again. A port that is
        /// not an integer is reported in tbOutput and no connection is made.
        /// </summary>
        private void rbUSB_CheckedChanged(object sender, EventArgs e)
        {
            int port;
            // The event fires both when rbUSB becomes checked and when it becomes unchecked, so
            // Checked tells the two transitions apart.
            if (rbUSB.Checked)
            {
                IDT_KioskIII.useUSB();
            }
            else if (int.TryParse(tbCOMPort.Text, out port))
                IDT_KioskIII.useSerialPort(port);
            else
                tbOutput.AppendText("Invalid COM port: " + tbCOMPort.Text + "\r\n");
        }
        /// <summary>
        /// Runs on the UI thread, so it appends to tbOutput directly rather than through
        /// SetOutputText.
        /// </summary>
        private void btnFirmwareVersion_Click(object sender, EventArgs e)
        {
            string firmware_version = "";
            // The SDK fills firmware_version through the ref parameter; it is only printed when
            // the call returns success.
            RETURN_CODE rt = IDT_KioskIII.SharedController.device_getFirmwareVersion(ref firmware_version);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Firmware Ver: " + firmware_version + "\r\n");
            }
            else
            {
                // The code is cast to ushort and printed as uppercase hex with no padding, so a
                // code of 10 shows as "0xA", followed by the text from errorCode.getErrorString.
                tbOutput.AppendText("Get Firmware Fail Error Code: 0x" + String.Format("{0:X}", (ushort)rt) +
                    ": " + errorCode.getErrorString(rt) + "\r\n");
            }
        }

        private void btnStartEMVTransaction_Click(object sender, EventArgs e)
        {
            byte[] emvTag = { 0x8E, 0x5A };
            // Every press sends the same fixed arguments and the emvTag bytes. The return code
            // only says whether the start was accepted. Card data is shown only through the
            // DEVICE_STATE_TRANS_DATA branch of MessageCallBack, not here.
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_startTransaction(1.00, 0, 0x02, 0, 30, emvTag, false);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Start CTLS Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Start CTLS failed Error Code: 0x" + String.Format("{0:X}", (ushort)ret) +
                    ": " + errorCode.getErrorString(ret) + "\r\n");
            }
        }

        private void btnCancelEMVTransaction_Click(object sender, EventArgs e)
        {
            // Success or failure is written both to tbOutput and to the debug output; the debug
            // line leaves out the error string.
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_cancelTransaction();
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Cancel Transaction Successful\r\n");
                Debug.WriteLine("Cancel Transaction Successful");
            }
            else
            {
                tbOutput.AppendText("Cancel Transaction failed Error Code: 0x" + String.Format("{0:X}", (ushort)ret) +
                    ": " + errorCode.getErrorString(ret) + "\r\n");
                Debug.WriteLine("Cancel Transaction failed Error Code: 0x" + String.Format("{0:X}", (ushort)ret));
            }
        }

        /// <summary>
        /// Can be called off the UI thread, so every branch writes through SetOutputText or
        /// SetOutputTextLog and never touches the text boxes directly. States not named in the
        /// switch produce no output.
        /// </summary>
        private void MessageCallBack(IDT_DEVICE_Types type, DeviceState state, byte[] data,
            IDTTransactionData cardData, EMV_Callback emvCallback, RETURN_CODE transactionResultCode)
        {
            //debug text
            switch (state)
            {
                case DeviceState.DEVICE_STATE_TO_CONNECT:
                    SetOutputText("Callback:ToConnect\n");
                    break;
                case DeviceState.DEVICE_STATE_DefaultDeviceTypeChange:
                    SetOutputText("Callback:DefaultDeviceTypeChange\n");
                    break;
                case DeviceState.DEVICE_STATE_OK:
                    SetOutputText("Callback:Connected\n");
                    break;
                case DeviceState.DEVICE_STATE_OFF:
                    SetOutputText("Callback:Disconnected\n");
                    break;
                case DeviceState.DEVICE_STATE_ERROR:
                    SetOutputText("Callback:ConnectionFailed\n");
                    break;
                case DeviceState.DEVICE_STATE_TRANS_DATA:
                    SetOutputText("Callback:TransactionData\n");
                    // Only this state carries a cardData object that the form reads.
                    displayCardData(cardData);
                    break;
                case DeviceState.DEVICE_STATE_IN:
                    // Bytes seen coming in and going out go to logOutput rather than tbOutput,
                    // which keeps raw traffic apart from the event messages.
                    SetOutputTextLog(" IN: " + Common.getHexStringFromBytes(data));
                    break;
                case DeviceState.DEVICE_STATE_OUT:
                    SetOutputTextLog(" OUT: " + Common.getHexStringFromBytes(data));
                    break;
                case DeviceState.DEVICE_STATE_CMD_TIMEOUT:
                    SetOutputText("Command Timeout\n");
                    break;
                case DeviceState.DEVICE_STATE_UserInterfaceRequest:
                    // Only the first byte of data is read; a null or empty array produces no
                    // output for this state.
                    if (data != null && data.Length > 0)
                    {
                        //debug text
                        CARD_ACTION cardAction = (CARD_ACTION)data[0];
                        // Each flag is tested separately, so a byte that combines several actions
                        // gives several words, always in the order INSERT, REINSERT, REMOVE,
                        // SWIPE, SWIPE_AGAIN, TAP, TAP_AGAIN.
                        StringBuilder debug = new StringBuilder("Card Action Request: ");
                        if ((cardAction & CARD_ACTION.CONTACT_INSERT) == CARD_ACTION.CONTACT_INSERT)
                            debug.Append("INSERT ");
                        if ((cardAction & CARD_ACTION.CONTACT_INSERT_AGAIN) == CARD_ACTION.CONTACT_INSERT_AGAIN)
                            debug.Append("REINSERT ");
                        if ((cardAction & CARD_ACTION.CONTACT_REMOVE) == CARD_ACTION.CONTACT_REMOVE)
                            debug.Append("REMOVE ");
                        if ((cardAction & CARD_ACTION.MSR_SWIPE) == CARD_ACTION.MSR_SWIPE)
                            debug.Append("SWIPE ");
                        if ((cardAction & CARD_ACTION.MSR_SWIPE_AGAIN) == CARD_ACTION.MSR_SWIPE_AGAIN)
                            debug.Append("SWIPE_AGAIN ");
                        if ((cardAction & CARD_ACTION.CTLS_TAP) == CARD_ACTION.CTLS_TAP)
                            debug.Append("TAP ");
                        if ((cardAction & CARD_ACTION.CTLS_TAP_AGAIN) == CARD_ACTION.CTLS_TAP_AGAIN)
                            debug.Append("TAP_AGAIN ");

                        // The caller's "\n" is kept and SetOutputText adds "\r\n", so these
                        // messages end with a blank-looking line break pair.
                        SetOutputText(debug.ToString() + "\n");
                    }
                    break;
                case DeviceState.DEVICE_STATE_MSRDecodeError:
                    SetOutputText("Callback:MSRDecodeError\n");
                    break;
                case DeviceState.DEVICE_STATE_SwipeTimeout:
                    SetOutputText("Callback:SwipeTimeout\n");
                    break;
                case DeviceState.DEVICE_STATE_TransactionCancelled:
                    SetOutputText("Callback:TransactionCancelled\n");
                    break;
                case DeviceState.DEVICE_STATE_DeviceTimeout:
                    SetOutputText("Callback:DeviceTimeout\n");
                    break;
                case DeviceState.DEVICE_STATE_TransactionFailed:
                    SetOutputText("Callback:TransactionFailed\n");
                    break;
                case DeviceState.DEVICE_STATE_EMVCALLBACK:
                    SetOutputText("Callback:EMVCallback\n");
                    break;
            }


        }

        //Convert binary data to ascii/hex/tlv and display it.
        private void displayCardData(IDTTransactionData cardData)
        {
            // Everything except the raw-data dump is collected into this one string and written in
            // a single SetOutputText call at the end, so the UI thread is invoked at most twice
            // per card.
            string data = "";

            // The raw bytes are printed as two-digit uppercase hex pairs, so the bytes 0x0A and
            // 0xFF become "0AFF".
            if (cardData.Event == EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_Event_OK)
            {
                SetOutputText("Data received: (Length [" + cardData.msr_rawData.Length + "])\n" +
                    String.Concat(cardData.msr_rawData.Select(b => b.ToString("X2")).ToArray()) + "\r\n");
                Debug.WriteLine("Data received: (Length [" + cardData.msr_rawData.Length + "])\n" +
                    String.Concat(cardData.msr_rawData.Select(b => b.ToString("X2")).ToArray()));
            }


            // Each field adds a line only when present. Tracks are tested by their length fields,
            // while the encrypted, hash and KSN arrays are tested only for null, so a non-null
            // empty array still adds its label.
            if (cardData.device_RSN != null && cardData.device_RSN.Length > 0)
                data += "Serial Number: " + cardData.device_RSN + "\r\n";
            if (cardData.msr_track1Length > 0)
                data += "Track 1: " + cardData.msr_track1 + "\r\n";
            if (cardData.msr_encTrack1 != null)
                data += "Track 1 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack1) + "\r\n";
            if (cardData.msr_hashTrack1 != null)
                data += "Track 1 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack1) + "\r\n";
            if (cardData.msr_track2Length > 0)
                data += "Track 2: " + cardData.msr_track2 + "\r\n";
            if (cardData.msr_encTrack2 != null)
                data += "Track 2 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack2) + "\r\n";
            if (cardData.msr_hashTrack2 != null)
                data += "Track 2 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack2) + "\r\n";
            if (cardData.msr_track3Length > 0)
                data += "Track 3: " + cardData.msr_track3 + "\r\n";
            if (cardData.msr_encTrack3 != null)
                data += "Track 3 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack3) + "\r\n";
            if (cardData.msr_hashTrack3 != null)
                data += "Track 3 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack3) + "\r\n";
            if (cardData.msr_KSN != null)
                data += "KSN: " + Common.getHexStringFromBytes(cardData.msr_KSN) + "\r\n";

            // Decodes the clearing record the same way tlvToValues does, showing the hex dump
            // first and then one "tag: value" line per parsed entry.
            if (cardData.emv_clearingRecord != null && cardData.emv_clearingRecord.Length > 0)
            {
                data += "\r\nCTLS Clearing Record: \r\n";
                data += Common.getHexStringFromBytes(cardData.emv_clearingRecord) + "\r\n";
                Dictionary<string, string> clearingDict = Common.processTLVUnencrypted(cardData.emv_clearingRecord, false);
                foreach (KeyValuePair<string, string> kvp in clearingDict)
                {
                    data += kvp.Key + ": " + kvp.Value + "\r\n";
                }
                data += "\r\n\r\n";
            }

            // The unencrypted, encrypted and masked blocks follow one pattern: a banner, the hex
            // dump, the decoded tags from tlvToValues and a closing banner, each skipped when its
            // array is null or empty.
            if (cardData.emv_unencryptedTags != null && cardData.emv_unencryptedTags.Length > 0)
            {
                data += "\r\n======================== \r\n";
                data += "\r\nUnencrypted Tags: \r\n";
                data += Common.getHexStringFromBytes(cardData.emv_unencryptedTags) + "\r\n\r\n";
                data += tlvToValues(cardData.emv_unencryptedTags);
                data += "\r\n======================== \r\n";
            }

            if (cardData.emv_encryptedTags != null && cardData.emv_encryptedTags.Length > 0)
            {
                data += "\r\n======================== \r\n";
                data += "\r\nEncrypted Tags: \r\n";
                data += Common.getHexStringFromBytes(cardData.emv_encryptedTags) + "\r\n\r\n";
                data += tlvToValues(cardData.emv_encryptedTags);
                data += "\r\n======================== \r\n";
            }

            if (cardData.emv_maskedTags != null && cardData.emv_maskedTags.Length > 0)
            {
                data += "\r\n======================== \r\n";
                data += "\r\nMasked Tags: \r\n";
                data += Common.getHexStringFromBytes(cardData.emv_maskedTags) + "\r\n\r\n";
                data += tlvToValues(cardData.emv_maskedTags);
                data += "\r\n======================== \r\n";
            }

            //if response has advise
            if (cardData.emv_hasAdvise)
                data += "CARD RESPONSE HAS ADVISE\r\n";

            //if response has reversal
            if (cardData.emv_hasReversal)
                data += "CARD RESPONSE HAS REFERSAL\r\n";

            //ICC status:
            //1:True
            //2:False
            if (cardData.iccPresent == 1)
                data += "ICC Present: TRUE\r\n";
            else if (cardData.iccPresent == 2)
                data += "ICC Present: FALSE\r\n";

            //CTLS status:
            //1:True
            //2:False
            if (cardData.isCTLS == 1)
                data += "CTLS Capture: TRUE\r\n";
            else if (cardData.isCTLS == 2)
                data += "CTLS Capture: FALSE\r\n";

            // A card type other than these four adds no line.
            if (cardData.captureCardType == CAPTURE_CARD_TYPE.CONTACT)
                data += "Card Type: CONTACT\r\n";
            else if (cardData.captureCardType == CAPTURE_CARD_TYPE.CTLS_EMV)
                data += "Card Type: CTLS EMV\r\n";
            else if (cardData.captureCardType == CAPTURE_CARD_TYPE.CTLS_MSD)
                data += "Card Type: CTLS MSD\r\n";
            else if (cardData.captureCardType == CAPTURE_CARD_TYPE.MSR)
                data += "Card Type: MSR\r\n";


            // Encryption type and EMV result are reported only for this event. The encryption type
            // is skipped for contactless captures and when it is NONE; any other value that is not
            // TDES prints as "AES".
            if (cardData.Event == EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_EmvCardDataResp)
            {
                //Check Capture Encryption Type. 
                if (cardData.isCTLS != 1 && cardData.captureEncryptType != CAPTURE_ENCRYPT_TYPE.NONE)
                    data += "Capture Encrypt Type: " + (cardData.captureEncryptType == CAPTURE_ENCRYPT_TYPE.TDES ? "TDES" : "AES") + "\r\n";

                // A result code not listed here adds no result line.
                switch (cardData.emv_resultCode)
                {
                    case EMV_RESULT_CODE.APPROVED:
                        data += "EMV RESULT: EMV_RESULT_CODE_APPROVED\r\n";
                        break;
                    case EMV_RESULT_CODE.APPROVED_OFFLINE:
                        data += "EMV RESULT: EMV_RESULT_CODE_APPROVED_OFFLINE\r\n";
                        break;
                    case EMV_RESULT_CODE.DECLINED_OFFLINE:
                        data += "EMV RESULT: EMV_RESULT_CODE_DECLINED_OFFLINE\r\n";
                        break;
                    case EMV_RESULT_CODE.DECLINED:
                        data += "EMV RESULT: EMV_RESULT_CODE_DECLINED\r\n";
                        break;
                    case EMV_RESULT_CODE.GO_ONLINE:
                        data += "EMV RESULT: EMV_RESULT_CODE_GO_ONLINE\r\n";
                        break;
                    case EMV_RESULT_CODE.CALL_YOUR_BANK:
                        data += "EMV RESULT: EMV_RESULT_CODE_CALL_YOUR_BANK\r\n";
                        break;
                    case EMV_RESULT_CODE.NOT_ACCEPTED:
                        data += "EMV RESULT: EMV_RESULT_CODE_NOT_ACCEPTED\r\n";
                        break;
                    case EMV_RESULT_CODE.FALLBACK_TO_MSR:
                        data += "EMV RESULT: EMV_RESULT_CODE_FALLBACK_TO_MSR\r\n";
                        break;
                    case EMV_RESULT_CODE.TIMEOUT:
                        data += "EMV RESULT: EMV_RESULT_CODE_TIMEOUT\r\n";
                        break;
                    case EMV_RESULT_CODE.AUTHENTICATE_TRANSACTION:
                        data += "EMV RESULT: EMV_RESULT_CODE_AUTHENTICATE_TRANSACTION\r\n";
                        break;
                    case EMV_RESULT_CODE.SWIPE_NON_ICC:
                        data += "EMV RESULT: EMV_RESULT_CODE_SWIPE_NON_ICC\r\n";
                        break;
                    case EMV_RESULT_CODE.CTLS_ANOTHER_CARD:
                        data += "EMV RESULT: EMV_RESULT_CODE_CTLS_TWO_CARDS\r\n";
                        break;
                    case EMV_RESULT_CODE.CTLS_TRANSACTION_TERMINATE:
                        data += "EMV RESULT: EMV_RESULT_CODE_CTLS_TERMINATE\r\n";
                        break;
                    case EMV_RESULT_CODE.CTLS_TRANSACTION_TERMINATE_TRY_ANOTHER_INTERFACE:
                        data += "EMV RESULT: EMV_RESULT_CODE_CTLS_TERMINATE_TRY_ANOTHER\r\n";
                        break;
                }
            }

            SetOutputText(data);
        }

        /// <summary>
        /// Returns one "tag: value" line per entry that Common.processTLVUnencrypted yields, in the
        /// dictionary's enumeration order; an empty dictionary gives an empty string.
        /// </summary>
        private string tlvToValues(byte[] tlv)
        {
            string values = "";
            Dictionary<string, string> tlvDict = Common.processTLVUnencrypted(tlv, false);
            foreach (KeyValuePair<string, string> kvp in tlvDict)
            {
                values += kvp.Key + ": " + kvp.Value + "\r\n";
            }

            return values;
        }

        private void SetOutputText(string text)
        {
            // Checks the text box's own handle thread. Invoke is synchronous, so the calling SDK
            // thread waits until the UI thread has appended the text. When the delegate runs on
            // the UI thread, InvokeRequired is false and the else branch does the write.
            if (this.tbOutput.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetOutputText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                // Any exception from AppendText is discarded without a trace, unlike
                // SetOutputTextLog, which writes it to the debug output.
                try
                {
                    this.tbOutput.AppendText(text + "\r\n");
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Same marshalling pattern as SetOutputText, but it targets logOutput and reports append
        /// failures to the debug output.
        /// </summary>
        private void SetOutputTextLog(string text)
        {
            if (this.logOutput.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetOutputTextLog);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                try
                {
                    this.logOutput.AppendText(text + "\r\n");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Exception: " + ex);
                }
            }
        }
    }
}
