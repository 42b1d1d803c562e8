using System;
using System.Collections.Concurrent;
using System.Threading;
using IDTechSDK;
using KioskIII_ctls;
using Xunit;

namespace Security.Tests
{
    /// <summary>Jobs 6-9: 001's contactless calls, made as the SDK makes them.</summary>
    public class CtlsTests
    {
        /// <summary>
        /// Activation only starts the transaction and returns this code; the tapped card's data
        /// arrives later through the callback.
        /// </summary>
        const RETURN_CODE Waiting = RETURN_CODE.VP3300_RETURN_CODE_WAITING_FOR_LISTEN_RESPONSE;
        readonly BlockingCollection<Tuple<DeviceState, IDTTransactionData>> events = new BlockingCollection<Tuple<DeviceState, IDTTransactionData>>();

        /// <summary>
        /// Registers a fresh callback for the given reader script. Connect and disconnect states
        /// are dropped so that Next sees only transaction events.
        /// </summary>
        CtlsTests Listen(string readerLines)
        {
            Reader.Use(readerLines);
            IDT_KioskIII.setCallback((type, state, data, card, emv, rc) =>
            {
                if (state != DeviceState.DEVICE_STATE_IN && state != DeviceState.DEVICE_STATE_OUT) events.Add(Tuple.Create(state, card));
            });
            return this;
        }

        /// <summary>
        /// Discards events of other states. Each take waits up to 5 seconds, so this throws once 5
        /// seconds pass with no event at all.
        /// </summary>
        IDTTransactionData Next(DeviceState wanted)
        {
            Tuple<DeviceState, IDTTransactionData> e;
            while (events.TryTake(out e, 5000))
                if (e.Item1 == wanted) return e.Item2;
            throw new Exception("no " + wanted);
        }

        [Fact]
        public void ActivateKIIIDeliversTheTappedCard()
        {
            Listen("card=" + Reader.Card1 + "\n");
            // The amount passed in as tag 9F02 must come back unchanged among the card's
            // unencrypted tags.
            Assert.Equal(Waiting, IDTech_ctls.ctls_activateTransactionKIII(10, Common.getByteArray("9F0206000000000250"), false));
            Next(DeviceState.DEVICE_STATE_UserInterfaceRequest);
            var card = Next(DeviceState.DEVICE_STATE_TRANS_DATA);
            Assert.Equal("000000000250", Common.processTLVUnencrypted(card.emv_unencryptedTags, false)["9F02"]);
            Assert.Equal("SN-T1", card.device_RSN);
        }

        [Fact]
        public void ActivateOnTheDefaultDeviceSetsEmvEventAndDeliversTheCard()
        {
            Listen("card=" + Reader.Card2 + "\ntap_delay_ms=500\n");
            // The script holds one card. The activation after it ends in
            // DEVICE_STATE_DeviceTimeout instead of a second card.
            Assert.Equal(Waiting, IDTech_ctls.ctls_activateTransaction(1, null, false));
            Assert.True(IDTechComm.currentComm("").emvEvent);
            Assert.Equal(EMV_RESULT_CODE.APPROVED_OFFLINE, Next(DeviceState.DEVICE_STATE_TRANS_DATA).emv_resultCode);
            Assert.Equal(Waiting, IDTech_ctls.ctls_activateTransaction(1, null, false));
            Next(DeviceState.DEVICE_STATE_DeviceTimeout);
        }

        [Fact]
        public void ActivateRejectsATimeoutOutsideOneByte()
        {
            Listen("");
            // The timeout must fit in one byte, 0 to 255. Both 256 and -1 fall outside it.
            Assert.Equal(RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT, IDTech_ctls.ctls_activateTransaction(256, null, false));
            Assert.Equal(RETURN_CODE.VP3300_RETURN_CODE_ERR_INVALIDARGUMENT, IDTech_ctls.ctls_activateTransaction(-1, null, false));
        }

        [Fact]
        public void ActivateSwitchesBurstAndPollModesOff()
        {
            Listen("burst=1\npoll=1\n");
            // The script turns both modes on first, so the assertion after activation shows that
            // activation switched them off.
            Assert.True(IDTechComm.comm.burstMode && IDTechComm.comm.autoPoll);
            Assert.Equal(Waiting, IDTech_ctls.ctls_activateTransaction(1, null, false));
            Assert.False(IDTechComm.comm.burstMode || IDTechComm.comm.autoPoll);
        }

        [Fact]
        public void RetrieveTerminalDataCopiesTheWholeReply()
        {
            const string terminal = "9F1A0208405F2A020840";
            byte[] tlv = null;
            Listen("");
            Assert.Equal(RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(terminal, Common.getHexStringFromBytes(tlv));

            // Reset so that the second call's result cannot be the first call's leftover.
            tlv = null;
            // The reply gains a header here, yet the expected TLV stays the same.
            Listen("terminal_header=01020304050620\n");
            Assert.Equal(RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(terminal, Common.getHexStringFromBytes(tlv));
        }

        [Fact]
        public void RetrieveTerminalDataLeavesTlvOnAFailedStatus()
        {
            // Starts non-null so the check below shows that a failed status leaves the caller's
            // array untouched.
            byte[] tlv = { 1, 2 };
            Listen("terminal=\n");
            Assert.Equal(RETURN_CODE.P2_FAILED, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(new byte[] { 1, 2 }, tlv);
        }

        [Fact]
        public void L2ApplicationOffRefusesActivationUntilSwitchedOn()
        {
            Listen("");
            Assert.Equal(RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_enableL2Application(false));
            // While L2 is off, both activation entry points refuse.
            Assert.Equal(RETURN_CODE.P2_FAILED, IDTech_ctls.ctls_activateTransaction(1, null, false));
            Assert.Equal(RETURN_CODE.P2_FAILED, IDTech_ctls.ctls_activateTransactionKIII(1, null, false));
            Assert.Equal(RETURN_CODE.VP3300_RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_enableL2Application(true));
            Assert.Equal(Waiting, IDTech_ctls.ctls_activateTransaction(1, null, false));
        }
    }
}
