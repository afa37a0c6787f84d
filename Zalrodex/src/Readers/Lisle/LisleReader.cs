/*
 * Presents one channel of a Lisle rack mux as an ISmartCard. The constructor resolves the mux and
 * channel from the reader name through LisleRack. Connect and Transmit reach the card through the
 * mux's muxTransfer, and the detection thread polls the mux's getPresent. Connect stores the ATR
 * that GetAttribute returns later. The detection thread reads the firmware version once and then
 * polls for presence every 500 ms, raising OnCardInserted or OnCardRemoved when the result
 * changes; StartCardEvents and StopCardEvents start and cancel it, with a fresh token for each
 * start.
 */
using Zalrodex.Interfaces;
using Zalrodex.Readers.PCSC;
using System;
using System.Text;

namespace Zalrodex.Readers.Lisle
{
    public class LisleReader : ISmartCard
    {
        LisleMux mux;
        int channel;
        /// <summary>
        /// ATR bytes from the last successful Connect; null until then.
        /// </summary>
        byte[] Atr;

        protected System.Threading.Thread t_cardDetection;
        protected System.Threading.CancellationTokenSource _continueToken;

        /// <summary>
        /// Last presence seen by the detection thread; each new poll is compared with it, so events
        /// fire only when presence changes.
        /// </summary>
        private bool _cardPresent = false;
        private bool _cardPresentUpdate = false;

        private string serial = "";
        private string port = "";
        /// <summary>
        /// Set by the detection thread, so the version attribute carries an empty version until
        /// that read succeeds.
        /// </summary>
        private string FwVersion = "";

        private string readerName = "";

        /// <summary>
        /// With the example name from LisleRack, serial becomes "/dev/ttyUSB0.3"; if the rack has
        /// no mux for the port yet, mux is null, channel is 0 and serial is "/dev/ttyUSB0.0".
        /// </summary>
        public LisleReader(string readerName)
        {
            this.readerName = readerName;
            mux = LisleRack.Instance().GetMuxForReader(readerName, out port, out channel);
            serial = port + "." + channel;
        }



        public event CardInsertedEventHandler OnCardInserted;
        public event CardRemovedEventHandler  OnCardRemoved;

        /// <summary>
        /// Sends a status request on this channel; success needs both a completed transfer and the
        /// card-attached status code, and a copy of the response data is kept as the ATR. ShareMode
        /// and PreferredProtocols are not used.
        /// </summary>
        public bool Connect(SHARE ShareMode, PROTOCOL PreferredProtocols)
        {
            Console.WriteLine("[LISLE " + serial + "] Connect()");

            LislePacket response;
            if (mux.muxTransfer(new LislePacket((byte)channel, (byte)(InstructionCode.StatusRequest)), InstructionCode.StatusRequest, out response) &&
                (response.StatusResponseCode == StatusResponseCode.CardInReaderResultAttached))
            {
                Atr = (byte[])response.data.Clone();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only logs; nothing is sent to the mux, and the stored ATR is kept.
        /// </summary>
        public void Disconnect(DISCONNECT Disposition)
        {
            Console.WriteLine("[LISLE " + serial + "] Disconnect()");
        }

        /// <summary>
        /// Answers four attributes from local state: the ATR (null before a successful Connect),
        /// the serial as ASCII, a version string built from FwVersion, and a fixed vendor name. Any
        /// other id gives an empty array.
        /// </summary>
        public byte[] GetAttribute(UInt32 AttribId)
        {
            Console.WriteLine("[LISLE " + serial + "] GetAttribute(" + AttribId + ")");
            switch (AttribId)
            {
                case SCardAttrValue.ATR_STRING:     return Atr;
                case SCardAttrValue.VENDOR_IFD_SERIAL_NO: return Encoding.ASCII.GetBytes(serial);
                case SCardAttrValue.VENDOR_IFD_VERSION: return Encoding.ASCII.GetBytes("Smart Card Rack FW:" + FwVersion);
                case SCardAttrValue.VENDOR_NAME: return Encoding.ASCII.GetBytes("Lisle Design Ltd");
                default: return new byte[0];
            }
        }

        public string GetName()
        {
            return readerName;
        }

        /// <summary>
        /// Always returns T1 without asking the mux.
        /// </summary>
        public PROTOCOL GetProtocol()
        {
            Console.WriteLine("[LISLE " + serial + "] GetProtocol() = T1");
            return PROTOCOL.T1;
        }

        public string GetSerialNumber()
        {
            return serial;
        }

        /// <summary>
        /// Ignores Disposition and repeats Connect, which refreshes the ATR on success.
        /// </summary>
        public bool Reconnect(SHARE ShareMode, PROTOCOL PreferredProtocols, DISCONNECT Disposition)
        {
            Console.WriteLine("[LISLE " + serial + "] Reconnect()");
            return Connect(ShareMode, PreferredProtocols);
        }

        /// <summary>
        /// A thread starts only when none is recorded; each start creates its own
        /// CancellationTokenSource, whose token is the thread's start argument.
        /// </summary>
        public void StartCardEvents()
        {
            Console.WriteLine("[LISLE " + serial + "] StartCardEvents()");
            if (t_cardDetection is null)
            {
                _continueToken = new System.Threading.CancellationTokenSource();
                t_cardDetection = new System.Threading.Thread(RunCardDetection);
                t_cardDetection.IsBackground = true;
                t_cardDetection.Start(_continueToken.Token);
            }
        }
        public void StopCardEvents()
        {
            Console.WriteLine("[LISLE " + serial + "] StopCardEvents()");
            if (t_cardDetection != null)
            {
                _continueToken.Cancel();
                // The thread ends on its own once it sees the token it was started with; a quick
                // restart gives the new thread a new token.
                t_cardDetection = null;
            }
        }

        /// <summary>
        /// Copies cbSendLength bytes into a packet that passes them to the card on this channel.
        /// Success needs the card-attached status; the reply data then goes into pbRecvBuffer and
        /// its length into pcbRecvLength, which is left unchanged on failure. If Array.Copy throws
        /// because a buffer is too short, the catch returns false.
        /// </summary>
        public bool Transmit(byte[] pbSendBuffer, uint cbSendLength, byte[] pbRecvBuffer, ref uint pcbRecvLength)
        {
            try
            {
                byte[] data = new byte[(int)cbSendLength];
                Array.Copy(pbSendBuffer, data, cbSendLength);
                LislePacket response;
                if (mux.muxTransfer(new LislePacket((byte)channel, (byte)(InstructionCode.PassAttachedDataToCard), data), InstructionCode.StatusRequest, out response) &&
                    (response.StatusResponseCode == StatusResponseCode.CardInReaderResultAttached))
                {
                    Array.Copy(response.data, pbRecvBuffer, response.data.Length);
                    pcbRecvLength = (uint)response.data.Length;
                    return true;
                }
                Console.WriteLine("[LISLE " + serial + "] TX " + Parser.BytesToHex(pbSendBuffer, (int)cbSendLength) + " Failed!");
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("[LISLE " + serial + "] TX " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a short APDU. Without Data it has 4 header bytes, plus an Le byte when Le is
        /// non-zero, so Le 0x10 gives [cla, Ins, P1, P2, 0x10]. With Data it has the header, Lc and
        /// the data, so 3 data bytes give 8 bytes with byte 4 equal to 3, and Le is not sent.
        /// </summary>
        public PCSCResponse Transmit(byte cla, byte Ins, byte P1, byte P2, int Le, byte[]? Data = null)
        {
            byte[] sendBuffer = null;
            byte[] recvbuffer = new byte[512];
            UInt32 recvLen = (UInt32)recvbuffer.Length;

            if (Data == null)
            {
                sendBuffer = new byte[4 + (Le == 0 ? 0 : 1)];
                if (Le != 0)
                {
                    sendBuffer[4] = (byte)Le;
                }
            }
            else
            {
                sendBuffer = new byte[5 + Data.Length];
                for (int i = 0; i < Data.Length; i++)
                {
                    sendBuffer[5 + i] = Data[i];
                }
                sendBuffer[4] = (byte)Data.Length;
            }
            sendBuffer[0] = cla;
            sendBuffer[1] = Ins;
            sendBuffer[2] = P1;
            sendBuffer[3] = P2;
            // A failed transfer returns null, as PCSCReader does.
            if (!Transmit(sendBuffer, (uint)sendBuffer.Length, recvbuffer, ref recvLen))
            {
                return null;
            }

            // Only the recvLen bytes actually received are returned.
            byte[] receiveData = new byte[recvLen];
            for (int i = 0; i < recvLen; i++)
            {
                receiveData[i] = recvbuffer[i];
            }

            return new PCSCResponse(receiveData);
        }

        protected void CardRemoved() { 
            Console.WriteLine(readerName + " CardRemoved");
            OnCardRemoved?.Invoke();
        }

        protected void CardInserted() {
            Console.WriteLine(readerName + " CardInserted");
            OnCardInserted?.Invoke();
        }

        /// <summary>
        /// Runs on the detection thread with the token that StartCardEvents passed in.
        /// </summary>
        protected void RunCardDetection(object continueToken)
        {
            var token = (System.Threading.CancellationToken)continueToken;
            try {

                // read firmware once, then check for card presence
                LislePacket response;
                // Firmware is read once per thread start; if the read fails, FwVersion keeps its
                // earlier value.
                if (mux.muxTransfer(new LislePacket((byte)channel, (byte)(InstructionCode.FirmwareVersionRequest)), InstructionCode.FirmwareVersionRequest, out response)) {
                    FwVersion = Encoding.ASCII.GetString(response.data);
                }

                // Because this starts at false, a card already present when detection starts
                // raises CardInserted on the first poll.
                _cardPresent = false; 
                do {
                    _cardPresentUpdate=mux.getPresent(channel);
                    if (!_cardPresentUpdate && _cardPresent)
                    {
                        CardRemoved();
                    }
                    if (_cardPresentUpdate && !_cardPresent)
                    {
                        CardInserted();
                    }
                    _cardPresent = _cardPresentUpdate;
                    // WaitOne returns as soon as the token is cancelled, so StopCardEvents ends
                    // the loop without waiting out the full 500 ms.
                    token.WaitHandle.WaitOne(500);
                } while (!token.IsCancellationRequested);

            } catch (System.Threading.ThreadAbortException) { 
                Console.WriteLine("[LISLE " + serial + "] Terminated");
            } catch (Exception e) {
                // Any other exception is logged and ends the thread; since t_cardDetection stays
                // set, events resume only after StopCardEvents and then StartCardEvents.
                Console.WriteLine("[LISLE " + serial + "] " + e);
            }

        }
    }
}
