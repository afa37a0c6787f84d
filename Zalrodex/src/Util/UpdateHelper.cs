/*
 * Checks a JSON update manifest on Windows and installs the service build it lists beside the
 * running one. Both request methods fetch the manifest, compare the entry assembly's file version
 * with the release version and, on any difference, call DownloadAndProcessUpgradeFile. When the
 * local build is newer, they first roll the database back to the release version. A build already
 * on disk with a matching CRC-64 is reused. Otherwise the zip is downloaded into memory, checked
 * against its CRC-64, extracted into a srv-prefixed folder under the parent of the executable's
 * folder, and loader.xml is repointed to that folder.
 */
using AppStart;
using Zalrodex.Http;
using Zalrodex.Interfaces;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Net.Http;
using System.Reflection;

namespace Zalrodex.Util
{
    public static class UpdateHelper
    {

        #region private static functions
        /// <summary>
        /// Copies the body into memory 512 bytes at a time. A null response becomes a WebException,
        /// which is logged and turned into a null result. Only WebException is caught here, so
        /// other failures, such as the AggregateException that .Result throws when the request task
        /// faults, reach the caller.
        /// </summary>
        private static byte[] DownloadNewVersion(RestClient client, string url)
        {

            byte[] zipFileContent = null;
            try
            {
                var response = client.Get(url, "").Result;
                if (response == null)
                    throw new System.Net.WebException("Null response");

                // Bytes are read from the reader's BaseStream, so the archive passes through
                // without any text decoding.
                using (var responseStream = new StreamReader(response.Content.ReadAsStream()))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        var buffer = new byte[512];
                        var bytesRead = 0;
                        while ((bytesRead = responseStream.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            memoryStream.Write(buffer, 0, bytesRead);
                        }
                        zipFileContent = memoryStream.ToArray();
                    }
                }
                Console.WriteLine("UpdateHelper] DownloadNewVersion response: " + zipFileContent?.ToString());
                return zipFileContent;
            }
            catch (WebException ex)
            {
                Console.WriteLine("UpdateHelper] DownloadNewVersion Server error: " + ex.Message);

            }
            return zipFileContent;
        }

        /// <summary>
        /// Returns true on success. Any exception is logged and gives false, and the temporary copy
        /// is deleted in every case. The target folder is the executable's directory plus ".." plus
        /// "srv" and the version, e.g. version 2.1.0 gives ..\srv2.1.0.
        /// </summary>
        private static bool ProcessUpgradeFile(byte[] zipdata, string currentZipHash, string version)
        {
            string currentAppPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "..");
            string tmpFile = null;

            Console.WriteLine("[UpdateHelper] Service upgrade path: " + currentAppPath);

            try
            {
                if (currentAppPath != "")
                {
                    var appStart = AppStartConfig.Load(Path.Combine(currentAppPath, "loader.xml"));

                    //Create a temporary file to store the archive
                    tmpFile = Path.GetTempFileName();

                    //Write the archive as a tmp file
                    Parser.ByteArrayToFile(tmpFile, zipdata);

                    // Generate the new version number
                    string newAppVersion = "srv" + version;

                    // Perform CRC checks, only install service if CRCs match
                    Crc64 hash = new Crc64();
                    hash.Append(zipdata);
                    // The CRC-64 of the bytes is formatted by BitConverter.ToString as eight
                    // uppercase hex pairs joined by dashes, e.g. 0A-1B-2C-3D-4E-5F-60-71. It must
                    // equal hashZ exactly, case included; otherwise nothing is extracted and the
                    // method returns false.
                    if (BitConverter.ToString(hash.GetCurrentHash()) != currentZipHash)
                    {
                        throw new Exception("ZIP hashes doesn't match... aborting");
                    }

                    //Write all files from the zip archive to the final location
                    using (ZipArchive archive = ZipFile.Open(tmpFile, ZipArchiveMode.Read))
                    {
                        // Folder entries are skipped. The version folder is created when the first
                        // file entry needs it, and existing files are overwritten.
                        foreach (ZipArchiveEntry file in archive.Entries)
                        {
                            // Will be an empty string for a folder entry
                            if (Path.GetFileName(file.FullName) != string.Empty)
                            {
                                if (!Directory.Exists(Path.Combine(currentAppPath, newAppVersion)))
                                {
                                    Console.WriteLine("[UpdateHelper] Creating " + Path.Combine(currentAppPath, newAppVersion));
                                    Directory.CreateDirectory(Path.Combine(currentAppPath, newAppVersion));
                                }
                                Console.WriteLine("[UpdateHelper] Creating " + Path.Combine(currentAppPath, newAppVersion, file.FullName));
                                file.ExtractToFile(Path.Combine(currentAppPath, newAppVersion, file.FullName), true);
                            }
                        }
                    }


                    //Write configuration file
                    appStart.AppVersion = newAppVersion;
                    // loader.xml is repointed only after every entry has been extracted, so a
                    // failure during extraction leaves the loader on the previous version.
                    appStart.Update();
                }

                Console.WriteLine("[UpdateHelper] Service upgrade ok, terminating ");
                // The reuse path in DownloadAndProcessUpgradeFile sets the same value, so both
                // install paths end alike.
                Program.ReturnValue = 2;
                return true;
            }
            catch (DirectoryNotFoundException ex)
            {
                // Logged separately from other failures; like them, it leaves loader.xml unchanged
                // and returns false.
                Console.WriteLine("[UpdateHelper] Directory creation failure. Upgrade failure: " + ex.Message + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UpdateHelper] Upgrade failure: " + ex.Message + ex.StackTrace);
            }
            finally
            {
                // GetTempFileName has already created the file, so whenever tmpFile is set there
                // is a file to delete, including after a hash mismatch.
                if (tmpFile != null)
                    File.Delete(tmpFile);
            }
            return false;
        }

        /// <summary>
        /// Json.NET fills these fields from the manifest's release and beta objects by name.
        /// Because these are structs, an absent object leaves all its strings null.
        /// </summary>
        public struct Updates
        {
            public Release release;
            public Beta beta;
        }

        /// <summary>
        /// service_version is parsed as a System.Version and also names the srv folder. hashZ is
        /// the CRC-64 expected for the zip at url, and hashS is the one expected for the installed
        /// rcsService.exe, both in BitConverter.ToString format.
        /// </summary>
        public struct Release
        {
            public string service_version;
            public string url;
            public string hashZ;
            public string hashS;
        }

        public struct Beta
        {
            public string[] dtco_id;
            public string service_version;
            public string url;
            public string hashZ;
            public string hashS;
        }
        #endregion


        public static bool ApplicationGenericUpgradeRequest(IConfig config, ISqLiteDatabase sqLiteDatabase, IDatabaseVersionChecker databaseVersionChecker)
        {
            string messageResponse = "";

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    RestClient client = new RestClient();
                    HttpResponseMessage response = null;
                    try
                    {
                        // A failed request is only logged here. response stays null, and the check
                        // below turns that into a WebException for the outer handler.
                        response = client.Get(Config.UpdatesServerUrl, "").Result;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[UpdateHelper] applicationGenericUpgradeRequest exception: {ex.Message} {ex.StackTrace} ");
                    }

                    if (response == null)
                        throw new System.Net.WebException("The 'updates.json' file could not be downloaded or the HttpResponseMessage.Result couldn't be read.");

                    using (var responseStream = new StreamReader(response.Content.ReadAsStream()))
                    {
                        messageResponse = responseStream.ReadToEnd();
                    }
                    // A manifest without a release object leaves service_version null, so the
                    // Version constructor below throws and the call ends in the unknown-error
                    // branch.
                    Updates update = JsonConvert.DeserializeObject<Updates>(messageResponse);

                    Console.WriteLine("[UpdateHelper] applicationGenericUpgradeRequest current service version: " + Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version);

                    // The local version comes from the file version attribute, not from the
                    // assembly version.
                    Version localVersion = new Version(Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version);
                    
                    Version remoteVersion = new Version(update.release.service_version);

                    // Compare current version against release version listed on updates.json
                    int result = localVersion.CompareTo(remoteVersion);
                    string releaseVersion = update.release.service_version.Trim();

                    if (result == 0)  // Current version is same as the released version, no updates needed
                    {
                        return false;
                    }
                    else if (result < 0)  // Current version is older than the released version, download file and process it
                    {
                        return DownloadAndProcessUpgradeFile(client, releaseVersion, update.release.url, update.release.hashZ, update.release.hashS);
                    }
                    else // Current version is newer than the released version, perform db rollback
                    {
                        // Perform rollback to the latest rollback file matching the release 
                        databaseVersionChecker.PerformRollback(remoteVersion, sqLiteDatabase);
                        
                        // Download the upgrade version and process it. The schema is rolled back already,
                        // so this run ends even when the download fails; a start migrates it up again.
                        DownloadAndProcessUpgradeFile(client, releaseVersion, update.release.url, update.release.hashZ, update.release.hashS);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are classified only for the log message; every kind ends in the
                    // false return below. The WebException branch also covers the null response
                    // raised above.
                    if (ex is Newtonsoft.Json.JsonException)
                        Console.WriteLine("[UpdateHelper] applicationGenericUpgradeRequest API Incorrect JSON error: " + ex.Message);
                    else if (ex is WebException)
                        Console.WriteLine("[UpdateHelper] applicationGenericUpgradeRequest API error: " + ex.Message);
                    else
                        Console.WriteLine("[UpdateHelper] applicationGenericUpgradeRequest API Unknown error: " + ex.Message + ex.StackTrace);
                }
            }
            else
            {
                Console.WriteLine("[UpdateHelper] applicationGenericUpgradeRequest: Auto-upgrading not supported on this OS version");
            }

            return false;
        }



        /// <summary>
        /// Runs the same manifest check but returns an int: 2 when the run should stop, 0 to
        /// continue. Equal versions fall through to 0. An older local build returns 0 when
        /// installation fails, while the rollback path returns 2 whatever the download result.
        /// </summary>
        public static int ApplicationMandatoryUpgradeRequest(IDatabaseVersionChecker databaseVersionChecker, ISqLiteDatabase sqLiteDatabase)
        {
            string messageResponse = "";

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    RestClient client = new RestClient();
                    HttpResponseMessage response = null;
                    try
                    {
                        response = client.Get(Config.UpdatesServerUrl, "").Result;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[UpdateHelper] ApplicationMandatoryUpgradeRequest exception: {ex.Message} {ex.StackTrace} ");
                    }

                    if (response == null)
                        throw new System.Net.WebException("The 'updates.json' file could not be downloaded or the HttpResponseMessage.Result couldn't be read.");

                    using (var responseStream = new StreamReader(response.Content.ReadAsStream()))
                    {
                        messageResponse = responseStream.ReadToEnd();
                    }
                    Updates update = JsonConvert.DeserializeObject<Updates>(messageResponse);

                    Console.WriteLine("[UpdateHelper] ApplicationMandatoryUpgradeRequest current service version: " + Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version);

                    Version localVersion = new Version(Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version);
                    
                    Version remoteVersion = new Version(update.release.service_version);

                    // Compare current version against release version listed on updates.json
                    int result = localVersion.CompareTo(remoteVersion);
                    string releaseVersion = update.release.service_version.Trim();

                    if (result < 0)  // Current version is older than the released version, download file and process it
                    {
                        return DownloadAndProcessUpgradeFile(client, releaseVersion, update.release.url, update.release.hashZ, update.release.hashS) ? 2 : 0;
                    }
                    else if (result > 0) // Current version is newer than the released version (e.g. Beta releases on updates.json), roll back DB to match the target version and upgrade release file
                    {
                        // Perform rollback to the latest rollback file matching the release 
                        databaseVersionChecker.PerformRollback(remoteVersion, sqLiteDatabase);

                        // Download the upgrade version and process it. The schema is rolled back already,
                        // so this run ends even when the download fails; a start migrates it up again.
                        DownloadAndProcessUpgradeFile(client, releaseVersion, update.release.url, update.release.hashZ, update.release.hashS);
                        return 2;
                    }

                    // If both versions are equal, just continue
                }
                catch (Exception ex)
                {
                    // Every failure is logged and leads to 0, so the normal flow goes on.
                    if (ex is Newtonsoft.Json.JsonException)
                        Console.WriteLine("[UpdateHelper] ApplicationMandatoryUpgradeRequest API Incorrect JSON error: " + ex.Message);
                    else if (ex is WebException)
                        Console.WriteLine("[UpdateHelper] ApplicationMandatoryUpgradeRequest API error: " + ex.Message);
                    else
                        Console.WriteLine("[UpdateHelper] ApplicationMandatoryUpgradeRequest API Unknown error: " + ex.Message + ex.StackTrace);
                }
            }
            else
            {
                Console.WriteLine("[UpdateHelper] ApplicationMandatoryUpgradeRequest: Auto-upgrading not supported on this OS version");
            }

            // Proceed with the normal application flow
            return 0;
        }

        /// <summary>
        /// True only when srv&lt;version&gt;\rcsService.exe already exists under the parent folder
        /// and its CRC-64, formatted like hashZ, equals hashS. A missing file or any mismatch
        /// forces a fresh download.
        /// </summary>
        private static bool NewVersionExist(string version, string hashS)
        {
            string currentAppPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "..");
            string currentSrvFile = Path.Combine(currentAppPath, "srv"+version, "rcsService.exe");

            if (File.Exists(currentSrvFile)) // Check if the  latest downloaded version still exist (previously downloaded but installation failed..)
            {
                Crc64 hash = new Crc64();
                hash.Append(File.ReadAllBytes(currentSrvFile));
                if (BitConverter.ToString(hash.GetCurrentHash()) == hashS)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Exceptions raised in the reuse branch aren't caught here and reach the calling request's
        /// handler.
        /// </summary>
        private static bool DownloadAndProcessUpgradeFile(RestClient client, string version, string url, string hashZ, string  hashS)
        {
            // Check if this version exists in the standard folder
            Console.WriteLine("[UpdateHelper] DownloadAndProcessUpgradeFile Service upgrade to version "+version);
            if (!NewVersionExist(version, hashS))
            {
                // When the download returns null, the null array is still handed to
                // ProcessUpgradeFile, whose catch turns any resulting exception into false.
                byte[] zipArchive = DownloadNewVersion(client, url);

                return ProcessUpgradeFile(zipArchive, hashZ, version);
            }
            else // upgrade the loader xml only 
            {
                string currentAppPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "..");
                var appStart = AppStartConfig.Load(Path.Combine(currentAppPath, "loader.xml"));
                // Only the loader's version is rewritten, to the same srv-prefixed name that
                // ProcessUpgradeFile uses.
                appStart.AppVersion = "srv" + version;
                appStart.Update();

                Console.WriteLine("[UpdateHelper] Service upgrade ok, terminating ");
                Program.ReturnValue = 2;
                return true;
            }
        }
    }
}
