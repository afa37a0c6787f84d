/*
 * Runs a serial link to a card rack. A background thread opens the port, reads it one byte at a
 * time and feeds a state machine that rebuilds checksummed frames into packets. Global state
 * replies register named slot readers with the rack and go no further. Every other packet updates
 * per-channel card presence when it is a status reply, and is then queued. muxTransfer sends a
 * request under a mutex and polls that queue for the matching reply. destroy stops the loop, after
 * which the thread unregisters the slot readers and closes the port.
 */
using Zalrodex.Readers.PCSC;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;

namespace Zalrodex.Readers.Lisle;

public class LisleMux
{
    /*** Daemon's config params ***/
    string port;
    /// <summary>
    /// Cleared by destroy and checked by the reader loop once per pass, so the loop stops within
    /// about one 100 ms read timeout.
    /// </summary>
    bool run = true;

    /*** Interal variables ***/
    private LisleFSM FSM = new LisleFSM();

    // Filled by the reader thread while a transfer drains it.
    private ConcurrentQueue<LislePacket> rxQueue = new ConcurrentQueue<LislePacket>();
    Thread readerThread;

    /// <summary>
    /// Held by muxTransfer for the whole request and reply wait, so at most one transfer waits on
    /// rxQueue at a time.
    /// </summary>
    Mutex WriteMutex = new Mutex();
    /// <summary>
    /// Indexed by channel number; 256 entries cover every value a frame's one-byte channel field
    /// can take.
    /// </summary>
    bool[] cardPresent = new bool[256];

    public bool connected = false;
    /// <summary>
    /// Raw bytes of the current frame, capped at 1000, dumped in hex when a checksum fails; logpos
    /// restarts at each new frame.
    /// </summary>
    byte[] log = new byte[1000];
    private SerialPort _serialPort;
    private int totalReaders = 0;
    int logpos = 0;
    /// <summary>
    /// Counts non-sync bytes seen while waiting for a frame and is reset only by a frame with a
    /// good checksum, so it is not a count of consecutive bytes.
    /// </summary>
    int noiseCounter = 0;

    /*** Resources ***/

    public bool getPresent(int channel)
    {
        // Channels above LisleConst.MaxCardAddresses read as absent instead of indexing the array.
        if (channel > LisleConst.MaxCardAddresses) { return false; }
        return cardPresent[channel];
    }

    private void muxWrite(LislePacket txPacket)
    {
        byte[] msg = txPacket.serialize();
        // Only packets with nonzero status bits in their command byte are logged here.
        if (txPacket.StatusResponseCode != 0)
        {
            Console.WriteLine("[LISLEMUX " + port + "] TX " + txPacket.ToString());
        }
        _serialPort.Write(msg, 0, msg.Length);
    }

    public bool muxTransfer(LislePacket txPacket, InstructionCode inst, out LislePacket packet)
    {
        packet = null;

        WriteMutex.WaitOne();
        try
        {
            // Drops replies left over from earlier traffic so a stale packet cannot be taken as
            // the answer to this request.
            rxQueue.Clear();

            muxWrite(txPacket);

            // Up to 700 polls with a 100 ms sleep after each, so a missing reply gives up after
            // roughly 70 seconds; the first check runs right after the write.
            for (int i = 0; i < 700; i++)
            {
                // Packets for another channel or with another instruction code are dequeued and
                // discarded, not put back, so nothing else sees them.
                if (rxQueue.TryDequeue(out var rxTemp))
                {
                    Console.WriteLine("[LISLEMUX " + port + "] Dequeued " + rxTemp.InstructionCode.ToString());
                    if (rxTemp.channel == txPacket.channel)
                    {
                        if (rxTemp.InstructionCode == inst)
                        {
                            packet = rxTemp;
                            break;
                        }
                        Console.WriteLine("[LISLEMUX " + port + "] Ignoring instruction code");
                    }
                    else
                    {
                        Console.WriteLine("[LISLEMUX " + port + "] Not for me");
                    }
                }

                Thread.Sleep(100);
            }                       
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch (Exception e)
        {
            Console.WriteLine("[READERLISTENER] " + e.ToString());
        }
        finally
        {
            // Released in finally so an exception during the write or the wait does not leave
            // later transfers blocked.
            WriteMutex.ReleaseMutex();
        }

        // packet is set only on a match, so false means no matching reply arrived in time or the
        // write threw.
        if (packet != null) {
            return true;
        }
        
        Console.WriteLine("[LISLEMUX " + port + "] Timeout");
        return false;
    }

    private void muxReaderProcessPacket(LislePacket packet)
    {
        // Global state replies carry one status byte per slot; they rebuild the slot readers and
        // return early.
        Console.WriteLine("[LISLEMUX " + port + "] Enqueued " + packet.ToString());

        /* AutoDetection */
        if (packet.InstructionCode == InstructionCode.GlobalReaderStates)
        {
            // 192 Instruction response
            totalReaders = 0;
            // Add a reader for each card present
            for (int i = 0; i < packet.data.Length; i++)
            {
                // totalReaders counts the leading entries whose status bits are nonzero; for
                // example, status bytes whose masked values are nonzero, nonzero, zero give 2.
                if ((packet.data[i] & LisleConst.StatusMask) == 0) { break; }
                totalReaders += 1;
            }

            // Registers a reader for each slot until a NoCardAtAddress entry, with entry i mapped
            // to channel i+1. Each name embeds totalReaders, and muxReaderThread rebuilds the same
            // string to unregister it, so both formats must stay identical.
            for (int i = 0; i < packet.data.Length; i++)
            {
                var c = (StatusResponseCode)(packet.data[i] & LisleConst.StatusMask);
                var status = false;
                if (c == StatusResponseCode.NoCardAtAddress)
                {
                    break;
                }

                if (c == StatusResponseCode.NoCardInReader)
                {
                    status = false;
                }
                else
                { // Not checking Fault status
                    status = true;
                }

                // Adding the reader name to the list
                cardPresent[i + 1] = status;
                LisleRack.Instance(null).AddNewReader("Lisle Design Hyper Card Rack " + totalReaders + " (Port:" + port + ") (Slot:" + (i + 1) + ")");
            }
            // These replies are never queued, so muxTransfer cannot receive them.
            return;
        }
            
        // Status replies update presence for their own channel; codes not listed leave the
        // previous value, and the packet is queued either way.
        if (packet.InstructionCode == InstructionCode.StatusRequest)
        {
            if ((packet.StatusResponseCode == StatusResponseCode.NoCardAtAddress) ||
                (packet.StatusResponseCode == StatusResponseCode.NoCardInReader))
            {
                cardPresent[packet.channel] = false;
            }
            else if ((packet.StatusResponseCode == StatusResponseCode.CardInReaderIdle) ||
                (packet.StatusResponseCode == StatusResponseCode.CardInReaderInitializationFailed) ||
                (packet.StatusResponseCode == StatusResponseCode.CardInReaderIsBusy) ||
                (packet.StatusResponseCode == StatusResponseCode.CardInReaderResultAttached))
            {
                cardPresent[packet.channel] = true;
            }
        }
        // add to RX Queue to be consumed by other functions
        rxQueue.Enqueue(packet);
    }

    /// <summary>
    /// States are 0 sync, 1 channel, 2 length low byte, 3 command, 4 optional length high byte, 5
    /// payload and 6 checksum. Each byte from sync to checksum is added into crc modulo 256. A
    /// frame is accepted only when that total is 0, which is what LislePacket.calculateChecksum
    /// produces.
    /// </summary>
    private void muxReaderProcessByte(byte b)
    {
        // Any byte arriving in state 0 restarts the log buffer, whether or not it is the sync
        // byte.
        if (FSM.status == 0) {
            logpos = 0;
        }
        if (logpos < log.Length)
        {
            log[logpos] = b;
            logpos += 1;
        }

        /* Process known states */
        switch (FSM.status)
        {
            case 0:
                if (b == LisleConst.SyncByte)
                { // Begin of a transmission
                    FSM.crc = b;
                    FSM.status++;
                }
                else
                {
                    Console.WriteLine("[LISLEMUX " + port + "] Serial RX noise 0x" + string.Format("{0:X2} ", b));                    
                    noiseCounter++;
                    // After 1024 such bytes without a good frame the port is closed. The next
                    // ReadByte in muxReaderThread then throws InvalidOperationException, which the
                    // read loop does not catch, so the thread ends.
                    if (noiseCounter >= 0x400)
                    {
                        _serialPort.Close();
                    }
                }
                break;
            case 1:
                FSM.crc = (byte)(FSM.crc + b);
                FSM.channel = b;
                FSM.status++;
                break;
            case 2:
                FSM.crc = (byte)(FSM.crc + b);
                FSM.dataLen = b;
                FSM.pos = 0;
                FSM.status++;
                break;
            case 3:
                FSM.crc = (byte)(FSM.crc + b);
                // A command byte of 13 means a second length byte follows in state 4; the stored
                // command has the LisleConst.LengthExtension bits cleared.
                if (b == 13)
                {
                    FSM.command = (byte)(b & ~LisleConst.LengthExtension);
                    FSM.status++;
                }
                else
                {
                    FSM.command = b;
                    // With no payload, the next byte is already the checksum.
                    if (FSM.dataLen == 0)
                    {
                        FSM.status = 6;
                    }
                    else
                    {
                        FSM.status = 5;
                    }
                }
                break;
            case 4:
                FSM.crc = (byte)(FSM.crc + b);
                // The second byte is the high half: a low byte of 0x10 with a high byte of 0x01
                // gives 0x110, which is 272 payload bytes.
                FSM.dataLen = FSM.dataLen | (b << 8);
                // Lengths beyond the 512-byte buffer abandon the frame; its remaining bytes are
                // then treated as noise until the next sync byte.
                if (FSM.dataLen > FSM.data.Length)
                {
                    Console.WriteLine("[LISLEMUX " + port + "] Serial RX length " + FSM.dataLen + " exceeds buffer size");
                    FSM.status = 0;
                    break;
                }
                FSM.status++;
                break;
            case 5:
                if (FSM.pos >= FSM.data.Length)
                {
                    Console.WriteLine("[LISLEMUX " + port + "] Serial RX data exceeds buffer size");
                    FSM.status = 0;
                    break;
                }
                FSM.data[FSM.pos] = b;
                FSM.pos++;
                FSM.crc = (byte)(FSM.crc + b);
                if (FSM.pos == FSM.dataLen)
                {
                    FSM.status++;
                }
                break;
            case 6:
                FSM.crc = (byte)(FSM.crc + b);
                // For example, if sync, channel, length and command sum to 0x2F0, the sender's
                // checksum is 0x10 and the total wraps to 0x100, leaving 0.
                if (FSM.crc == 0)
                {
                    // Copies out just the payload, because FSM.data is reused for the next frame.
                    byte[] data = new byte[FSM.dataLen];

                    Array.Copy(FSM.data, data, data.Length);
                    muxReaderProcessPacket(new LislePacket(FSM.channel,FSM.command, data));
                    noiseCounter = 0;
                }
                else
                {
                    Console.WriteLine("[LISLEMUX " + port + "] error CRC " + string.Format("{0:X2} ", FSM.crc) + " " + Parser.BytesToHex(log, logpos));
                }
                // Both outcomes return to waiting for a sync byte.
                FSM.status = 0;
                break;
        }
    }

    private void muxReaderThread(object? data)
    {
        // The port runs at 115200 baud with 8 data bits, no parity and one stop bit. The 100 ms
        // read timeout keeps the loop cycling so run and the probe counter get checked.
        _serialPort = new SerialPort();
        try
        {
            _serialPort.PortName = port;
            _serialPort.BaudRate = 115200;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;
            _serialPort.ReadTimeout = 100;
            _serialPort.WriteTimeout = 100;

            _serialPort.Open();

            // Starting at 50 sends the first global state request on the first pass. After that,
            // the request repeats only while no readers are known and after 50 reads have timed
            // out or failed, about 5 seconds of silence.
            var checkCounter = 50;
            while (run)
            {
                if (totalReaders == 0 && checkCounter>=50)
                {
                    muxWrite(new LislePacket(0x00, (byte)InstructionCode.GlobalReaderStates));                    
                    checkCounter = 0;
                }

                try
                {
                    byte b = (byte)_serialPort.ReadByte();
                    muxReaderProcessByte(b);
                }
                catch (TimeoutException)
                {
                    // Timeouts and I/O errors are counted and the loop goes on; any other
                    // exception ends the loop through the outer handler.
                    checkCounter++;                    
                }
                catch (System.IO.IOException)
                {
                    checkCounter++;                    
                }

            }
        }catch(ThreadAbortException)
        {
            throw;
        }
        catch (Exception e)
        {
            Console.WriteLine("[LISLEMUX " + port + "] Error: " + e.Message);            
        }

        // Unregisters the names for slots 1 to totalReaders, built the same way as when they were
        // added.
        for (int i = 0; i < totalReaders; i++)
        {
            LisleRack.Instance(null).RemoveReader("Lisle Design Hyper Card Rack " + totalReaders + " (Port:" + port + ") (Slot:" + (i + 1) + ")");
        }
        _serialPort.Close();
        // connected is set true by the constructor and cleared only here, when the thread ends.
        connected = false;
    }

    public LisleMux(string port) 
    {
        for (var i = 0; i < cardPresent.Length; i++) {
            cardPresent[i] = false;
        }

        this.port = port;       
        // Set before the thread has opened the port, so true means the thread was started, not
        // that the port is open.
        connected = true;        
        readerThread = new Thread(muxReaderThread);
        // A background thread, so it does not keep the process alive.
        readerThread.IsBackground = true;
        readerThread.Start();
    }

    public void destroy()
    {
        // The thread finishes its current read, then unregisters the readers and closes the port
        // on its own.
        run = false;
    }
}
