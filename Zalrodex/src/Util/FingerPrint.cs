/*
 * Builds a short device fingerprint by hashing hardware identifiers together with a configured
 * salt, and caches it. On Windows the identifiers come from WMI queries through the Identifier
 * helpers; elsewhere they come from /proc/cpuinfo and dmidecode output. The labelled text is
 * SHA-256 hashed, hex-encoded in dash-separated groups and cut to its first four groups. The
 * result stays in a static field until ResetValue clears it, so hardware is queried only on the
 * first call after start or after a reset.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Zalrodex.Interfaces;

namespace Zalrodex.Util
{
    public static class FingerPrint
    {
        /// <summary>
        /// Returns the cached fingerprint, computing it on the first call or after ResetValue. The
        /// result is always four groups of four uppercase hex characters, e.g. 1A2B-3C4D-5E6F-7081,
        /// which is the first 8 bytes of the digest. Because the config salt is part of the hashed
        /// text, the same hardware gives different fingerprints under different salts.
        /// </summary>
        public static string Value(IConfig config)
        {
            if (string.IsNullOrEmpty(fingerPrint))
            {
                string cpu = "";
                string baseid = "";
                string systemid = "";

                // Each source is read in its own try block. A failing source is logged and
                // contributes an empty string while the others still feed the hash, so the
                // fingerprint then differs from the one computed when that source worked.
                try { cpu = CpuId(); }  catch (Exception ex) { Console.WriteLine($"[FingerPrint] Exception when generating CPU ID: {ex.Message} {ex.StackTrace}"); }
                try { baseid = BaseId(); } catch (Exception ex) { Console.WriteLine($"[FingerPrint] Exception when generating Base ID: {ex.Message} {ex.StackTrace}"); }
                // On other platforms the SYSTEM line is left out of the hashed text entirely
                // rather than added empty.
                if (Program.IsLinux()) {
                    try { systemid = SystemId(); } catch (Exception ex) { Console.WriteLine($"[FingerPrint] Exception when generating System ID: {ex.Message} {ex.StackTrace}"); }
                }

                // Each value follows its own label on its own line, so shifting characters from
                // one field to the next changes the hashed text. GetHash returns 16 dash-separated
                // groups of four hex characters, which Split turns into 16 array elements.
                string[] id = (Program.IsLinux() ? GetHash("CPU >> " + cpu + "\nBASE >> " + baseid + "\nSYSTEM >> " + systemid + "\nSALT >> " + config.Salt)
                                                         : GetHash("CPU >> " + cpu + "\nBASE >> " + baseid + "\nSALT >> " + config.Salt)).Split('-');
                // Copies groups 0 to 3, each followed by a dash. Reaching index 4 sets i to the
                // array length, which ends the loop. Appending is correct only because the
                // enclosing check guarantees fingerPrint is empty here.
                for (int i = 0; i < id.Length; i++)
                {
                    if (i == 4) {
                        i = id.Length;
                    }
                    else {
                        fingerPrint += id[i] + "-";
                    }
                }
                // Strips the trailing dash, e.g. "1A2B-3C4D-5E6F-7081-" becomes
                // "1A2B-3C4D-5E6F-7081".
                fingerPrint = fingerPrint.Remove(fingerPrint.Length - 1);
            }
            return fingerPrint;
        }

        /// <summary>
        /// The next Value call queries the hardware again and picks up the current config salt.
        /// </summary>
        public static void ResetValue()
        {
            fingerPrint = string.Empty;
        }

        /// <summary>
        /// ASCIIEncoding replaces every non-ASCII character with '?', so such characters in
        /// hardware strings or the salt hash the same as each other.
        /// </summary>
        private static string GetHash(string s)
        {
            SHA256 sha256 = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] stream = sha256.ComputeHash(encoding.GetBytes(s));

            return GetHexString(stream);
        }

        /// <summary>
        /// Writes two uppercase hex characters per byte, high nibble first, with a dash after every
        /// second byte except the last. For example, 0xB4 (180) has high nibble 11, written as
        /// 'A'+1 = 'B', and low nibble 4, giving "B4". A 32-byte digest yields 64 characters in 16
        /// groups joined by 15 dashes.
        /// </summary>
        private static string GetHexString(byte[] bt)
        {
            string s = string.Empty;
            for (int i = 0; i < bt.Length; i++)
            {
                byte b = bt[i];
                int n, n1, n2;
                n = b;
                n1 = n & 15;
                n2 = (n >> 4) & 15;
                if (n2 > 9)
                    s += ((char)(n2 - 10 + 'A')).ToString();
                else
                    s += n2.ToString();
                if (n1 > 9)
                    s += ((char)(n1 - 10 + 'A')).ToString();
                else
                    s += n1.ToString();
                if ((i + 1) != bt.Length && (i + 1) % 2 == 0)
                    s += "-";
            }
            return s;
        }

        #region Original Device ID Getting Code
        // Return a hardware identifier based on WMI.
        private static string Identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
        {
            // Takes the property of the first instance whose wmiMustBeTrue value prints as "True".
            // A property that throws on read is skipped silently and the scan moves on.
            // Non-Windows platforms get an empty string.
            string result = "";
            if (Program.IsWindows())
            {
                ManagementClass mc = new ManagementClass(wmiClass);
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (mo[wmiMustBeTrue].ToString() == "True")
                    {
                        //Only get the first one
                        if (result == "")
                        {
                            try
                            {
                                result = mo[wmiProperty].ToString();
                                break;
                            }
                            catch 
                            {
                                
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static string Identifier(string wmiClass, string wmiProperty)
        {
            // Instances whose property is null are logged and skipped. An empty result means no
            // instance carried the property or the platform isn't Windows.
            string result = "";
            if (Program.IsWindows())
            {
                ManagementClass mc = new ManagementClass(wmiClass);
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (result == "")
                    {
                        try
                        {
                            // Avoid a possible null reference on instances whose property is null,
                            // which would otherwise produce an empty fingerprint
                            if (mo[wmiProperty] != null)
                            {
                                result = mo[wmiProperty].ToString();
                                break;
                            }
                            else
                            {
                                Console.WriteLine("[FingerPrint] unable to retrieve " + wmiProperty + "property");
                            }
                        }
                        catch (System.NullReferenceException)
                        {
                            Console.WriteLine("[FingerPrint] unable to retrieve " + wmiProperty + "property");
                        }
                        catch 
                        {
                        }
                    }
                }
            }
            return result;
        }
        // Return a hardware identifier based on WMI.
        private static string CpuId()
        {
            // Uses first CPU identifier available in order of preference
            // Don't get all identifiers, as it is very time consuming
            string retVal = "";
            // UniqueId or else ProcessorId is used alone. Only when both are empty does it fall
            // back to Name (or Manufacturer if Name is empty too), with MaxClockSpeed appended.
            if (Program.IsWindows())
            {
                retVal = Identifier("Win32_Processor", "UniqueId");
                if (retVal == "")
                {
                    retVal = Identifier("Win32_Processor", "ProcessorId");
                    if (retVal == "")
                    {
                        retVal = Identifier("Win32_Processor", "Name");
                        if (retVal == "")
                        {
                            retVal = Identifier("Win32_Processor", "Manufacturer");
                        }
                        retVal += Identifier("Win32_Processor", "MaxClockSpeed");
                    }
                }
            }
            else
            {
                // Running on Linux, use cpuinfo instead
                using Process p = new Process();
                // Every non-Windows platform reads /proc/cpuinfo through cat. Where that file is
                // missing, standard output is empty and the regex finds nothing.
                p.StartInfo.FileName = "cat";
                p.StartInfo.Arguments = "/proc/cpuinfo";
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
        
                // Standard output is drained before waiting, because waiting first could block
                // once the child fills the pipe buffer.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The pattern is case-insensitive and captures the rest of the first "model name"
                // line. The trailing \b makes the match end at a word character, so trailing
                // punctuation is dropped along with the whitespace that Trim removes. Only the
                // first match is used.
                string pattern = @"\b(?i)model name\s*:\s*([^\r\n]*)\b";
                Match match = Regex.Match(output, pattern);
                if (match.Success)
                {
                    retVal += match.Groups[1].Value.Trim();
                }
            }
            return retVal;
        }

        private static string SystemId()
        {
            string systemid;
            // On Linux this returns dmidecode's trimmed system UUID output. The other branch
            // returns the UUID of the first Win32_ComputerSystemProduct instance that has one, or
            // an empty string when none does or WMI throws ManagementException.
            if (Program.IsLinux())
            {
                using Process p = new Process();
                p.StartInfo.FileName = "dmidecode"; // -s system-uuid (needs root)
                p.StartInfo.Arguments = "-s system-uuid";
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                systemid = p.StandardOutput.ReadToEnd();

                p.WaitForExit();

                return systemid.Trim();
            }
            else
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct"))
                    {
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            if (queryObj["UUID"] != null)
                            {
                                return queryObj["UUID"].ToString();
                            }
                        }
                    }

                    return ""; // Return empty string if no UUID is found
                }
                catch (ManagementException ex)
                {
                    Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
                    return ""; // Return empty string if there is an error
                }
            }
        }

        // Return a hardware identifier based on WMI.
        private static string BiosId()
        {
            // Uses Manufacturer, SMBIOSBIOSVersion, IdentificationCode, SerialNumber, ReleaseDate and Version
            // Don't get all identifiers, as it is very time consuming
            return Identifier("Win32_BIOS", "Manufacturer")
                    + Identifier("Win32_BIOS", "SMBIOSBIOSVersion")
                    + Identifier("Win32_BIOS", "IdentificationCode")
                    + Identifier("Win32_BIOS", "SerialNumber")
                    + Identifier("Win32_BIOS", "ReleaseDate")
                    + Identifier("Win32_BIOS", "Version");

        }
        // Return a hardware identifier based on WMI.
        private static string DiskId()
        {
            // Uses Model, Manufacturer, Signature and TotalHeads
            // Don't get all identifiers, as it is very time consuming
            return Identifier("Win32_DiskDrive", "Model")
                    + Identifier("Win32_DiskDrive", "Manufacturer")
                    + Identifier("Win32_DiskDrive", "Signature")
                    + Identifier("Win32_DiskDrive", "TotalHeads");
        }

        // Return a hardware identifier based on WMI.
        private static string BaseId()
        {
            // On Windows four baseboard properties are joined without separators, each one empty
            // when absent. Elsewhere the trimmed dmidecode baseboard serial is used.
            if (Program.IsWindows())
            {
                // Uses Model, Manufacturer, Name and SerialNumber
                // Don't get all identifiers, as it is very time consuming
                return Identifier("Win32_BaseBoard", "Model")
                        + Identifier("Win32_BaseBoard", "Manufacturer")
                        + Identifier("Win32_BaseBoard", "Name")
                        + Identifier("Win32_BaseBoard", "SerialNumber");
            }
            else
            {
                using Process p = new Process();
                p.StartInfo.FileName = "dmidecode"; //-s baseboard-serial-number (needs root)
                p.StartInfo.Arguments = "-s baseboard-serial-number";
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }
            

        // Return a hardware identifier based on WMI.
        private static string VideoId()
        {
            return Identifier("Win32_VideoController", "DriverVersion")
                    + Identifier("Win32_VideoController", "Name");
        }

        // Return a hardware identifier based on WMI.
        private static string MacId()
        {
            // Only adapter configurations whose IPEnabled is True are considered.
            return Identifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled");
        }
        #endregion

        /// <summary>
        /// An empty string means not yet computed; Value tests for this state and ResetValue
        /// restores it.
        /// </summary>
        private static string fingerPrint = string.Empty;
    }
}
