/*
 * Finds Lisle rack multiplexers on USB serial ports and keeps one LisleMux per port in a table
 * keyed by port name, next to a separate list of reader names. The single LisleRack, created
 * lazily by Instance(), starts a background thread. Every second that thread drops muxes that
 * report themselves disconnected and then scans for new ones, through /sys and readlink on Linux
 * and through a WMI query on Windows. GetMuxForReader parses a reader name into a port and a
 * channel and looks the port up in that table, so a reader resolves only after detection has found
 * its mux.
 */
using System;


using Zalrodex;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Collections.Generic;
using System.Management;



namespace Zalrodex.Readers.Lisle
{
    /// <summary>
    /// P/Invoke to the C library's readlink; it returns the number of bytes written into buf, or -1
    /// on error, and writes no trailing null.
    /// </summary>
    internal class Linux
    {
        [DllImport("libc", SetLastError = true)]
        public static extern int readlink([In] byte[] pathname, [Out] byte[] buf, uint bufsiz);
    }
    /// <summary>
    /// InstructionMask is 0x07 &lt;&lt; 5 = 0xE0, the top three bits of a byte; StatusMask is the
    /// remaining low five bits, 0x1F; StatusErrorMask is 0x03 &lt;&lt; 3 = 0x18, bits 3 and 4
    /// within those status bits.
    /// </summary>
    public class LisleConst
    {
        public const byte SyncByte        =   0x55;
        public const byte MaxCardAddresses=    240;
        public const byte InstructionMask = (byte)(0x7 << 5);
        public const byte StatusMask      = (byte)(~InstructionMask & 0xFF);
        public const byte StatusErrorMask = (byte)(0x03 << 3);
        public const byte LengthExtension = 0x8;
    }

    public class LisleRack
    {
        private static LisleRack _instance;
        private Thread t_detection;

        private List<string> _readers = new List<string>();
        /// <summary>
        /// Maps a port name, such as /dev/ttyUSB0 or the text in parentheses of a Windows device
        /// caption, to its LisleMux; the detection thread writes it and GetMuxForReader reads it.
        /// </summary>
        private Hashtable muxes = new Hashtable();


        protected LisleRack()
        {
            t_detection = new Thread(LisleInterfaceDetectionThread);
            t_detection.IsBackground = true;
            t_detection.Start();
        }

        /// <summary>
        /// Tracing the example name below, splitting on ':' gives "/dev/ttyUSB0" and "3", so port
        /// is /dev/ttyUSB0 and channel is 3; anything from a ')' onward in those parts is dropped.
        /// When the port has no mux yet, port stays set, channel is 0 and null is returned. A name
        /// with no ':' throws IndexOutOfRangeException.
        /// </summary>
        public LisleMux GetMuxForReader(string readerName, out string port, out int channel)
        {
            // Reader="USB SmartCard Reader [LISLE]:/dev/ttyUSB0:3"
            port = readerName.Split(':')[1].Split(')')[0];
            if (muxes.ContainsKey(port))
            {
                channel = int.Parse(readerName.Split(':')[2].Split(')')[0]);
                return (LisleMux)muxes[port];
            }
            channel = 0;
            return null;
        }

        internal void AddNewReader(string readerName) {
            _readers.Add(readerName);
        }

        private void LisleInterfaceDetectionThread(object data)
        {
            Console.WriteLine("[LISLEMANAGER] Start");

            while (true) {
                Thread.Sleep(1000);

                try
                {
                    // check for disconnected readers and remove them from the list
                    ArrayList disconnected=new ArrayList();
                    foreach (string port in muxes.Keys) {
                        if (!((LisleMux)muxes[port]).connected) {
                            disconnected.Add(port);
                        }
                    }
                    // Removal runs in a second pass because changing the Hashtable while
                    // enumerating its Keys would throw InvalidOperationException; destroy() runs
                    // before the entry is dropped.
                    foreach (string port in disconnected)
                    {
                        LisleMux mux = (LisleMux)muxes[port];
                        Console.WriteLine("[LISLEMANAGER] Removing disconnected MUX " + port);
                        mux.destroy();
                        muxes.Remove(port);
                    }

                    if (Program.IsLinux())
                    {
                        string devDir = "/sys/bus/usb-serial/devices/";
                        if (!Directory.Exists(devDir))
                        {
                            // Without the sysfs directory this pass ends here, and the next
                            // iteration sleeps again before retrying.
                            continue;
                        }

                        try
                        {
                            string[] ttyUSB = Directory.GetDirectories(devDir, "ttyUSB*", SearchOption.TopDirectoryOnly);
                            foreach (string dir in ttyUSB)
                            {
                                byte[] sdir = Encoding.ASCII.GetBytes(dir);
                                byte[] buf = new byte[256];
                                // The link target is appended to devDir, so it is read as relative
                                // to that directory, and the modalias file in its parent
                                // identifies the USB device.
                                int len = Linux.readlink(sdir, buf, 256);
                                if (len > 0)
                                {
                                    string link = Encoding.ASCII.GetString(buf, 0, len);
                                    string modalias = File.ReadAllText(devDir + link + "/../modalias");
                                    // we are looking for "usb:v0403p6015d0600dc00dsc00dp00ic00isc00ip00in00"
                                    // v = vendor = 0403
                                    // p = product = 6015
                                    string name = "/dev/" + dir.Substring(devDir.Length);

                                    // Only the vendor and product prefix is compared, and a name
                                    // already in the table is skipped, so each port gets one
                                    // LisleMux; for the entry ttyUSB0 the key is /dev/ttyUSB0.
                                    if (modalias.StartsWith("usb:v0403p6015") && !muxes.ContainsKey(name))
                                    {
                                        Console.WriteLine("[LISLEMANAGER] Detected new MUX " + name);
                                        LisleMux lisle = new LisleMux(name);
                                        muxes.Add(name, lisle);
                                    }
                                }
                            }
                        } 
                        catch (ThreadAbortException){ throw; }
                        catch (Exception e){
                            // Scan errors are logged and detection goes on; ThreadAbortException
                            // is rethrown so that the outer handler ends the loop.
                            Console.WriteLine("[LISLEMANAGER] /sys scanning error: " + e.Message);
                        }
                    } else {
                        // WINDOWS 
                        using ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'FTDIBUS\\\\VID_0403+PID_6015%'");
                        try
                        {
                            using var found = search.Get();
                            foreach (ManagementObject obj in found)
                            {
                                string value = obj["Caption"].ToString();
                                // The port is the text inside the last parentheses of Caption, so
                                // a caption ending in "(COM5)" gives COM5; a caption that lacks
                                // either bracket, or has ')' before '(', is skipped.
                                int start = value.LastIndexOf('(');
                                int end = value.LastIndexOf(')');
                                if ((start >= 0) && (end >= 0) && (end >= start)) {
                                    string mux = value.Substring(start + 1, end - start - 1);
                                    if (!muxes.ContainsKey(mux))
                                    {
                                        Console.WriteLine("[LISLEMANAGER] Detected new MUX " + mux);
                                        LisleMux lisle=new LisleMux(mux);
                                        muxes.Add(mux, lisle);
                                    }
                                }
                                
                            }
                        }
                        catch (ThreadAbortException) { throw; }
                        catch (Exception e)
                        {
                            Console.WriteLine("[LISLEMANAGER] ManagementObjectSearcher error: " + e.Message);
                        }
                    }

                } catch (ThreadAbortException) { break; }
                catch (Exception e) {
                    Console.WriteLine("[LISLEMANAGER] Detection error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the names added with AddNewReader and not yet removed; this list does
        /// not follow the mux table.
        /// </summary>
        public string[] ListReaders() {
            return _readers.ToArray();
        }

        /// <summary>
        /// The first call creates the rack, and with it the detection thread.
        /// </summary>
        public static LisleRack Instance(CancellationTokenSource ct = null) {
            if (_instance == null) {
                _instance = new LisleRack();
            }
            return _instance;
        }


        /// <summary>
        /// Removes the first matching name; an unknown name is ignored.
        /// </summary>
        internal void RemoveReader(string readerName) {
            _readers.Remove(readerName);
        }
    }
}
