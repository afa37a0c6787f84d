/*
 * Sends written text to one log file per UTC day, stamping each entry with the UTC time, and falls
 * back to standard output when logging is off or a file step fails. The directory path and the
 * reader-writer lock are static, so every instance and the static export methods share them. On
 * construction, and whenever a write finds the UTC date has changed, older dated files are
 * compressed into one zip per day, and files dated more than seven days back are deleted. The
 * static methods read those files back and return them as a Base64-encoded zip, or as a string
 * starting with "Error:".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zalrodex.Interfaces;

namespace Zalrodex.Log;

/// <summary>
/// Only Write(string) is overridden; a bare newline passed to it is dropped, and Write appends its
/// own newline after each stamped entry.
/// </summary>
internal class FileLogWriter : TextWriter
{
    /// <summary>
    /// Set by the first instance constructed and then kept; the static export methods read it, so
    /// they look in whatever directory that instance chose.
    /// </summary>
    private static string _path = "";
    /// <summary>
    /// Write holds the write lock across rollover, cleanup and append; AddLogEntry takes the read
    /// lock while copying a plain-text log into a zip.
    /// </summary>
    private static readonly ReaderWriterLockSlim Lock = new();
    private readonly IConfig _config;
    /// <summary>
    /// Date of the current file; Write compares only its calendar day against the current UTC date
    /// to decide when to roll over.
    /// </summary>
    private DateTime _date = DateTime.UtcNow;
    private string _fileName = "";
    /// <summary>
    /// The last message written, without its timestamp; it changes only after a successful append,
    /// so a repeat is dropped only if the earlier copy reached the file.
    /// </summary>
    private string _previousValue = "";

    public FileLogWriter(IConfig config)
    {
        _config = config;

        if (_fileName == "")
        {
            _fileName = $"{_date:yyyy-MM-dd}.txt";
        }

        // On Windows the folder is named log and sits beside the executable; on other systems it
        // is a fixed folder under /var/log.
        if (_path == "")
        {
            if (Program.IsWindows())
            {
                _path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + Path.DirectorySeparatorChar + "log";
            }
            else
            {
                _path = Path.Combine($"{Path.DirectorySeparatorChar}var", "log", "tachograph-rcs");
            }
        }

        try
        {
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
        }
        catch (Exception exception)
        {
            // UseLogger is switched off here, so later writes go to the console, and the early
            // return skips the cleanup of old files.
            ResetConsole($"[FileLogWriter] Exception when creating new logs directory: {exception.Message} {exception.StackTrace}");
            return;
        }

        // The result is ignored here; a failure has already restored the console inside
        // VerifyFiles.
        VerifyFiles(_date);
    }

    public override Encoding Encoding => Encoding.ASCII;

    public override void Write(string value)
    {
        // Drops null, a bare newline, and a value equal to the last one written.
        if (value == null || value == _previousValue || value == Environment.NewLine)
        {
            return;
        }

        // Each message sent while logging is off goes through ResetConsole, so the "Console
        // restored" line is printed again before every message.
        if (!_config.UseLogger)
        {
            ResetConsole(value);
            return;
        }

        // With the web service logger off, any message containing "[WebUIListener]" is discarded.
        if (!_config.WebServiceLogger)
        {
            if (_config.WebServiceLogger || value.Contains("[WebUIListener]"))
            {
                return;
            }
        }


        Lock.EnterWriteLock();
        try
        {
            // The directory is checked again on every write, so it is recreated if it was removed
            // while the program runs.
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }

            var now = DateTime.UtcNow;
            // The raw text is kept because the stamped text changes every second and could never
            // match the previous value.
            var unstamped = value;

            value = $"[{now:yyyy-MM-dd HH:mm:ss}] {value}{Environment.NewLine}";

            // Whole calendar days are compared, not elapsed time: a file opened at 23:59 and a
            // write at 00:01 the next day give 1, so the file rolls over after two minutes.
            if ((now.Date - _date.Date).Days >= 1)
            {
                _date = now;
                _fileName = $"{now:yyyy-MM-dd}.txt";
                if (!VerifyFiles(now))
                {
                    // The exception is caught below, so the entry goes to the console and file
                    // logging is switched off.
                    throw new Exception("Error verifying log files");
                }
            }

            // The file is opened and closed for each entry; Append creates it when the day's first
            // entry arrives.
            using (var fs = new FileStream(_path + Path.DirectorySeparatorChar + _fileName, FileMode.Append, FileAccess.Write))
            {
                var encodedText = new UTF8Encoding(true).GetBytes(value);
                fs.Write(encodedText, 0, encodedText.Length);
            }

            _previousValue = unstamped;
        }
        catch (Exception ex)
        {
            // The stamped entry is printed to the console and UseLogger is set to false, so the
            // following writes skip the file.
            ResetConsole(value);
            Console.WriteLine($@"Fatal Error writing on the log: {ex.Message}");
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Turns file logging off in the config, replaces Console.Out with an auto-flushing writer on
    /// standard output, and prints a marker line and then the given text there.
    /// </summary>
    private void ResetConsole(string value)
    {
        _config.UseLogger = false;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput())
        {
            AutoFlush = true
        });
        Console.WriteLine("Console restored");
        Console.WriteLine(value);
    }

    /// <summary>
    /// Returns false only when listing, zipping or deleting throws; a file whose name cannot be
    /// parsed as a date is skipped.
    /// </summary>
    private bool VerifyFiles(DateTime dateToCompare)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(_path);

            // The pattern only checks that a name starts with something shaped like a date;
            // ParseExact then rejects any name with extra characters before the extension, and
            // impossible dates such as 02-30.
            foreach (var file in directoryInfo.GetFiles().Where(file => Regex.IsMatch(file.Name, @"^\d{4}-((0\d)|(1[012]))-(([012]\d)|3[01]).*"))
                         .ToArray())
            {
                try
                {
                    var parsedDate = DateTime.ParseExact(Path.GetFileNameWithoutExtension(file.Name), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var daysBetweenDates = dateToCompare - parsedDate;

                    // File dates parse to midnight, so at 00:01 a file dated seven days earlier
                    // gives just over 7.0 and is deleted, and yesterday's file gives just over 1.0
                    // and is zipped.
                    if (daysBetweenDates.TotalDays > 7)
                    {
                        File.Delete(_path + Path.DirectorySeparatorChar + file.Name);
                    }
                    else if (daysBetweenDates.TotalDays >= 1)
                    {
                        // Zip files also match the pattern, but each one finds itself here, so an
                        // existing zip is never rebuilt and is only deleted once it passes seven
                        // days.
                        if (!File.Exists(_path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file.Name) + ".zip"))
                        {
                            using (var archive = ZipFile.Open(_path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file.Name) + ".zip",
                                       ZipArchiveMode.Create))
                            {
                                archive.CreateEntryFromFile(_path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file.Name) + ".txt",
                                    Path.GetFileNameWithoutExtension(file.Name) + ".txt");
                            }

                            // The text file is deleted only after the using block has closed the
                            // finished zip.
                            File.Delete(_path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file.Name) + ".txt");
                        }
                    }
                }
                catch (FormatException)
                {
                }
            }

            return true;
        }
        catch (Exception e)
        {
            ResetConsole(e.Message);
            return false;
        }
    }

     /// <summary>
     /// Finds today's UTC text log, zips it (only its last 700 KiB if it is larger) into logs.zip
     /// in the temp folder, and returns that zip as Base64.
     /// </summary>
     public static string GetTodayLogsContent()
        {
            var fromDate = DateTime.UtcNow;
            // 716800 bytes is 700 × 1024, or 700 KiB.
            int maxSize = 716800;
            var directoryInfo = new DirectoryInfo(_path);
            string todayLogName = $"log-{fromDate:yyyyMMddhhmm}.txt";
            string zipName = "logs.zip";

            try
            {
                var todayFile = directoryInfo.GetFiles().FirstOrDefault(file => file.Extension == ".txt" && $"{fromDate:yyyy-MM-dd}" == Path.GetFileNameWithoutExtension(file.Name));

                if (todayFile == null)
                {
                    return "Error: no log files found in search range.";
                }

                GenerateZipFile(zipName, todayFile, maxSize, todayLogName);

                // The archive was closed inside GenerateZipFile, so the bytes read here form a
                // complete zip.
                string zipStringBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), zipName)));

                if (File.Exists(Path.Combine(Path.GetTempPath(), zipName))) { File.Delete(Path.Combine(Path.GetTempPath(), zipName)); }
                if (File.Exists(Path.Combine(Path.GetTempPath(), todayLogName))) { File.Delete(Path.Combine(Path.GetTempPath(), todayLogName)); }

                return zipStringBase64;
            }
            catch (Exception e)
            {
                // A failure is answered as an error, like the other errors here.
                return "Error: " + e.Message;
            }
        }

        /// <summary>
        /// File.Delete does not throw when the file is missing, and Create mode needs a file that
        /// does not exist yet.
        /// </summary>
        private static void GenerateZipFile(string zipName, FileInfo fileInfo, int maxSize, string file700KbName)
        {
            // The zip's fixed name is also the one GetLogsContent leaves behind.
            File.Delete(Path.Combine(Path.GetTempPath(), zipName));
            using (var archive = ZipFile.Open(Path.Combine(Path.GetTempPath(), zipName), ZipArchiveMode.Create))
            {
                // For a 1,000,000-byte log only the trimmed temp copy is zipped; smaller logs are
                // read in full under the read lock.
                if (fileInfo.Length > maxSize)
                {
                    GenerateTxtFile(fileInfo, file700KbName, maxSize);
                    archive.CreateEntryFromFile(Path.Combine(Path.GetTempPath(), file700KbName), file700KbName, CompressionLevel.SmallestSize);
                }
                else
                {
                    AddLogEntry(archive, fileInfo, CompressionLevel.SmallestSize);
                }
            }
        }

        /// <summary>
        /// Adds a log file to the zip under the static lock, which keeps the writer out while the
        /// file is read.
        /// </summary>
        private static void AddLogEntry(ZipArchive archive, FileInfo file, CompressionLevel level)
        {
            Lock.EnterReadLock();
            try
            {
                archive.CreateEntryFromFile(file.FullName, file.Name, level);
            }
            finally
            {
                Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Called only when the file is larger than maxSize, so the seek position below is always
        /// positive.
        /// </summary>
        private static void GenerateTxtFile(FileInfo f, string file700KbName, int maxSize)
        {
            Console.WriteLine($@"Warning: Log file {f.Name} size is too large: {f.Length}.");
            // Shared for writing, as the log writer may append to this file meanwhile.
            using (var sr = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sw = new FileStream(Path.Combine(Path.GetTempPath(), file700KbName), FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[maxSize];
                // Move to the last maxSize bytes of the file
                long start = sr.Length - maxSize;
                // For a 1,000,000-byte file, start is 1,000,000 − 716,800 = 283,200.
                sr.Seek(start, SeekOrigin.Begin);
                // A single Read is made, and only the bytes it returns are copied.
                int bytesRead = sr.Read(buf, 0, buf.Length);
                sw.Write(buf, 0, bytesRead);
                sw.Close();
                sr.Close();
            }
        }

        /// <summary>
        /// Collects every dated .txt or .zip file from fromDate to toDate, both included, into one
        /// zip in memory, and returns it as Base64 or as an "Error:" string.
        /// </summary>
        public static string GetLogsContent(DateTime fromDate, DateTime toDate)
        {
            var maxSize = 716800;
            // File dates parse to midnight, so a fromDate at noon leaves out that same day's file.
            if (fromDate.CompareTo(toDate) > 0)
            {
                return "Error: LogsFrom is later than LogsTo";
            }
            try
            {
                var directoryInfo = new DirectoryInfo(_path);
                var filesInRange = directoryInfo.GetFiles().Where(file =>
                {
                    if (!Regex.IsMatch(file.Name, @"^\d{4}-((0\d)|(1[012]))-(([012]\d)|3[01]).*"))
                    {
                        return false;
                    }
                    // A name that passes the pattern but fails to parse throws here, and the catch
                    // below turns the whole call into an error string.
                    var parsedDate = DateTime.ParseExact(Path.GetFileNameWithoutExtension(file.Name), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    return fromDate.CompareTo(parsedDate) <= 0 && toDate.CompareTo(parsedDate) >= 0;
                }).ToArray();

                if (filesInRange.Length <= 0)
                {
                    return "Error: no log files found in search range.";
                }

                long totalSizeOfZip = 0;
                foreach (var fileLog in filesInRange)
                {
                    // The running total counts every file, but the limit is tested only when a
                    // .zip file is reached.
                    if (string.Compare(fileLog.Extension, ".zip") == 0 && fileLog.Length + totalSizeOfZip > maxSize)
                    {
                        return "Error: Log File size is too large.";
                    }
                    totalSizeOfZip += fileLog.Length;
                }

                using var zipMemoryStream = new MemoryStream();
                // leaveOpen keeps the memory stream usable after disposing the archive, which
                // writes the zip's closing records into it.
                using (var archive = new ZipArchive(zipMemoryStream, ZipArchiveMode.Create, true))
                {
                    foreach (var fileReference in filesInRange)
                    {
                        if (fileReference.Extension == ".zip")
                        {
                            using var archiveRead = ZipFile.Open(_path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fileReference.Name) + ".zip", ZipArchiveMode.Read);
                            // Only the first entry is copied, which is the single text file that
                            // VerifyFiles put into each daily zip.
                            using var entryStreamToCreate = archive.CreateEntry(archiveRead.Entries[0].Name).Open();
                            using var entryStreamToRead = archiveRead.Entries[0].Open();
                            entryStreamToRead.CopyTo(entryStreamToCreate);
                        }
                        else if (fileReference.Extension == ".txt")
                        {
                            AddLogEntry(archive, fileReference, CompressionLevel.Optimal);
                        }

                        // Checked after each file; returning here discards the archive without
                        // writing logs.zip.
                        if (zipMemoryStream.Length > maxSize)
                        {
                            return "Error: Log File size is too large.";
                        }
                    }
                }

                //Export memory stream to disk
                using (var fileStream = new FileStream(Path.Combine(Path.GetTempPath(), "logs.zip"), FileMode.Create))
                {
                    // The stream's position is at the end after building the zip, so it is rewound
                    // before copying.
                    zipMemoryStream.Seek(0, SeekOrigin.Begin);
                    zipMemoryStream.CopyTo(fileStream);
                }

                // logs.zip is left in the temp folder; GenerateZipFile deletes it before its next
                // build.
                return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "logs.zip")));

            }
            catch (Exception e)
            {
                return "Error: " + e.Message;
            }
        }

}
