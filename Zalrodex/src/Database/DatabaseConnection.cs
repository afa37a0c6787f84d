/*
 * Keeps one tachograph database connected to a Geotab server and runs its background work:
 * uploading local tachograph files, downloading new ones, checking credentials, reading remote
 * card jobs and sending their replies. Start launches a manager thread, which starts five
 * background workers that share one cancellation token and then waits for all of them to signal
 * that they have ended. The workers share the mutable CurrentDatabase, CurrentGeotabClient and
 * role flags. Every server result goes through AnalyzeOperationResponse, which maps it to a
 * database status and error key, copies them into the matching database entry of the shared config
 * and raises a change event. Stop or Reconnect cancels the token, which ends every worker loop.
 */
using System.Security;
using Zalrodex.Http;
using Zalrodex.Interfaces;
using Zalrodex.Log;
using Zalrodex.Models;
using Zalrodex.Readers;
using Zalrodex.Util;
using Newtonsoft.Json;

namespace Zalrodex.Database
{
    /// <summary>
    /// Its public fields are read and written by the worker threads, and the instance itself is
    /// handed to each card reader's ProcessJob, so other code sees the same live state.
    /// </summary>
    public class DatabaseConnection : IDatabaseConnection
    {
        private readonly IConfig _config;

        /// <summary>
        /// Ids of card jobs already taken from the server, so a job returned again by a later poll
        /// is not run twice. Only the newest 1000 ids are kept.
        /// </summary>
        private Queue<string> _lastJobs = new Queue<string>();
        /// <summary>
        /// Ids of command jobs already handled; only the newest 10 are kept, so an older id that
        /// shows up again is handled again.
        /// </summary>
        private Queue<string> _lastCmdJobs = new Queue<string>();

        public Account CurrentAccount;
        public Models.Database CurrentDatabase;
        public string Name;
        public string Key;

        /// <summary>
        /// ChangeStatus can replace this with a new client; workers read the field on each pass, so
        /// they pick up the replacement on their next call.
        /// </summary>
        public GeotabClient CurrentGeotabClient;
        public string AccountKey;

        /// <summary>
        /// Manager thread made by Start; it runs DatabaseConnectionThread, which owns the five
        /// worker threads.
        /// </summary>
        private Thread? _tConnectionManager;
        /// <summary>
        /// One source per Start; its token is passed to the manager and to every worker, and
        /// cancelling it ends all of them.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Files that fail the upload checks are moved here, under DownloadDir/invalid/&lt;cleaned
        /// database name&gt;.
        /// </summary>
        private readonly string _invalidUploadFolder = string.Empty;
        
        public event EventHandler<DATABASE_EVENT>? DatabaseChangeEvent;

        /// <summary>
        /// Value of Parser.time() at the last API over-limit result. Upload and download are
        /// skipped until 900 units of that clock have passed since then. It starts at zero, so the
        /// pause only applies after an over-limit result.
        /// </summary>
        private uint _lastApiOverLimitError;
        /// <summary>
        /// Value of Parser.time() when the last new card or command job arrived; it chooses between
        /// the idle and the in-use poll interval in ReadRcsMessagesTask.
        /// </summary>
        private uint _lastJobRequest;
        /// <summary>
        /// One event per worker, in this order: upload, download, ping, read jobs, send replies.
        /// Each worker sets its own event when its loop ends, and the manager thread waits for all
        /// five.
        /// </summary>
        private WaitHandle[] _waitHandles = {new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false)};

        /// <summary>
        /// Starts false, so upload and download do nothing until AnalyzeOperationResponse sets it
        /// from a successful or credential-check result.
        /// </summary>
        private bool _isFilesRolePresent;

        /// <summary>
        /// Builds the downloader name from the key, creates the download and invalid folders if
        /// they are missing, and makes the first Geotab client. No network call is made here;
        /// Authenticate and Start do that.
        /// </summary>
        public DatabaseConnection(IConfig config, Account account, Models.Database database, string key, string accountKey, EventHandler<DATABASE_EVENT> databaseChangeEvent)
        {
            _config = config;
            CurrentAccount = account;
            CurrentDatabase = database;
            AccountKey = accountKey;
            Name = DownloaderName(key);
            Key = key;
            
            DatabaseChangeEvent = databaseChangeEvent;
            
            // The download folder and the invalid folder below use the cleaned database name.
            var dir = Parser.FilePathClean(_config.DownloadDir + Path.DirectorySeparatorChar + DatabaseHelper.GetValidDatabaseName(database.Name) + Path.DirectorySeparatorChar, true);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                Console.WriteLine("[" + Name + "] New download folder: " + dir);
            }

            // Built with Path.Combine from the same cleaned database name as the download folder
            // above, so every database has its own invalid folder.
            _invalidUploadFolder = Path.Combine(_config.DownloadDir, "invalid", DatabaseHelper.GetValidDatabaseName(CurrentDatabase.Name));

            if (!Directory.Exists(_invalidUploadFolder))
            {
                Directory.CreateDirectory(_invalidUploadFolder);
                Console.WriteLine("[" + Name + "] New invalid folder: " + _invalidUploadFolder);
            }

            // The client gets the same name, account and database objects, so changes the client
            // makes to CurrentDatabase are seen here.
            CurrentGeotabClient = new GeotabClient(_config, Name, CurrentAccount, CurrentDatabase);
        }
        
        /// <summary>
        /// Sets the first status of the database before Start, going through
        /// AnalyzeOperationResponse so that the config copy and listeners are updated. Exceptions
        /// are only logged and leave the status unchanged.
        /// </summary>
        public void Authenticate()
        {
            try
            {
                // A disabled or errored database is not contacted; listeners are only told of its
                // current status.
                if (CurrentDatabase.Status == DATABASE_STATUS.disabled || CurrentDatabase.Status == DATABASE_STATUS.error)
                {
                    NotifyChange(DATABASE_EVENT.STATUS_CHANGED);
                    return;
                }

                // A stored session id means an earlier login; it is reused instead of logging in
                // again.
                if (CurrentDatabase.SessionId != "")
                {
                    // For a non-partner account, the stored session is checked with the server,
                    // and the result is treated as a credential check.
                    if (!CurrentAccount.IsPartner)
                    {
                        CurrentDatabase.Status = DATABASE_STATUS.connecting;
                        var result = CurrentGeotabClient.CheckCredentials();
                        AnalyzeOperationResponse(result.Status, true);
                        return;
                    }

                    // A partner account with a stored session is taken as connected without any
                    // server call.
                    AnalyzeOperationResponse(OPERATION_STATUS.OK);
                    return;
                }
                
                // With no session id, a full login is done; its result is also treated as a
                // credential check, so role flags can be set to present.
                var loginResult = CurrentGeotabClient.Login(true);
                AnalyzeOperationResponse(loginResult.Status, true);
            }
            catch (Exception e)
            {
                Console.WriteLine($@"[{Name}] Authenticate start exception: {e.Message} {e.StackTrace}");
            }
        }

        /// <summary>
        /// Can be called again after Stop: a new token source is made and the five worker events
        /// are reset, so the new manager thread does not return at once from its WaitAll.
        /// </summary>
        public void Start()
        {
            _cts = new CancellationTokenSource();
            // The workers of an earlier Start set these when they ended.
            foreach (ManualResetEvent handle in _waitHandles)
                handle.Reset();
            
            // Background thread, so it does not keep the process alive on exit.
            _tConnectionManager = new Thread(DatabaseConnectionThread);
            _tConnectionManager.IsBackground = true;
            _tConnectionManager.Start(_cts.Token);
        }
        
        /// <summary>
        /// The sender is always null; listeners tell databases apart only by the handler they
        /// registered.
        /// </summary>
        private void NotifyChange(DATABASE_EVENT newEvent)
        {
            DatabaseChangeEvent?.Invoke(null, newEvent);
        }

        private string DownloaderName(string name)
        {
            return "DOWNLOADER_" + name;
        }

        /// <summary>
        /// Asks the client for tachograph files newer than the given version and the database's
        /// DownloadFilesSince date. On success it returns the client's DownloadResult. On any
        /// failure it returns DidDownload false with the version it was given, or 0 for null, and
        /// DownloadTask then turns 0 back into null.
        /// </summary>
        private GeotabClient.DownloadResult FileRequest(long? version, CancellationToken ct)
        {
            try
            {
                // Copied into a local because the client can change the settings through the ref
                // parameter; the copy is then compared with the stored value.
                var dtcoSettings = CurrentDatabase.DtcoCompanySettings;
                var fileResult = CurrentGeotabClient.DownloadTachographFiles(version, CurrentDatabase.DownloadFilesSince, ref dtcoSettings, ct);
                if (CurrentDatabase.DtcoCompanySettings.TachographFileFormat != dtcoSettings.TachographFileFormat)
                {
                    CurrentDatabase.DtcoCompanySettings = dtcoSettings;
                    // A changed tachograph file format is written back to the account's config
                    // entry, and listeners get CONFIG_CHANGED.
                    _config.TryAccountsOperation("update", AccountKey, CurrentDatabase, CurrentDatabase.Name, _config.Accounts[AccountKey].Databases[CurrentDatabase.Name]);
                    NotifyChange(DATABASE_EVENT.CONFIG_CHANGED);
                }

                if (fileResult.Status != OPERATION_STATUS.OK)
                {
                    // Over-limit only records the time, which pauses download and upload; an
                    // unknown error changes nothing; any other failure updates the status through
                    // AnalyzeOperationResponse.
                    if (fileResult.Status == OPERATION_STATUS.API_OVERLIMIT)
                        _lastApiOverLimitError = Parser.time();
                    else if (fileResult.Status != OPERATION_STATUS.UNKNOWN_ERROR)
                        AnalyzeOperationResponse(fileResult.Status);
                    return new GeotabClient.DownloadResult {DidDownload = false, Version = version ?? 0 };
                }
                else
                {
                    // Test if we're back on connected
                    if (CurrentDatabase.Status == DATABASE_STATUS.connectedWithWarnings)
                        AnalyzeOperationResponse(fileResult.Status);
                }

                // On OK the response object is expected to be a DownloadResult; another type makes
                // the cast throw, and the general catch below returns a no-download result.
                return (GeotabClient.DownloadResult)fileResult.Response;
            }
            catch (HttpRequestException hEx)
            {
                Console.WriteLine($"[{Name}] fileRequest HttpRequestException error: {hEx.Message} {hEx.StackTrace}");
                return new GeotabClient.DownloadResult {DidDownload = false, Version = version ?? 0 };
            }
            catch (AggregateException aEx) 
            {
                // HTTP inner exceptions are marked handled; one with no status code also sets the
                // status to unknown. Any other inner exception makes Handle throw a new
                // AggregateException, which leaves this method and is logged by the catch in
                // DownloadTask.
                aEx.Handle((ex) =>
                {
                    if (ex is not HttpRequestException r) return ex is HttpRequestException;
                    if (r.StatusCode == null)
                    {
                        CurrentDatabase.Status = DATABASE_STATUS.unknown;
                        Console.WriteLine("[" + Name + "] fileRequest HttpRequestException error: " +
                                          ex.Message);
                        return true;
                    }

                    return ex is HttpRequestException;
                });
                return new GeotabClient.DownloadResult {DidDownload = false, Version = version ?? 0 };
            }
            catch (Exception ex) 
            {
                Console.WriteLine("[" + Name + "] fileRequest Unknown error: " + ex.Message);
                return new GeotabClient.DownloadResult {DidDownload = false, Version = version ?? 0 };
            }
        }
        
        /// <summary>
        /// Uploads from this database's download folder and returns true only if at least one file
        /// was accepted. Access errors are logged and give false.
        /// </summary>
        private bool UploadFiles(CancellationToken ct)
        {
            try
            {
                var dir = _config.DownloadDir + Path.DirectorySeparatorChar +
                          DatabaseHelper.GetValidDatabaseName(CurrentDatabase.Name);
                // The invalid folder is made again if it was removed while running, because
                // UploadDirectory moves files into it.
                if (!Directory.Exists(_invalidUploadFolder))
                {
                    Directory.CreateDirectory(_invalidUploadFolder);
                    Console.WriteLine("[" + Name + "] Invalid - new folder: " + _invalidUploadFolder);
                }

                // An HttpRequestException that UploadDirectory rethrows is caught by the general
                // catch below and gives false.
                return UploadDirectory(Parser.FilePathClean(dir, true), ct);
            }
            catch (IOException ioEx)
            {
                Console.WriteLine("[" + Name + "] uploadFiles Error trying to access a directory: " + ioEx.Message);
                return false;
            }
            catch (AggregateException aEx) 
            {
                aEx.Handle((ex) =>
                {
                    if (ex is not HttpRequestException r) return ex is HttpRequestException;
                    if (r.StatusCode == null)
                    {
                        CurrentDatabase.Status = DATABASE_STATUS.unknown;
                        Console.WriteLine("[" + Name + "] uploadFiles HttpRequestException error: " + ex.Message);
                        return true;
                    }

                    return ex is HttpRequestException;
                });
                return false;
            }
            catch (Exception exception)
            {
                Console.WriteLine($@"[{Name}] UploadFiles Unknown error: {exception.Message} {exception.StackTrace}");
                return false;
            }
        }
        
        /// <summary>
        /// Only the first byte is compared against two values, so an empty file is no tachograph
        /// file. A file shorter than four bytes leaves the rest of the buffer zeroed.
        /// </summary>
        public static bool IsTachoFile(string inputFileName)
        {
            FileStream stream = new FileStream (inputFileName, FileMode.Open, FileAccess.Read);
            byte[] pattern = new byte[4];
            var read = stream.Read(pattern, 0, 4);
            stream.Close();

            return read > 0 && (pattern[0] == 0 || pattern[0] == 0x76);
        }
        
        /// <summary>
        /// Names with either of the two marker strings below, or with no extension, are not
        /// uploaded. For example, a name containing "_toBig" fails even if the file has an
        /// extension.
        /// </summary>
        public static bool IsValidFile(string inputFileName)
        {
            if (inputFileName.Contains("_invalid")) return false;
            if (inputFileName.Contains("_toBig")) return false;
            if (!Path.HasExtension(inputFileName)) return false;
            
            return true;
        }
        
        /// <summary>
        /// Only names of at most 63 characters pass; a 64-character name goes to the invalid
        /// folder.
        /// </summary>
        public static bool IsValidFileName(string inputFileName)
        {
            return (inputFileName.Length < 64);
        }

        /// <summary>
        /// Handles at most the 20 most recently written files per call; older ones wait for later
        /// passes. Files that pass all checks are uploaded, and the rest are moved to the invalid
        /// folder or deleted. The upload results are then folded into the status and into the
        /// return value.
        /// </summary>
        private bool UploadDirectory(string dir, CancellationToken ct)
        {
            bool someFilesSent = false;
            
            try
            {
                if (!Directory.Exists(dir)) return false;
                
                var di = new DirectoryInfo(dir);                
                var files = di.GetFiles("*");

                if (files.Length != 0)
                {
                    // Sorted newest first and cut into groups of 20; only the first group is kept.
                    // Twelve files give one group of 12, and 45 files give a first group of 20.
                    files = files.OrderByDescending(file => file.LastWriteTime).Chunk(20).ToList()[0];

                    // Entry i holds the upload result for files[i], or null for a rejected file or
                    // one not reached.
                    var filePostResult = new Operation?[files.Length];
                    for (var i = 0; i < files.Length; i++)
                    {
                        // On cancellation the rest of the entries stay null, and the result loop
                        // below skips them.
                        if (ct.IsCancellationRequested)
                        {
                            Console.WriteLine($"[{Name}] Token cancellation: Stop UploadDirectory");
                            break;
                        }
                        
                        // The name check runs first, so IsTachoFile only opens files whose names
                        // pass it; the length check comes last.
                        if (IsValidFile(files[i].Name) && IsTachoFile(files[i].FullName) && IsValidFileName(files[i].Name))
                        {
                            Console.WriteLine("[" + Name + "] Uploading " + files[i].FullName);
                            filePostResult[i] = CurrentGeotabClient.UploadFile(files[i], _invalidUploadFolder);
                        }
                        else
                        {
                            // A rejected file is moved only if the invalid folder has no file of
                            // that name; otherwise the local copy is deleted, so the same name
                            // never builds up twice.
                            if (!File.Exists(Path.Combine(_invalidUploadFolder, files[i].Name)))
                                File.Move(files[i].FullName, Path.Combine(_invalidUploadFolder, files[i].Name));
                            else
                            {
                                // The read-only flag is cleared first so that Delete can remove
                                // the file.
                                var att = File.GetAttributes(files[i].FullName);
                                if ((att & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    Console.WriteLine("Readonly mode " + files[i].Name);
                                    File.SetAttributes(files[i].FullName, att & ~FileAttributes.ReadOnly);
                                }

                                files[i].Delete();   
                            }
                            
                            filePostResult[i] = null;
                        }
                    }
                    
                    // Always true once files is not empty, since the array has one entry per file.
                    if (filePostResult.Length != 0)
                    {
                        // Any accepted upload makes the return value true. Over-limit records its
                        // time and starts the pause, an unknown error is ignored, and any other
                        // failure goes to AnalyzeOperationResponse.
                        Array.ForEach(filePostResult, result =>
                        {
                            if (result is not null)
                            {
                                // An OK status with a null response is not counted as sent.
                                if (result.Value.Response != null && result.Value.Status == OPERATION_STATUS.OK)
                                {
                                    // Test we're back on connected
                                    if (CurrentDatabase.Status == DATABASE_STATUS.connectedWithWarnings)
                                        AnalyzeOperationResponse(result.Value.Status);
                                    someFilesSent = true;
                                }
                                else if (result.Value.Status == OPERATION_STATUS.API_OVERLIMIT)
                                {
                                    _lastApiOverLimitError = Parser.time();
                                }
                                else if (result.Value.Status != OPERATION_STATUS.OK && result.Value.Status != OPERATION_STATUS.UNKNOWN_ERROR)
                                {
                                    AnalyzeOperationResponse(result.Value.Status);
                                }
                            }
                        });
                    }
                }
            }
            catch (DirectoryNotFoundException dNfEx)
            {
                Console.WriteLine("[" + Name + "] Upload fail: " + dNfEx.Message);
            }
            catch (IOException ioEx)
            {
                Console.WriteLine("[" + Name + "] Upload fail: " + ioEx.Message);
            }
            catch (SecurityException sEx)
            {
                Console.WriteLine("[" + Name + "] Upload fail: " + sEx.Message);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                Console.WriteLine("[" + Name + "] Upload fail: " + uaEx.Message);
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine("[" + Name + " Geotab] uploadDirectory HttpRequestException error: " + e.Message);
                // Logged with the database name and then passed on to UploadFiles.
                throw;
            }
            return someFilesSent;
        }

        /// <summary>
        /// Turns one server result into a database status, an error key and the two role flags,
        /// then copies status, error and session id into the account's config entry when
        /// updateMaster is set and the entry exists. Credential-check callers pass
        /// isFromCheckCredentials, which lets a missing-role result mark the other role as present.
        /// Every call ends with NEW_OPERATION.
        /// </summary>
        public void AnalyzeOperationResponse(OPERATION_STATUS response, bool isFromCheckCredentials = false, bool updateMaster = true)
        {
            switch (response)
            {
                case OPERATION_STATUS.OK:
                    CurrentDatabase.Status = DATABASE_STATUS.connected;
                    CurrentDatabase.SessionId = CurrentGeotabClient.api.SessionId;
                    CurrentDatabase.Error = "";
                    _isFilesRolePresent = true;
                    CurrentDatabase.IsManageCardsRolePresent = true;
                    break;
                // Missing files role only gives a warning, unless a non-check result arrives while
                // the cards role is already known to be missing. For example, NO_CARDS_CREDENTIAL
                // followed by NO_FILES_CREDENTIAL from a download gives error
                // "errors.missing_card_role".
                case OPERATION_STATUS.NO_FILES_CREDENTIAL:
                    CurrentDatabase.Status = DATABASE_STATUS.connectedWithWarnings;
                    CurrentDatabase.Error = "warnings.missing_files_role";
                    _isFilesRolePresent = false;

                    // A credential check that reports only the files role as missing shows the
                    // cards role is there.
                    if (isFromCheckCredentials)
                        CurrentDatabase.IsManageCardsRolePresent = true;
                    else if (!CurrentDatabase.IsManageCardsRolePresent)
                    {
                        CurrentDatabase.Status = DATABASE_STATUS.error;
                        CurrentDatabase.Error = "errors.missing_card_role";
                    }
                    break;
                // Mirror of the case above: a warning, or an error when the files role is already
                // known to be missing and the result is not from a credential check.
                case OPERATION_STATUS.NO_CARDS_CREDENTIAL:
                    CurrentDatabase.Status = DATABASE_STATUS.connectedWithWarnings;
                    CurrentDatabase.Error = "errors.missing_card_role";
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    
                    if (isFromCheckCredentials)
                        _isFilesRolePresent = true;
                    else if (!_isFilesRolePresent)
                        CurrentDatabase.Status = DATABASE_STATUS.error;
                    break;
                case OPERATION_STATUS.UNAUTHORIZED:
                    CurrentDatabase.Status = DATABASE_STATUS.error;
                    CurrentDatabase.Error = "errors.missing_card_role";
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                case OPERATION_STATUS.WRONG_CREDENTIALS:
                    CurrentDatabase.Status = DATABASE_STATUS.error;
                    if (CurrentAccount.IsPartner)
                    {
                        CurrentDatabase.Error = "errors.reseller_access_error";
                    }
                    else
                    {
                        CurrentDatabase.Error = "errors.auth_error";
                    }                    
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                case OPERATION_STATUS.INVALID_SERVER_VERSION:
                    CurrentDatabase.Status = DATABASE_STATUS.error;
                    CurrentDatabase.Error = "errors.invalid_server_version";
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                // ChangeStatus makes a new client, logs in and runs this method again with the
                // login result. After that this call continues, updates the config again and
                // raises a second NEW_OPERATION.
                case OPERATION_STATUS.SESSION_EXPIRED:
                    ChangeStatus(DATABASE_STATUS.connecting);
                    break;
                case OPERATION_STATUS.USER_ARCHIVED:
                    CurrentDatabase.Status = DATABASE_STATUS.error;
                    CurrentDatabase.Error = "errors.user_archived";
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                case OPERATION_STATUS.USER_LOCKOUT:
                    CurrentDatabase.Status = DATABASE_STATUS.error;
                    CurrentDatabase.Error = "errors.user_lockout";
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                case OPERATION_STATUS.USER_SUSPENDED:
                    CurrentDatabase.Status = DATABASE_STATUS.error;
                    CurrentDatabase.Error = "errors.user_suspended";
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                case OPERATION_STATUS.TACHO_MODULE_INACTIVE:
                     CurrentDatabase.Status = DATABASE_STATUS.error;
                    CurrentDatabase.Error = "errors.tacho_inactive";
                    _isFilesRolePresent = false;
                    CurrentDatabase.IsManageCardsRolePresent = false;
                    break;
                // Connection problems keep the database usable, with a warning; only a
                // credential-check caller also sets both roles to present.
                case OPERATION_STATUS.HTTP_ERROR:
                    CurrentDatabase.Status = DATABASE_STATUS.connectedWithWarnings;
                    CurrentDatabase.Error = "warnings.connection_issues";
                    // Do not change _isFilesRolePresent
                    if (isFromCheckCredentials)
                    {
                        _isFilesRolePresent = true;
                        CurrentDatabase.IsManageCardsRolePresent = true;
                    }
                    break;
                // Only a credential check turns an unknown result into an error; from other
                // callers the status is kept and the stack trace is logged.
                case OPERATION_STATUS.UNKNOWN_ERROR:
                default:
                    if (isFromCheckCredentials)
                    {
                        CurrentDatabase.Status = DATABASE_STATUS.error;
                        CurrentDatabase.Error = "errors.contact_support";
                        _isFilesRolePresent = false;
                        CurrentDatabase.IsManageCardsRolePresent = false;
                        Console.WriteLine(Name + " AnalyzeOperationResponse fromCheckCredentials UNKNOWN ERROR: " + Environment.StackTrace);
                    }
                    else
                    {                        
                        Console.WriteLine(Name + " AnalyzeOperationResponse UNKNOWN ERROR: " + Environment.StackTrace);
                    }                    
                    break;
            }

            // Checks both keys first, so a database removed from the config only updates its local
            // state.
            if (updateMaster && _config.Accounts.ContainsKey(AccountKey) && _config.Accounts[AccountKey].Databases.ContainsKey(CurrentDatabase.Name))
            {
                var newDb = _config.Accounts[AccountKey].Databases[CurrentDatabase.Name];
                newDb.Status = CurrentDatabase.Status;
                newDb.Error = CurrentDatabase.Error;
                newDb.SessionId = CurrentGeotabClient.api.SessionId;
                _config.TryAccountsOperation("update", AccountKey, newDb, newDb.Name, _config.Accounts[AccountKey].Databases[CurrentDatabase.Name]);
            }
            // Raised even when updateMaster is false or the config entry is missing.
            NotifyChange(DATABASE_EVENT.NEW_OPERATION);
        }
        
        /// <summary>
        /// Upload worker. While the database is neither disabled nor errored, it syncs the session
        /// id, uploads when the files role is present and no over-limit pause is running, and then
        /// waits. The wait is the fast interval after a pass that sent files and the upload
        /// interval otherwise. When stopped it sets event 0.
        /// </summary>
        private void UploadTask(object? state) // CancellationToken object
        {
            if (state is not CancellationToken ct) return;
            
            var uploadFilesSent = false;
            while (!ct.IsCancellationRequested)
            {
                // An inner loop for active states; when the status becomes disabled or error, the
                // outer loop keeps polling at the upload interval until the status changes or the
                // token is cancelled.
                while (!ct.IsCancellationRequested && (CurrentDatabase.Status != DATABASE_STATUS.disabled && CurrentDatabase.Status != DATABASE_STATUS.error))
                {
                    try
                    {
                        // The client may have renewed its session; the new id is copied into the
                        // database and saved to config so it survives a restart.
                        if (CurrentGeotabClient.api.SessionId != CurrentDatabase.SessionId)
                        {
                            CurrentDatabase.SessionId = CurrentGeotabClient.api.SessionId;
                            _config.TryAccountsOperation("update", AccountKey, CurrentDatabase, CurrentDatabase.Name,
                                CurrentDatabase);
                        }

                        // The status is checked again, because only connected states may upload.
                        if (_isFilesRolePresent && _lastApiOverLimitError + 900 < Parser.time())
                        {
                            if (CurrentDatabase.Status == DATABASE_STATUS.connected ||
                                CurrentDatabase.Status == DATABASE_STATUS.connectedWithWarnings)
                            {
                                if (UploadFiles(ct)) uploadFilesSent = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[" + Name + "] FAILED to upload files" + e.Message + e.StackTrace);
                    }

                    // Intervals are in seconds and are multiplied by 1000 because WaitOne takes
                    // milliseconds. Waiting on the token's handle lets cancellation end the wait
                    // early.
                    if (uploadFilesSent)
                    {
                        ct.WaitHandle.WaitOne(_config.IntervalFastDBConnection * 1000);
                        uploadFilesSent = false;
                    }
                    else
                        ct.WaitHandle.WaitOne(_config.IntervalUpload * 1000);
                }
                
                // Reached only while disabled or errored.
                ct.WaitHandle.WaitOne(_config.IntervalUpload * 1000);
            }
            ((ManualResetEvent)_waitHandles[0]).Set();
        }
        
        /// <summary>
        /// Download worker, built like UploadTask but gated by DownloadFiles as well. It moves the
        /// stored version and since-date forward after each successful download, saves them to
        /// config, and sets event 1 when stopped.
        /// </summary>
        private void DownloadTask(object? state) // CancellationToken object
        {
            if (state is not CancellationToken ct) return;

            var downloadFilesSent = false;
            while (!ct.IsCancellationRequested)
            {
                while (!ct.IsCancellationRequested && (CurrentDatabase.Status != DATABASE_STATUS.disabled && CurrentDatabase.Status != DATABASE_STATUS.error))
                {
                    try
                    {
                        // All three must hold: downloads enabled for this database, files role
                        // present, and no over-limit pause running.
                        if (CurrentDatabase.DownloadFiles && _isFilesRolePresent && _lastApiOverLimitError + 900 < Parser.time())
                        {
                            if (CurrentDatabase.Status == DATABASE_STATUS.connected ||
                                CurrentDatabase.Status == DATABASE_STATUS.connectedWithWarnings)
                            {
                                if (CurrentGeotabClient.api.SessionId != CurrentDatabase.SessionId)
                                {
                                    CurrentDatabase.SessionId = CurrentGeotabClient.api.SessionId;
                                    _config.TryAccountsOperation("update", AccountKey, CurrentDatabase, CurrentDatabase.Name,
                                        CurrentDatabase);
                                }

                                // Starts from the last stored version, or with none after
                                // UpdateDatabase cleared it.
                                var fileRequestResult =
                                    FileRequest(CurrentDatabase.DownloadFilesFromVersion, ct);

                                // 0, the value FileRequest returns for a null version, is stored
                                // as null, so a failed first request keeps asking without a
                                // version.
                                CurrentDatabase.DownloadFilesFromVersion = fileRequestResult.Version == 0
                                    ? null
                                    : fileRequestResult.Version;

                                if (fileRequestResult.DidDownload)
                                {
                                    // Compares calendar dates only: a LastDate later on the same
                                    // day as the stored since-date does not fire DOWNLOADED_FILES,
                                    // while one on a later day does.
                                    var sinceHasChanged =
                                        CurrentDatabase.DownloadFilesSince.Date < fileRequestResult.LastDate.Date;
                                    downloadFilesSent = true;
                                    CurrentDatabase.DownloadFilesSince = fileRequestResult.LastDate;
                                    
                                    // The config entry is updated from CurrentDatabase so that the
                                    // next run resumes from the same version and date.
                                    if (_config.Accounts.ContainsKey(AccountKey) && _config.Accounts[AccountKey].Databases.ContainsKey(CurrentDatabase.Name))
                                    {
                                        var newDb = _config.Accounts[AccountKey].Databases[CurrentDatabase.Name];
                                        newDb.DownloadFilesSince = CurrentDatabase.DownloadFilesSince;
                                        newDb.DownloadFilesFromVersion = CurrentDatabase.DownloadFilesFromVersion;
                                        _config.TryAccountsOperation("update", AccountKey, newDb, newDb.Name,
                                            _config.Accounts[AccountKey].Databases[CurrentDatabase.Name]);
                                    }

                                    if (sinceHasChanged)
                                    {
                                        NotifyChange(DATABASE_EVENT.DOWNLOADED_FILES);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[" + Name + "] FAILED to download files" + e.Message + e.StackTrace);
                    }

                    if (downloadFilesSent)
                    {
                        ct.WaitHandle.WaitOne(_config.IntervalFastDBConnection * 1000);
                        downloadFilesSent = false;
                    }
                    else
                        ct.WaitHandle.WaitOne(_config.IntervalDownload * 1000);
                }
                
                ct.WaitHandle.WaitOne(_config.IntervalDownload * 1000);
            }
            ((ManualResetEvent)_waitHandles[1]).Set();
        }
        
        /// <summary>
        /// Credential-check worker. It runs every IntervalCheckCredentials seconds and sets event 2
        /// when stopped.
        /// </summary>
        private void PingTask(object? state) // CancellationToken object
        {
            if (state is not CancellationToken ct) return;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Checks only when the database has an AssignedCards list, is neither disabled
                    // nor errored, none of its assigned cards is in a configured reader, and
                    // downloads are off. Otherwise the other workers' calls carry the status.
                    if (CurrentDatabase.AssignedCards != null && CurrentDatabase.Status != DATABASE_STATUS.disabled && CurrentDatabase.Status != DATABASE_STATUS.error && !CurrentDatabase.AssignedCards.Any(cardIcc => _config.Readers.Any(pair => pair.Value.ParsedICC == cardIcc)) && !CurrentDatabase.DownloadFiles)
                    {
                        var result = CurrentGeotabClient.CheckCredentials();

                        // An unknown result leaves the status as it was.
                        if (result.Status != OPERATION_STATUS.UNKNOWN_ERROR)
                            AnalyzeOperationResponse(result.Status, true);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("[" + Name + "] FAILED to ping database" + e.Message + e.StackTrace);
                }

                ct.WaitHandle.WaitOne(_config.IntervalCheckCredentials * 1000);
            }
            
            ((ManualResetEvent)_waitHandles[2]).Set();
        }
        
        /// <summary>
        /// Job worker. It polls the server for card jobs and command jobs, runs each new card job
        /// on the reader that holds the card, answers command jobs, and sets event 3 when stopped.
        /// </summary>
        private void ReadRcsMessagesTask(object? obj)
        {
            if (obj is not CancellationToken ct) return;
            
            while (!ct.IsCancellationRequested)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Each break skips the rest of this poll; the outer loop then waits the
                        // same interval and tries again.
                        if (CurrentDatabase.Status == DATABASE_STATUS.error || CurrentDatabase.Status == DATABASE_STATUS.disabled || !CurrentDatabase.IsManageCardsRolePresent)
                            break;

                        // The request carries the config's StateInformation with it.
                        var readJobsResult = CurrentGeotabClient.SendRcsMessage(("READ_JOB", _config.StateInformation));
                        if (readJobsResult.Status != OPERATION_STATUS.OK)
                        {
                            AnalyzeOperationResponse(readJobsResult.Status);
                            break;
                        }

                        if (CurrentDatabase.Status == DATABASE_STATUS.connectedWithWarnings)
                            AnalyzeOperationResponse(readJobsResult.Status);
                        
                        // Reached only on OK; an OK result while warned has already restored the
                        // connected status.
                        if (readJobsResult.Response == null) break;

                        var jobsResult =
                            JsonConvert.DeserializeObject<JobsResponse>(readJobsResult.Response?.ToString() ?? string.Empty);

                        var jobs = jobsResult!.Jobs;
                        var cmdJobs = jobsResult.CmdJobs;

                        // Only ids not in the recent-id queue are run. The id is recorded before
                        // the job runs, so a job that throws is not retried by later polls.
                        foreach (var job in jobs.Where(job => !_lastJobs.Contains(job.Id)))
                        {
                            _lastJobRequest = Parser.time();
                            // Drops the oldest id once 1000 are kept, so the queue holds at most
                            // 1000.
                            if (_lastJobs.Count >= 1000)
                                _lastJobs.Dequeue();
                            
                            _lastJobs.Enqueue(job.Id);

                            Console.WriteLine("[" + Name + "] ReadRcsMessagesTask Received " + job.Id);

                            Reader readerConfig;
                            try
                            {
                                // First throws when no reader has this card, and the catch skips
                                // the job; its id stays recorded.
                                readerConfig = _config.Readers
                                    .Select(reader => reader.Value)
                                    .Where(reader => reader.ParsedICC == job.CardIcc)
                                    .ToList()
                                    .First();
                            }
                            catch
                            {
                                Console.WriteLine($"[{Name}] ReadRcsMessagesTask {CurrentDatabase.Name} no card available for job: {job.Id} - {job.CardIcc}");
                                continue;
                            }

                            // A company card held by another database is left alone; the id stays
                            // recorded, so later polls skip this job too.
                            if (readerConfig.CompanyCardInUse && readerConfig.DatabaseUsingCompanyCard != CurrentDatabase.Name) continue;
                            
                            Console.WriteLine("[" + Name + "] ReadRcsMessagesTask Processing job for card " + readerConfig.CardNumber);

                            // A false result removes the id again, so the next poll that still
                            // returns the job runs it again.
                            var status = readerConfig.ProcessJob(job, this);

                            // If Job processed with some critical error remove Job from Last Jobs array
                            if (!status)
                                _lastJobs = new Queue<string>(_lastJobs.Where(id => id != job.Id));
                        }

                        // Command jobs are answered here and never handed to a reader.
                        if (cmdJobs != null && cmdJobs.Count > 0)
                        {
                            // Keyed by job id; two command jobs with the same id make ToDictionary
                            // throw, and the catch below logs it and ends the poll.
                            var cmdJobsDictionary = cmdJobs.ToDictionary(val => val.Id);

                            // Only new ids get a reply made here; the reply loops below still use
                            // every dictionary entry whose ReplyData is not null.
                            foreach (var diagnosticJob in cmdJobs.Where(job => !_lastCmdJobs.Contains(job.Id)))
                            {
                                _lastJobRequest = Parser.time();
                                if (_lastCmdJobs.Count >= 10)
                                    _lastCmdJobs.Dequeue();

                                _lastCmdJobs.Enqueue(diagnosticJob.Id);

                                var cmdJob = diagnosticJob;
                                // Each known type fills ReplyData; an unknown type is logged and
                                // keeps whatever ReplyData it came with.
                                switch (cmdJob.Type)
                                {
                                    case "REBOOT":
                                        cmdJob.ReplyData = "OK"; //Will be ignored later as this command will trigger a reboot
                                        break;
                                    case "SEND_TODAY_LOGS":
                                        cmdJob.ReplyData = FileLogWriter.GetTodayLogsContent();
                                        break;
                                    case "SEND_LOGS":
                                        var logsFromJob = DateTime.UtcNow;
                                        var logsToJob = DateTime.UtcNow;

                                        try
                                        {
                                            // Missing parameters are turned into a
                                            // FormatException, so they get the same error reply as
                                            // a badly formatted date. Both dates must be in
                                            // yyyy-MM-dd form.
                                            if (cmdJob.Params?.LogsFrom == null || cmdJob.Params?.LogsTo == null)
                                                throw new FormatException();
                                            
                                            logsFromJob = DateTime.ParseExact(cmdJob.Params?.LogsFrom!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                                            logsToJob = DateTime.ParseExact(cmdJob.Params?.LogsTo!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                                        }
                                        catch
                                        {
                                            cmdJob.ReplyData = "Error: LogsFrom or LogsTo contains an invalid date";
                                            break;
                                        }
                                        
                                        cmdJob.ReplyData = FileLogWriter.GetLogsContent(logsFromJob, logsToJob);
                                        break;
                                    default:
                                        Console.WriteLine($"[{Name}] Received Unknown CMD JOB {cmdJob.Type} with ID: {cmdJob.Id}");
                                        break;
                                }
                                
                                // Only a job with a reply is written back into the dictionary that
                                // the reply loops read.
                                if (cmdJob.ReplyData is not null) // Job did not failed, so results will be sent back to the server.
                                    cmdJobsDictionary[cmdJob.Id] = cmdJob;
                            }
                            
                            // If any command in this batch is REBOOT, every reply is sent at once
                            // on this thread instead of going through the outgoing queue.
                            if (cmdJobsDictionary.Any(job => job.Value.Type == "REBOOT"))
                            {
                                // Each reply is a REPLY_TO_JOB message whose payload pairs the job
                                // id with JSON holding the reply data and the state information.
                                foreach (var replyJob in cmdJobsDictionary.Where(replyJob => replyJob.Value.ReplyData is not null).Select(replyJob => ("REPLY_TO_JOB", _config.StateInformation, new KeyValuePair<string, string>(replyJob.Key, JsonConvert.SerializeObject(new { data = replyJob.Value.ReplyData, _meta = _config.StateInformation })))))
                                {
                                    CurrentGeotabClient.SendRcsMessage(replyJob);
                                }

                                // Sets the process-wide return value after the replies have gone
                                // out; Main reads it.
                                Program.ReturnValue = 2; // Return the value to Main to trigger Reboot  
                            }
                            else
                            {
                                // Without a reboot the replies go into this database's outgoing
                                // queue, which SendRcsMessagesTask drains.
                                foreach (var replyJob in cmdJobsDictionary.Where(replyJob => replyJob.Value.ReplyData is not null).Select(replyJob => ("REPLY_TO_JOB", _config.StateInformation, new KeyValuePair<string, string>(replyJob.Key, JsonConvert.SerializeObject(new { data = replyJob.Value.ReplyData, _meta = _config.StateInformation })))))
                                {
                                    _config.EnqueueMessage(replyJob, CurrentDatabase.Name);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"[{Name}] ReadRcsMessagesTask {CurrentDatabase.Name} ERROR: {e.Message}{e.StackTrace}");
                    }
                            
                    // A job seen within CardActivityThreshold chooses the in-use interval. For
                    // example, with a threshold of 60, a last job at 1000 and a current time of
                    // 1030, 1060 is not below 1030, so the in-use interval is used.
                    if ((_lastJobRequest + _config.CardActivityThreshold) < Parser.time())
                        ct.WaitHandle.WaitOne(_config.IntervalCardIdle * 1000);
                    else
                        ct.WaitHandle.WaitOne(_config.IntervalCardInUse * 1000);
                }
                
                if ((_lastJobRequest + _config.CardActivityThreshold) < Parser.time())
                    ct.WaitHandle.WaitOne(_config.IntervalCardIdle * 1000);
                else
                    ct.WaitHandle.WaitOne(_config.IntervalCardInUse * 1000);
            }
            
            ((ManualResetEvent)_waitHandles[3]).Set();
        }
        
        /// <summary>
        /// Reply worker. About once a second it drains this database's outgoing queue and sends the
        /// replies as one batch. Failed batches are put back, and after two failures in a row the
        /// queue is sent one message at a time. It sets event 4 when stopped.
        /// </summary>
        private void SendRcsMessagesTask(object? obj)
        {
            if (obj is not CancellationToken ct) return;

            var failedAttempts = 0;
            
            while (!ct.IsCancellationRequested)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        if (CurrentDatabase.Status == DATABASE_STATUS.error || CurrentDatabase.Status == DATABASE_STATUS.disabled)
                            break;

                        var jobs = new List<object>();

                        // With no queue for this database nothing is sent, and the loop waits one
                        // second.
                        if (_config.OutgoingMessageDic.TryGetValue(CurrentDatabase.Name, out var outgoingJobsQueue))
                        {
                            // Drains everything queued so far into one batch; null entries are
                            // dropped.
                            while (outgoingJobsQueue is { IsEmpty: false })
                            {
                                if (outgoingJobsQueue.TryDequeue(out var job))
                                {
                                    if (job is not null)
                                        jobs.Add(job);
                                }
                            }

                            // An empty queue ends this pass; the outer loop waits one second and
                            // checks again.
                            if (jobs.Count == 0) break;
                            
                            Console.WriteLine($"[{Name}] SendRcsMessagesTask Sending {jobs.Count} Jobs responses");
                            
                            var status = CurrentGeotabClient.SendRcsMessages(jobs.ToArray()).Status;
                            
                            // On an unknown or HTTP error the whole batch is put back at the end
                            // of the queue, behind replies added meanwhile; any other result
                            // resets the failure count.
                            if (status == OPERATION_STATUS.UNKNOWN_ERROR || status == OPERATION_STATUS.HTTP_ERROR)
                            {
                                failedAttempts++;
                                foreach (var job in jobs)
                                {
                                    outgoingJobsQueue.Enqueue(job);
                                }
                            }
                            else
                            {
                                failedAttempts = 0;
                            }

                            // If SendRcsMessages has failed more 2 times Safe mode is enabled.
                            // Every JOB is sent separately, so we can detect problematic messages
                            if (failedAttempts >= 2)
                            {
                                // Runs in the same pass as the second failure in a row. Each
                                // queued message is sent alone; a failed one is logged with its
                                // JSON and is not queued again.
                                Console.WriteLine($"[{Name}] SendRcsMessagesTask SAFE MODE enabled. Sending {outgoingJobsQueue.Count} Jobs responses one by one");
                                while (outgoingJobsQueue is { IsEmpty: false })
                                {
                                    if (outgoingJobsQueue.TryDequeue(out var job))
                                    {
                                        var result = CurrentGeotabClient.SendRcsMessage(job);
                                        status = result.Status; 
                                        // Only these two statuses are logged as failures here,
                                        // matching the batch check above.
                                        if (status == OPERATION_STATUS.UNKNOWN_ERROR || status == OPERATION_STATUS.HTTP_ERROR)
                                        {
                                            Console.WriteLine($"[{Name}] SendRcsMessagesTask message {JsonConvert.SerializeObject(job)} failed to send. Error: {result.Status}");
                                        }
                                    }
                                }
                                Console.WriteLine($"[{Name}] SendRcsMessagesTask SAFE MODE disabled");
                                failedAttempts = 0;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"[{Name}] SendRcsMessagesTask {CurrentDatabase.Name} ERROR: {e.Message}{e.StackTrace}");
                    }

                    // A one-second wait between passes; cancellation ends it at once.
                    ct.WaitHandle.WaitOne(1000);
                }
                
                ct.WaitHandle.WaitOne(1000);
            }
            
            ((ManualResetEvent)_waitHandles[4]).Set();
        }
        
        /// <summary>
        /// Cancels every worker and disconnects the client; the worker threads end on their own as
        /// their waits return.
        /// </summary>
        public void Stop()
        {
            _cts?.Cancel();
            CurrentGeotabClient.Disconnect();
        }
        
        /// <summary>
        /// Same steps as Stop, but it assumes Start has already made the token source.
        /// </summary>
        public void Reconnect()
        {
            _cts!.Cancel(); // Stop all tasks related to this database
            CurrentGeotabClient.Disconnect();
        }

        /// <summary>
        /// Sets the status, and the error key when one is given. Moving to connecting replaces the
        /// client and logs in again, with the result handled as a credential check; any other
        /// status only notifies listeners.
        /// </summary>
        public void ChangeStatus(DATABASE_STATUS status, string? errorMessage = null)
        {
            CurrentDatabase.Status = status;
            if (errorMessage is not null)
                CurrentDatabase.Error = errorMessage;
            
            // Workers read CurrentGeotabClient on each call, so they use the new client from their
            // next pass.
            if (status == DATABASE_STATUS.connecting)
            {
                CurrentGeotabClient = new GeotabClient(_config, Name, CurrentAccount, CurrentDatabase);
                
                var response = CurrentGeotabClient.Login(false);
                AnalyzeOperationResponse(response.Status, true);
                return;
            }
            
            NotifyChange(DATABASE_EVENT.STATUS_CHANGED);
        }

        /// <summary>
        /// Copies the download settings. The stored version is cleared so the next download starts
        /// again from the new since-date instead of the old version.
        /// </summary>
        public void UpdateDatabase(Models.Database db)
        {
            CurrentDatabase.DownloadFiles = db.DownloadFiles;
            CurrentDatabase.DownloadFilesFromVersion = null;
            CurrentDatabase.DownloadFilesSince = db.DownloadFilesSince;
            
            NotifyChange(DATABASE_EVENT.CONFIG_CHANGED);
        }

        /// <summary>
        /// Starts the five workers with the shared token, then blocks until that token is cancelled
        /// and until every worker has set its event. The thread ends only after all workers have
        /// left their loops.
        /// </summary>
        private void DatabaseConnectionThread(object? o) // cancellationToken object
        {
            if (o is not CancellationToken ct) return;

            Console.WriteLine("[" + Name + "] Start");
            var downloadThread = new Thread(DownloadTask) {IsBackground = true};
            downloadThread.Start(ct);
            
            var uploadThread = new Thread(UploadTask) {IsBackground = true};
            uploadThread.Start(ct);
            
            var pingThread = new Thread(PingTask) {IsBackground = true};
            pingThread.Start(ct);
            
            var readRcsMessagesThread = new Thread(ReadRcsMessagesTask) {IsBackground = true};
            readRcsMessagesThread.Start(ct);
            
            var sendRcsMessagesThread = new Thread(SendRcsMessagesTask) {IsBackground = true};
            sendRcsMessagesThread.Start(ct);

            // Blocks until Stop or Reconnect cancels the token.
            ct.WaitHandle.WaitOne(); // Wait cancel 
            
            // Each worker sets its event only after its last wait ends, so this can take up to one
            // of the configured intervals after cancellation.
            WaitHandle.WaitAll(_waitHandles);
        }
    }
}
