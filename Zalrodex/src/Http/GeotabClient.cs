using System.Runtime.CompilerServices;
using Geotab.Checkmate;
using Geotab.Checkmate.ObjectModel.Tachograph.CompanyCards;
using Geotab.Checkmate.ObjectModel.Tachograph.Files;
using Geotab.Checkmate.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Zalrodex.Util;

namespace Zalrodex.Http
{
    /// <summary>
    /// One database's link to the fleet server named by MyServer. Every call logs in first when
    /// there is no session, and answers an Operation whose status is what the server's answer
    /// means (see StatusOf); nothing is thrown to the caller.
    /// </summary>
    public class GeotabClient
    {
        public struct DownloadResult
        {
            public bool DidDownload;
            /// <summary>Feed version to continue from; 0 when there is none.</summary>
            public long Version;
            /// <summary>Newest upload date among the files written.</summary>
            public DateTime LastDate;
        }

        private static readonly Dictionary<string, OPERATION_STATUS> ErrorStatus = new()
        {
            ["InvalidUserException"] = OPERATION_STATUS.WRONG_CREDENTIALS,
            ["InvalidSessionException"] = OPERATION_STATUS.SESSION_EXPIRED,
            ["NoFilesClearanceException"] = OPERATION_STATUS.NO_FILES_CREDENTIAL,
            ["NoCardsClearanceException"] = OPERATION_STATUS.NO_CARDS_CREDENTIAL,
            ["NoClearanceException"] = OPERATION_STATUS.UNAUTHORIZED,
            ["OverLimitException"] = OPERATION_STATUS.API_OVERLIMIT,
            ["UserArchivedException"] = OPERATION_STATUS.USER_ARCHIVED,
            ["UserSuspendedException"] = OPERATION_STATUS.USER_SUSPENDED,
            ["UserLockedOutException"] = OPERATION_STATUS.USER_LOCKOUT,
            ["TachographModuleInactiveException"] = OPERATION_STATUS.TACHO_MODULE_INACTIVE,
        };

        private readonly IConfig _config;
        private readonly string _name;
        private readonly Models.Database _database;
        private readonly object _loginLock = new();

        public API api;

        public GeotabClient(IConfig config, string name, Account account, Models.Database database)
        {
            _config = config;
            _name = name;
            _database = database;
            // A stored session is tried first; the server answers an expired one with SESSION_EXPIRED.
            api = new API(account.Username, account.Password, database.SessionId, database.Name, config.MyServer);
        }

        /// <summary>
        /// Authenticates; with checkClearances the answer is the clearance check's.
        /// </summary>
        public Operation Login(bool checkClearances)
        {
            try
            {
                lock (_loginLock) api.AuthenticateAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                return Failed("Login", e);
            }

            Console.WriteLine($"[{_name} Geotab] Logged in");
            return checkClearances ? CheckCredentials() : new Operation { Status = OPERATION_STATUS.OK };
        }

        /// <summary>
        /// OK only when the user has both the files and the cards clearance.
        /// </summary>
        public Operation CheckCredentials()
        {
            return Run("CheckCredentials", () => api.CallAsync<JToken>("CheckClearances").GetAwaiter().GetResult());
        }

        /// <summary>
        /// Takes the company's file format into settings, then writes the files after version (or,
        /// without a version, after since) into the database folder's driver/vehicle subfolders
        /// (one "downloads" subfolder with DownloadFolderNoDrvVehSplit). Response is a DownloadResult.
        /// </summary>
        public Operation DownloadTachographFiles(long? version, DateTime since, ref DtcoCompanySettings settings, CancellationToken ct)
        {
            try
            {
                var dir = Parser.FilePathClean(_config.DownloadDir + Path.DirectorySeparatorChar + DatabaseHelper.GetValidDatabaseName(_database.Name), true);
                Directory.CreateDirectory(dir);
                if (new DriveInfo(dir).AvailableFreeSpace < (long)_config.DownloadSize * 1024 * 1024)
                {
                    Console.WriteLine($"[{_name} Geotab] Download: less than {_config.DownloadSize} MB free in {dir}");
                    return new Operation { Status = OPERATION_STATUS.NOT_ENOUGH_DISK_SPACE };
                }

                EnsureSession();
                var company = api.CallAsync<JObject>("GetDtcoCompanySettings").GetAwaiter().GetResult()!;
                settings.TachographFileFormat = (double)company["tachographFileFormat"]!;
                var feed = api.CallAsync<JObject>("GetTachographFiles", new { fromVersion = version, fromDate = since }).GetAwaiter().GetResult()!;

                var result = new DownloadResult { Version = (long)feed["toVersion"]!, LastDate = since };
                var written = version ?? 0;
                foreach (var file in feed["data"]!.ToObject<List<TachographDataFile>>()!)
                {
                    // A stop keeps what was written: the next pass continues after the last file.
                    if (ct.IsCancellationRequested)
                    {
                        result.Version = written;
                        break;
                    }

                    var folder = Path.Combine(dir, _config.DownloadFolderNoDrvVehSplit ? "downloads" : file.Kind == "driver" ? "driver" : "vehicle");
                    Directory.CreateDirectory(folder);
                    var fileName = DatabaseHelper.GetTachoFileName(file, (int)settings.TachographFileFormat);
                    Parser.ByteArrayToFile(Path.Combine(folder, fileName), file.Binary ?? []);
                    Console.WriteLine($"[{_name} Geotab] Downloaded {fileName}");
                    written = file.Version;
                    result.DidDownload = true;
                    if (file.UploadDateTime > result.LastDate) result.LastDate = file.UploadDateTime;
                }

                return new Operation { Response = result, Status = OPERATION_STATUS.OK };
            }
            catch (Exception e)
            {
                return Failed("DownloadTachographFiles", e);
            }
        }

        /// <summary>
        /// Sends one file. Accepted: the local file is removed. Rejected by the server: it goes to
        /// invalidFolder (dropped when a file of that name is already there). Any other error leaves
        /// it for the next pass. Response is the UPLOAD_FILE_STATUS.
        /// </summary>
        public Operation UploadFile(FileInfo file, string invalidFolder)
        {
            try
            {
                EnsureSession();
                api.CallAsync<JToken>("UploadTachographFile", new { fileName = file.Name, binary = File.ReadAllBytes(file.FullName) }).GetAwaiter().GetResult();
                file.Delete();
                Console.WriteLine($"[{_name} Geotab] Uploaded {file.Name}");
                return new Operation { Response = UPLOAD_FILE_STATUS.Ok, Status = OPERATION_STATUS.OK };
            }
            catch (WebServerInvokerJsonException e) when (e.InnerError?.GetValueOrDefault("name") == "InvalidTachographFileException")
            {
                Console.WriteLine($"[{_name} Geotab] Server rejected {file.Name}: {e.Message}");
                var target = Path.Combine(invalidFolder, file.Name);
                if (File.Exists(target)) file.Delete();
                else file.MoveTo(target);
                return new Operation { Response = UPLOAD_FILE_STATUS.Invalid, Status = OPERATION_STATUS.OK };
            }
            catch (Exception e)
            {
                var failed = Failed("UploadFile " + file.Name, e);
                failed.Response = UPLOAD_FILE_STATUS.Error;
                return failed;
            }
        }

        /// <summary>
        /// message is (type, meta) or (type, meta, KeyValuePair). Response is the server's answer as
        /// JSON (for READ_JOB, the JobsResponse).
        /// </summary>
        public Operation SendRcsMessage(object message)
        {
            return Run("SendRcsMessage", () => api.CallAsync<JToken>("SendRcsMessage", new { message = Wire(message) }).GetAwaiter().GetResult()?.ToString(Formatting.None));
        }

        public Operation SendRcsMessages(object[] messages)
        {
            return Run("SendRcsMessages", () => api.CallAsync<JToken>("SendRcsMessages", new { messages = messages.Select(Wire).ToList() }).GetAwaiter().GetResult()?.ToString(Formatting.None));
        }

        /// <summary>
        /// The server's record of the company card, or null when it has none or cannot be asked.
        /// </summary>
        public async Task<TachographCompanyCard?> GetCard(byte[] extendedSerialNumber)
        {
            try
            {
                EnsureSession();
                return await api.CallAsync<TachographCompanyCard>("GetCompanyCard", new { icc = Convert.ToHexString(extendedSerialNumber).ToLower() });
            }
            catch (Exception e)
            {
                Failed("GetCard", e);
                return null;
            }
        }

        /// <summary>
        /// Drops the session; the next call logs in again.
        /// </summary>
        public void Disconnect()
        {
            api.SessionId = "";
        }

        private static object Wire(object message)
        {
            var tuple = (ITuple)message;
            return new { type = tuple[0], meta = tuple[1], payload = tuple.Length > 2 ? tuple[2] : null };
        }

        private void EnsureSession()
        {
            lock (_loginLock)
            {
                if (string.IsNullOrEmpty(api.SessionId))
                    api.AuthenticateAsync().GetAwaiter().GetResult();
            }
        }

        private Operation Run(string what, Func<object?> call)
        {
            try
            {
                EnsureSession();
                return new Operation { Response = call(), Status = OPERATION_STATUS.OK };
            }
            catch (Exception e)
            {
                return Failed(what, e);
            }
        }

        private Operation Failed(string what, Exception e)
        {
            var status = StatusOf(e);
            Console.WriteLine($"[{_name} Geotab] {what} {status}: {e.Message}");
            return new Operation { Status = status };
        }

        /// <summary>
        /// A named server error maps by ErrorStatus; no answer at all (refused, timed out, HTTP
        /// failure status) is HTTP_ERROR; anything else UNKNOWN_ERROR.
        /// </summary>
        private static OPERATION_STATUS StatusOf(Exception e)
        {
            return e switch
            {
                WebServerInvokerJsonException j => ErrorStatus.GetValueOrDefault(j.InnerError?.GetValueOrDefault("name") ?? "", OPERATION_STATUS.UNKNOWN_ERROR),
                HttpRequestException or TaskCanceledException => OPERATION_STATUS.HTTP_ERROR,
                _ => OPERATION_STATUS.UNKNOWN_ERROR
            };
        }
    }
}
