/*
 * Runs a loopback WebSocket server through which a browser UI reads service status and sends
 * commands that change accounts, databases, card assignments and configuration. Each incoming
 * message is parsed into a Message, run through one switch in ProcessJson, and answered on the
 * same socket only when the command produces a reply. Card and database events from the reader
 * listener and the connection manager are collapsed into pending notifications, keyed by event. A
 * background loop drains these once a second and broadcasts a fresh status snapshot to every
 * accepted client. Start must run first, because it supplies the reader listener and connection
 * manager that most handlers dereference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Web;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Zalrodex.Database;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Zalrodex.Readers;
using Zalrodex.Util;
using WatsonWebsocket;

namespace Zalrodex
{
    /// <summary>
    /// Accepts only clients whose Origin header matches a fixed list, and keeps that accepted set
    /// so that messages and broadcasts reach no other socket.
    /// </summary>
    public class WebUiListener : IWebUiListener
    {

        /// <summary>
        /// Config object shared with the rest of the service; it is mutated by most commands
        /// through TryAccountsOperation and the Delete/Add helpers.
        /// </summary>
        private readonly IConfig _config;
        /// <summary>
        /// Reader listener given at construction; here it is used only to push assignment changes
        /// to readers through ChangeReaderAssignations.
        /// </summary>
        private readonly IReaderListener _readerListener;
        /// <summary>
        /// Used only by SetConfig, to persist the service settings after they are applied.
        /// </summary>
        private readonly ISqLiteDatabase _sqLiteDatabase;

        /// <summary>
        /// Pending notifications keyed by event, so repeated events of one kind collapse into a
        /// single entry until the notification loop removes it; the value is the target client, and
        /// Guid.Empty means every accepted client.
        /// </summary>
        private readonly ConcurrentDictionary<NOTIFICATION_EVENT, Guid> _notifications = new() ;
        /// <summary>
        /// Guids of clients that passed the origin check in ClientConnected; MessageReceived
        /// ignores any other client, and broadcasts skip them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> _acceptedClients = new();

        /// <summary>
        /// Reader listener supplied by Start; GetReaders on it backs the status, assignment and
        /// auto-assign code, so those paths need Start to have run.
        /// </summary>
        private IReaderListener? _rl;
        /// <summary>
        /// Connection manager supplied by Start; it gives the config JSON, the connection ids and
        /// the live database connections whose status is changed.
        /// </summary>
        private IDatabaseConnectionManager? _dcm;

        /// <summary>
        /// Created on the listener thread rather than in Start, so it stays null until that thread
        /// has run.
        /// </summary>
        private WatsonWsServer ?_server;
        private Thread? _tUiListener;
        private Thread? _tNotificationsListener;
        /// <summary>
        /// Its token is handed to the notification loop and cancelled by Stop.
        /// </summary>
        private CancellationTokenSource ?_cts;

        /// <summary>
        /// Guards _errorMessages, which is written from event handlers and read or cleared from
        /// socket callbacks on other threads.
        /// </summary>
        private readonly Object _errorsLock = new Object();
        /// <summary>
        /// Error keys shown in the status until a client acknowledges them with OkError; being a
        /// set, a repeated error appears once.
        /// </summary>
        private readonly HashSet<string> _errorMessages = new();

        public WebUiListener(IConfig config, IReaderListener readerListener, ISqLiteDatabase sqLiteDatabase)
        {
            _config = config;
            _readerListener = readerListener;
            _sqLiteDatabase = sqLiteDatabase;
        }

        /// <summary>
        /// Builds the full status snapshot: version, log folder, config, acknowledged-pending
        /// errors and one entry per reader, serialized as camelCase JSON into a Message named
        /// Status. Any exception yields an empty Message; ProcessJson then sends nothing, while
        /// ClientConnected and the notification loop still send it.
        /// </summary>
        private Message GetStatusTask()
        {
            var msg = new Message();

            try
            {
                Console.WriteLine("[WebUIListener] GetStatus");

                msg.Name = "Status";

                // LogsFolder is a "log" folder beside the running executable on Windows, and a
                // fixed folder under /var/log on other systems.
                var status = new StatusResponse
                {
                    ServiceVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                    ServiceVersionVariation = string.Empty,
                    LogsFolder =  Program.IsWindows() ? Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + 
                                      Path.DirectorySeparatorChar + "log" : Path.Combine("/var","log","tachograph-rcs"),
                    Config = _config.ToJSON(_dcm!),
                    IsReadersServiceUp = Config.IsReadersServiceUp,
                    IsLisleConnected = false,
                };

                // Copied to a new list under the lock, so later OkError removals do not change the
                // list already placed in this snapshot.
                lock (_errorsLock)
                    status.Errors = _errorMessages.ToList();

                List<ReaderResponse> readers = new List<ReaderResponse>();
                // Sorted by reader key, so the readers array in the JSON keeps a stable order
                // between snapshots.
                SortedDictionary<string, Reader> rs = _rl!.GetReaders();
                
                // True when the runtime type name of any reader's SmartCard object equals the
                // given class name; with no readers it stays false.
                status.IsLisleConnected = rs.Values.Any(r => r.SmartCard.GetType().Name == "LisleReader");

                foreach (var key in rs.Keys)
                {
                    var r = rs[key];
                    // AssignedDatabases is stored as one comma-joined string, for example "a,b"
                    // becomes ["a","b"]; an empty string becomes an empty array instead of [""].
                    ReaderResponse item = new ReaderResponse
                    {
                        AssignedDatabases =  r.AssignedDatabases != "" ? r.AssignedDatabases.Split(",") : new string[0],
                        Status = r.Status.ToString(),
                        CardHolder = r.CardHolder,
                        CardNation = r.CardNation,
                        CardNumber = r.CardNumber,
                        Completion = r.Completion,
                        ExpirationDate = r.CardExpiration.ToString(),
                        Icc = r.ParsedICC,
                        InUse = r.CompanyCardInUse,
                        LastDownload = r.LastDownload.ToString(),
                        LastDownloadSystem = r.LastDownloadSystem.ToString(),
                        Name = r.ReaderName,
                        Serial = r.ReaderSerialNo,
                        Type = r.Card.ToString(),
                        ValidFrom = r.CardValidity.ToString(),
                        Gen = r.Gen.ToString(),
                    };
                    readers.Add(item);
                }

                status.Readers = readers;

                // Camel-case contract resolver, so the C# property ServiceVersion arrives in the
                // UI as serviceVersion; every message this class sends uses the same settings.
                msg.Body = JsonConvert.SerializeObject(status,
                    new JsonSerializerSettings()
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    });

                return msg;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WebUIListener] GetStatus Exception " + ex.Message + " " + ex.StackTrace);
                // A Message with no Name, which callers treat as "nothing to send" in ProcessJson.
                return new Message();
            }
        }

        /// <summary>
        /// One entry of the folder browser: drives on Windows carry only Name and Size, directories
        /// carry Path and LastWriteTime, and the unused fields stay null.
        /// </summary>
        private struct Folder
        {
            public string Name;
            public string? Path;
            public long? Size;
            public DateTime? LastWriteTime;
        }


        /// <summary>
        /// Decodes one UTF-8 JSON Message and runs the command named in it; only GetStatus,
        /// SetConfig, ExportConfig, ImportConfig, GetFoldersTree and OkError set res, so every
        /// other command, and any failure caught below, returns an empty string and no reply is
        /// sent.
        /// </summary>
        private string ProcessJson(byte[] message)
        {
            string result = "";
            Message res = new Message() ;

            try
            {
                string json = Encoding.UTF8.GetString(message);
                var data = JsonConvert.DeserializeObject<Message>(json);

                // A message without a Name is logged as invalid and gets no reply; a null data,
                // for example from the JSON text "null", throws here and is caught by the outer
                // catch.
                if (data.Name is {} name)
                {
                    switch (name)
                    {
                        case "GetStatus":
                        {
                            res = GetStatusTask();
                            break;
                        }
                        // Rebuilds an existing account from the form: its database list comes from
                        // the partner for partner accounts, and from the form otherwise. Cards of
                        // dropped databases are unassigned, and an empty resulting list deletes
                        // the user.
                        case "EditUser":
                        {
                            var account = JsonConvert.DeserializeObject<AccountForm>(data.Body)!;
                            Console.WriteLine("[USER ACTION] EDIT ACCOUNT..." + account.Username);

                            // An unknown Id ends the command without changing anything.
                            if (!_config.Accounts.ContainsKey(account.Id))
                            {
                                Console.WriteLine("[WebUIListener] EditUser skip as" +
                                                  "No user found with same id..");

                                break;
                            }

                            // When the form sends back _config.PASSSTR as the password, the stored
                            // password is kept; IsPartner is always taken from the stored account,
                            // never from the form.
                            Account newAccount = new Account
                            {
                                Username = account.Username,
                                Password = account.Password != _config.PASSSTR
                                    ? account.Password
                                    : _config.Accounts[account.Id].Password,
                                Databases = new ConcurrentDictionary<string, Models.Database>(),
                                IsPartner = _config.Accounts[account.Id].IsPartner
                            };
                            var databases = Array.Empty<string>();
                            // For a partner account a failed fetch records the partner auth error,
                            // which appears in the next status, and leaves the account unchanged.
                            if (_config.Accounts[account.Id].IsPartner)
                            {
                                var fetched = AccountHelper.GetDatabasesFromPartner(newAccount, out var dbsFromPartner);
                                if (!fetched)
                                {
                                    DatabaseChangeEventHandler(null, DATABASE_EVENT.PARTNER_AUTH_ERROR);
                                    Console.WriteLine("[WebUIListener] EditUser skip as " +
                                                      "fetching partner databases failed..");
                                    break;
                                }

                                databases = dbsFromPartner!.Keys.ToArray();
                            }
                            else
                            {
                                // Form entries may hold several comma-separated names, so they are
                                // joined, lower-cased and split again; for example ["A,B", "",
                                // "c"] gives "a,b,,c" and then ["a","b","c"].
                                databases = string.Join(',', account.Databases).ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries);
                            }

                            foreach (string t in databases)
                            {
                                // A database already on the account keeps its stored settings,
                                // connection data and assigned cards.
                                if (_config.Accounts[account.Id].Databases.TryGetValue(t, out Models.Database found_db))
                                {
                                    newAccount.Databases[found_db.Name] = found_db;
                                }
                                else
                                {
                                    // A new name is HTML-decoded for its key and Name and starts
                                    // in connecting status, with file downloads off, a fixed early
                                    // DownloadFilesSince and the TGD file format.
                                    newAccount.Databases[HttpUtility.HtmlDecode(t)] = new Models.Database
                                    {
                                        Name = HttpUtility.HtmlDecode(t),
                                        Status = DATABASE_STATUS.connecting,
                                        SessionId = "",
                                        DownloadFiles = false, 
                                        DownloadFilesSince = DateTime.ParseExact("1989/01/01", "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture),
                                        DtcoCompanySettings = new DtcoCompanySettings()
                                        {
                                            TachographFileFormat = (double)TACHO_FILE_FORMAT.TGD
                                        }
                                    };
                                }
                            }
                            
                                    // Names on the stored account that are missing from the new
                                    // list; their cards are unassigned on the readers before the
                                    // account is replaced or deleted.
                                    var toDelete = _config.Accounts[account.Id].Databases.Keys.ToArray()
                                .Where(db => !databases.Contains(db)).ToArray();
                               DatabaseHelper.UnassignCardsOnReaders(_config, _rl!, toDelete);

                            // No databases left means the whole user is removed instead of being
                            // updated to an empty account.
                            if (databases.Length == 0)
                            {
                                _config.DeleteUserFromUserId(account.Id);
                                break;
                            }

                            // Passes the stored account as the old value, so the config can tell
                            // which entry is being replaced.
                            _config.TryAccountsOperation("update", account.Id, newAccount, null,
                                _config.Accounts[account.Id]);
                            break;
                        }
                        // Body is the bare account id; cards are unassigned only when the account
                        // exists, while DeleteUserFromUserId is called either way.
                        case "DeleteUser":
                        {
                            var id = data.Body;
                            if (_config.Accounts.ContainsKey(id))
                            {
                                Console.WriteLine("[USER ACTION] DELETE ACCOUNT..." + _config.Accounts[id].Username);
                                DatabaseHelper.UnassignCardsOnReaders(_config, _rl!, _config.Accounts[id].Databases.Keys.ToArray());
                            }

                            _config.DeleteUserFromUserId(id);
                            break;
                        }
                        // Adds an account from the form, then, when auto-assign is on and this is
                        // the only account, it is not a partner and it has exactly one database,
                        // assigns every tacho company or driver card now in a reader to that
                        // database.
                        case "AddAccount":
                        {
                            var account = JsonConvert.DeserializeObject<AccountForm>(data.Body)!;
                            _config.AddUserFromAccountForm(account);
                            Console.WriteLine("[USER ACTION] ADD ACCOUNT..." + account.Username);

                            // Pauses this socket message handler for two seconds before the
                            // auto-assign check runs.
                            Thread.Sleep(2000);
                            if (_config.AutoAssign)
                            {
                                // Same rule as in CardChangeEventHandler: auto-assign applies only
                                // with one non-partner account holding one database, so a card
                                // never has to choose among several targets.
                                if (_config.Accounts.Count == 1 &&
                                    _config.Accounts.First().Value.IsPartner == false &&
                                    _config.Accounts.First().Value.Databases.Count == 1)
                                {
                                    // Held while readers are listed and cards added, so this
                                    // cannot interleave with AssignationRequest or the card event
                                    // handler, which take the same lock.
                                    lock (_config.ReadersLock)
                                    {
                                        var config_first = _config.Accounts.First();
                                        var rs = _rl!.GetReaders();
                                        var db_first = config_first.Value.Databases.First().Value;
                                        foreach (var pair in rs)
                                        {
                                            var reader = pair.Value;
                                            if (reader.Card == Reader.CardType.CARD_TACHO_COMPANY ||
                                                reader.Card == Reader.CardType.CARD_TACHO_DRIVER)
                                            {
                                                // A null AssignedCards list is left alone here, so
                                                // no card is assigned to a database that has no list
                                                // yet; a card already in the list is skipped.
                                                if (db_first.AssignedCards != null &&
                                                    !db_first.AssignedCards.Contains(reader.ParsedICC))
                                                {
                                                    Console.WriteLine("[USER ACTION] ADD ACCOUNT... Auto-assign card " +
                                                                      pair.Value.ReaderName + " to " + db_first.Name);
                                                    db_first.AssignedCards
                                                        .Add(reader.ParsedICC);
                                                    NotifyAssignationChange(new string[] { db_first.Name },
                                                        reader.ReaderName);
                                                }
                                            }
                                        }

                                        // Models.Database is a value type, so db_first is a copy
                                        // and is written back explicitly; the update runs even
                                        // when no card was added.
                                        _config.TryAccountsOperation("update", config_first.Key, db_first,
                                            db_first.Name,
                                            _config.Accounts.First().Value.Databases.First().Value);
                                    }
                                }
                            }

                            break;
                        }
                        // Both commands set each named database to connecting: first in the config
                        // and then on its live connection, so the connection manager retries it.
                        case "ReconnectDatabases":
                        case "EnableDatabases":
                        {
                            var status = DATABASE_STATUS.connecting;
                            var dbsToEnable = JsonConvert.DeserializeObject<string[]>(data.Body) ?? new string[0];
                            Console.WriteLine("[USER ACTION] ENABLE DATABASES... " + string.Join(',', dbsToEnable));
        
                            // Body is a JSON array of database names; a JSON null gives an empty
                            // array, and nothing changes.
                            foreach (var t in dbsToEnable)
                            {
                                foreach (var account in _config.Accounts)
                                {
                                    // Only the first account holding the name is changed; the
                                    // break at the end of the loop stops the search there.
                                    if (!account.Value.Databases.TryGetValue(t, out var found_db))
                                        continue;
                                    // A copy of the stored struct, so tempDb carries the new
                                    // status while found_db still holds the old value for the
                                    // update call.
                                    var tempDb = found_db;
                                    tempDb.Status = status;
                                    _config.TryAccountsOperation("update", account.Key, tempDb, tempDb.Name,
                                        found_db);

                                    // The connection id comes from the account and database; when
                                    // no live connection has that id, only the config is changed.
                                    var dbId = _dcm!.DatabaseConnectionId(account.Value, found_db);
                                    if (!_dcm.DatabasesConnections.TryGetValue(dbId, out var dbConn))
                                        break;
                                    dbConn?.ChangeStatus(status);
                                    break;
                                }
                            }

                            break;
                        }
                        // Mirror of EnableDatabases with status disabled: the config is updated
                        // first, then the live connection of the first account found is stopped
                        // through ChangeStatus.
                        case "DisableDatabases":
                        {
                            var status = DATABASE_STATUS.disabled;
                            var dbsToDisable = JsonConvert.DeserializeObject<string[]>(data.Body) ?? Array.Empty<string>();
                            Console.WriteLine("[USER ACTION] DISABLE DATABASES... " + string.Join(',', dbsToDisable));

                            foreach (var t in dbsToDisable)
                            {
                                foreach (var account in _config.Accounts)
                                {
                                    if (!account.Value.Databases.TryGetValue(t, out var found_db))
                                        continue;
                                    var tempDb = found_db;
                                    tempDb.Status = status;
                                    _config.TryAccountsOperation("update", account.Key, tempDb, tempDb.Name,
                                        found_db);

                                    var dbId = _dcm!.DatabaseConnectionId(account.Value, found_db);
                                    if (!_dcm.DatabasesConnections.TryGetValue(dbId, out var dbConn))
                                        break;
                                    dbConn?.ChangeStatus(status);
                                    break;
                                }
                            }
                            break;
                        }
                        
                        // Cards are unassigned on the readers before the databases are removed
                        // from the config.
                        case "DeleteDatabases":
                        {
                            var dbsToDelete = JsonConvert.DeserializeObject<string[]>(data.Body) ?? new string[0];
                            Console.WriteLine("[USER ACTION] DELETE DATABASES... " + string.Join(',', dbsToDelete));

                            DatabaseHelper.UnassignCardsOnReaders(_config, _rl!, dbsToDelete);
                            _config.DeleteDatabasesFromArray(dbsToDelete);
                            
                            break;
                        }

                        // Copies only DownloadFiles and DownloadFilesSince from each received
                        // database onto the stored one, for the first account that has it, and
                        // passes the result to the live connection.
                        case "UpdateDatabasesConfig":
                        {
                            var dbCfgToUpdate = JsonConvert.DeserializeObject<Models.Database[]>(data.Body) ?? new Models.Database[0];
                            Console.WriteLine("[USER ACTION] UPDATE DATABASES CONFIG... " + data.Body);

                            for (var d = 0; d < dbCfgToUpdate.Length; d++)
                            {
                                foreach (var pair in _config.Accounts)
                                {
                                    var account = pair.Value;
                                    if (!account.Databases.TryGetValue(dbCfgToUpdate[d].Name, out var found_db))
                                        continue;

                                    Models.Database changeddb = found_db;
                                    changeddb.DownloadFiles = dbCfgToUpdate[d].DownloadFiles;
                                    changeddb.DownloadFilesSince = dbCfgToUpdate[d].DownloadFilesSince;
                                    // Cleared on every update; the download window is then given
                                    // only by DownloadFilesSince.
                                    changeddb.DownloadFilesFromVersion = null;
                                    _config.TryAccountsOperation("update", pair.Key, changeddb, changeddb.Name,
                                        _config.Accounts[pair.Key].Databases[dbCfgToUpdate[d].Name]);
                                    // The dictionary indexer throws KeyNotFoundException when
                                    // there is no connection for this id; the outer catch then
                                    // ends the command, and later entries in the array are not
                                    // processed.
                                    _dcm!.DatabasesConnections[_dcm.DatabaseConnectionId(pair.Value, changeddb)]
                                        .UpdateDatabase(changeddb);
                                    break;
                                }
                            }

                            break;
                        }
                        
                        // Applies a full config from the UI, stores the service settings in SQLite
                        // and replies with a fresh status, so the UI shows the applied values.
                        case "SetConfig":
                        {
                            var config = JsonConvert.DeserializeObject<ConfigResponse>(data.Body)!;
                            
                            Console.WriteLine("[USER ACTION] SET NEW CONFIG...");

                            _config.FromNewConfig(config);
                            _sqLiteDatabase?.UpdateServiceConfiguration(_config.DownloadDir, _config.DownloadFolderNoDrvVehSplit, _config.DownloadSize, _config.AutoAssign, _config.MyServer, _config.WebServiceLogger);

                            res = GetStatusTask();
                            break;
                        }

                        // Body is passed straight to Export, and its result is sent back as
                        // EncryptedConfig.
                        case "ExportConfig":
                        {
                            Console.WriteLine("[USER ACTION] EXPORT CONFIG...");
                            var jsonExport = _config.Export(data.Body);
                            res.Name = "EncryptedConfig";
                            res.Body = jsonExport;
                            break;
                        }

                        // Body holds a password and a file; the reply body is the result of
                        // bool.ToString(), "True" or "False".
                        case "ImportConfig":
                        {
                            Console.WriteLine("[USER ACTION] IMPORT CONFIG...");
                            var importBody = JsonConvert.DeserializeObject<ImportBody>(data.Body)!;
                            var imported = _config.Import(importBody.Password, importBody.File);
                            res.Name = "ImportResponse";
                            res.Body = imported.ToString();
                            // After a successful import Program.ReturnValue is set to 2 and
                            // LastPartnerFetch is reset to 0, which makes the next partner fetch
                            // time-based check start from zero.
                            if (imported)
                            {
                                Program.ReturnValue = 2;
                                _dcm!.LastPartnerFetch = 0;
                            }

                            break;
                        }

                        // Lists one level of folders for the UI's folder picker: an empty Body
                        // lists the roots, and any other Body is read as a directory path.
                        case "GetFoldersTree":
                        {
                            Console.WriteLine("[USER ACTION] GET FOLDERS TREE...");
                            var path = data.Body;
                            List <Folder> folders = new List<Folder>();
                            if (path == "")
                            {
                                // On Linux the roots are a filtered set of top-level directories
                                // under /, not drives.
                                if (Program.IsLinux())
                                {
                                    var mydrives = GetNonHiddenFolders(new DirectoryInfo("/"));
                                    {
                                        // Folder is a struct, so each Add stores a copy and
                                        // reusing one variable across iterations is harmless.
                                        Folder folder;
                                        foreach (var drive in mydrives)
                                        {
                                            folder.Name = drive.Name;
                                            folder.Path = drive.FullName;
                                            folder.Size = null;
                                            folder.LastWriteTime = drive.LastWriteTime;
                                            folders.Add(folder);
                                        }
                                    }
                                }
                                else
                                {
                                    // On other systems the roots are drives, and only ready drives
                                    // of type Fixed are listed, with their total size.
                                    var mydrives = DriveInfo.GetDrives();
                                    {
                                        Folder folder;
                                        for (var i = 0; i < mydrives.Length; i++)
                                        {
                                            var drive = mydrives[i];
                                            if (!drive.IsReady || drive.DriveType.ToString() != "Fixed")
                                                continue;
                                            folder.Name = drive.Name;
                                            folder.Path = null;
                                            folder.Size = drive.TotalSize;
                                            folder.LastWriteTime = null;
                                            folders.Add(folder);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A path that does not exist or cannot be read throws here, and
                                // the outer catch leaves res empty, so no reply is sent.
                                var subfolders = GetNonHiddenFolders(new DirectoryInfo(path));
                                Folder folder;
                                foreach (var subfolder in subfolders)
                                {
                                    folder.Name = subfolder.Name;
                                    folder.Path = subfolder.FullName;
                                    folder.Size = null;
                                    folder.LastWriteTime = subfolder.LastWriteTime;
                                    folders.Add(folder);
                                }
                            }

                            res.Name = "Folders";
                            res.Body =  JsonConvert.SerializeObject(folders);
                            break;
                        }

                        // Sets exactly which databases hold each listed reader's card: the card is
                        // added to every requested database and removed from all others, and
                        // readers are told only of databases that changed.
                        case "AssignationRequest":
                        {
                            Console.WriteLine("[WebUIListener] AssignationRequest");

                            // Its own catch, so a bad reader name or body logs here; readers
                            // earlier in the list keep their changes and later ones are skipped.
                            try
                            {
                                var request = JsonConvert.DeserializeObject<Assignation>(data.Body)!;
                                Console.WriteLine("[USER ACTION] ASSIGNATION REQUEST... " +
                                                  string.Join(',', request.ReadersName) + " " +
                                                  string.Join(',', request.Databases));
                                lock (_config.ReadersLock)
                                {
                                    var rs = _rl!.GetReaders();
                                    // For example, card X is assigned to "a" and the request lists
                                    // ["b"]: "b" gains X, "a" loses X, db_names holds both names,
                                    // and the reader is notified once.
                                    for (var reader_n = 0; reader_n < request.ReadersName.Length; reader_n++)
                                    {
                                        var reader_name = request.ReadersName[reader_n];
                                        // The SortedDictionary indexer throws KeyNotFoundException
                                        // for a name that is no longer connected.
                                        var reader = rs[reader_name];

                                        // Collects every database whose list changed for this
                                        // reader, so one notification covers all of them.
                                        List<string>? db_names = new List<string>();

                                        // No database requested, remove every assignation of this card.
                                        if (request.Databases.Length == 0)
                                        {
                                            foreach (var account in _config.Accounts)
                                            {
                                                foreach (var dbPair in account.Value.Databases)
                                                {
                                                    if (dbPair.Value.AssignedCards != null &&
                                                        dbPair.Value.AssignedCards.Contains(reader.ParsedICC))
                                                    {
                                                        Models.Database found_db = account.Value.Databases[dbPair.Key];
                                                        db_names.Add(found_db.Name);
                                                        found_db.AssignedCards.Remove(reader.ParsedICC);
                                                        Console.WriteLine(
                                                            "[USER ACTION] ASSIGNATION REQUEST... REMOVED ASSIGNATION " +
                                                            reader.ReaderName + " from " + found_db.Name);
                                                        _config.TryAccountsOperation("update", account.Key,
                                                            found_db, found_db.Name,
                                                            account.Value.Databases[dbPair.Key]);
                                                    }
                                                }
                                            }
                                        }

                                        // Each requested name triggers a full pass over all
                                        // databases, so the removal branch below runs once per
                                        // requested name; after the first pass the card is already
                                        // gone, so later passes change nothing.
                                        foreach (string db in request.Databases)
                                        {
                                            foreach (var account in _config.Accounts)
                                            {
                                                foreach (var dbPair in account.Value.Databases)
                                                {
                                                    // Is requested database_name, must add to assigned
                                                    if (dbPair.Key == db)
                                                    {
                                                        Models.Database found_db = account.Value.Databases[dbPair.Key];
                                                        // If null AssignedCards not serialized by older versions, create a new list on update.
                                                        found_db.AssignedCards ??= new List<string>();
                                                        // Check if card already exists, don't add it again..
                                                        if (!found_db.AssignedCards.Contains(reader.ParsedICC))
                                                        {
                                                            db_names.Add(found_db.Name);
                                                            found_db.AssignedCards.Add(reader.ParsedICC);
                                                            Console.WriteLine("[USER ACTION] ASSIGNATION REQUEST... ADDED ASSIGNATION " +
                                                                              reader.ReaderName + " to " +
                                                                              found_db.Name);
                                                        }

                                                        // Written back even when the card was already
                                                        // present, because found_db is a struct copy and the
                                                        // list may just have been created.
                                                        _config.TryAccountsOperation("update", account.Key, found_db,
                                                            found_db.Name, account.Value.Databases[dbPair.Key]);
                                                    }
                                                    else if (!request.Databases.Contains(dbPair.Key))
                                                    {
                                                        // Is another db_Name, must delete assignation.
                                                        if (dbPair.Value.AssignedCards != null)
                                                        {
                                                            // The copy shares its AssignedCards list with the
                                                            // stored entry, so the Remove below already changes
                                                            // the stored list before the update call.
                                                            if (dbPair.Value.AssignedCards.Contains(reader.ParsedICC))
                                                            {
                                                                Models.Database found_db = account.Value.Databases[dbPair.Key];
                                                                db_names.Add(found_db.Name);
                                                                found_db.AssignedCards.Remove(reader.ParsedICC);
                                                                Console.WriteLine(
                                                                    "[USER ACTION] ASSIGNATION REQUEST... REMOVED ASSIGNATION " +
                                                                    reader.ReaderName + " from " + found_db.Name);
                                                                _config.TryAccountsOperation("update", account.Key,
                                                                    found_db, found_db.Name,
                                                                    account.Value.Databases[dbPair.Key]);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Databases that did not change produce no notification.
                                        if (db_names.Count > 0)
                                            NotifyAssignationChange(db_names.ToArray(), reader_name);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("UIListener error AssignationRequest " + ex.Message + ex.StackTrace);
                            }

                            break;
                        }

                        // Resyncs the first account's databases with the partner's list: databases
                        // the partner no longer returns are removed and their cards unassigned
                        // through the removal event, and new ones are added.
                        case "TriggerDatabasesUpdate":
                        {
                            Console.WriteLine("UIListener TriggerDatabasesUpdate: Starting..");
                            Console.WriteLine("[USER ACTION] TRIGGER DATABASES UPDATE");

                            try
                            {
                                // Only the first account is used, on the assumption that it is the
                                // partner account; with no accounts, First throws and the catch
                                // below logs it.
                                var fetched = AccountHelper.GetDatabasesFromPartner(_config.Accounts.First().Value, out var dbsIn);
                                if (!fetched)
                                {
                                    Console.WriteLine("UIListener TriggerDatabasesUpdate: " +
                                                      "Skipping as partner fetch failed..");
                                    DatabaseChangeEventHandler(null, DATABASE_EVENT.PARTNER_AUTH_ERROR);
                                    break;
                                }

                                var account = _config.Accounts.First().Value;
                                // Removal fires DATABASE_REMOVED, which unassigns that database's
                                // cards from readers and requests a status broadcast.
                                foreach (var pair in account.Databases)
                                {
                                    if (!dbsIn.ContainsKey(pair.Key))
                                    {
                                        _config.TryAccountsOperation("remove", _config.Accounts.First().Key, null,
                                            pair.Key, null);
                                        DatabaseChangeEventHandler(pair.Value, DATABASE_EVENT.DATABASE_REMOVED);
                                    }
                                }

                                // Added with the value from the partner; existing databases keep
                                // their local settings.
                                foreach (var pair in dbsIn)
                                {
                                    if (!account.Databases.ContainsKey(pair.Key))
                                    {
                                        _config.TryAccountsOperation("add", _config.Accounts.First().Key, pair.Value,
                                            pair.Key, null);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(
                                    "UIListener TriggerDatabasesUpdate: Error fetching Databases " + ex.Message + " " +
                                    ex.StackTrace);
                            }

                            break;
                        }

                        // Clears one acknowledged error key and replies with the updated status;
                        // an unknown key changes nothing but still gets a status reply.
                        case "OkError":
                        {
                            string code = data.Body;
                            Console.WriteLine("[USER ACTION] ACCEPT ERROR " + code);
                            lock (_errorsLock)
                            {
                                if (_errorMessages.Contains(code))
                                    _errorMessages.Remove(code);
                                // Built while _errorsLock is held; GetStatusTask takes the same
                                // lock, which works because C# locks are reentrant on the same
                                // thread.
                                res = GetStatusTask();
                                break;
                            }
                        }

                        // Body is a reader name; this flags that reader for a card download and
                        // resets its progress, under the readers lock.
                        case "ReadDriverCard":
                        {
                            Console.WriteLine("[WebUIListener] ReadDriverCard");

                            try
                            {
                                lock (_config.ReadersLock)
                                {
                                    var rs = _rl!.GetReaders();
                                    var reader = rs[data.Body];
                                    // A reader already flagged for download is left as it is, so a
                                    // repeated request does not reset progress that is under way.
                                    if (!reader.Download)
                                    {
                                        reader.Status = (int)CardState.CARD_NONE;
                                        reader.Completion = 0;
                                        reader.Download = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("UIListener error ReadDriverCard " + ex.Message + ex.StackTrace);
                            }

                            break;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("[WebUIListener] Invalid command " + json);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" WebUIListener error processJSON() " + ex.Message + ex.StackTrace);
            }

            // Only commands that set res.Name produce a reply string; all others return the empty
            // string.
            if (!string.IsNullOrEmpty(res.Name))
            {
                result = JsonConvert.SerializeObject(res,
                    new JsonSerializerSettings()
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    });
            }

            return result;
        }

        /// <summary>
        /// Rejects a client that has no HTTP upgrade request or an Origin header that is not
        /// exactly one of the five listed values; accepted clients are recorded and sent a status
        /// snapshot at once.
        /// </summary>
        private void ClientConnected(object? sender, ConnectionEventArgs args)
        {
            try
            {
                if (sender != null)
                {

                    // Without the upgrade request there is no Origin to check, so the client is
                    // dropped.
                    if (args.HttpRequest == null)
                    {
                        _server?.DisconnectClient(args.Client.Guid);
                        Console.WriteLine("[WebUIListener] ClientConnected rejecting client");
                        return;
                    }

                    Console.WriteLine("[WebUIListener] ClientConnected from: " + args.HttpRequest.Headers["Origin"]);

                    // Exact string comparison, so any difference in scheme, host, port or a
                    // trailing slash leads to rejection.
                    if ((args.HttpRequest.Headers["Origin"] != "https://my3-tools.cardtools.example") &&
                        (args.HttpRequest.Headers["Origin"] != "https://alpha3-tools.cardtools.example") &&
                        (args.HttpRequest.Headers["Origin"] != "https://tacho-tools.cardtools.example") &&
                        (args.HttpRequest.Headers["Origin"] != "https://tools.cardtools.example") &&
                        (args.HttpRequest.Headers["Origin"] != "https://mypreview-tools.cardtools.example"))
                    {
                        _server?.DisconnectClient(args.Client.Guid);
                        Console.WriteLine("[WebUIListener] ClientConnected rejecting client");
                        return;
                    }

                    // Recorded before the first send, so the client also receives broadcasts from
                    // the notification loop from now on.
                    _acceptedClients.TryAdd(args.Client.Guid, true);
                    
                    // The first snapshot goes only to this client and does not pass through the
                    // notification queue.
                    _server?.SendAsync(args.Client.Guid,
                        JsonConvert.SerializeObject(GetStatusTask(),
                            new JsonSerializerSettings()
                            {
                                ContractResolver = new CamelCasePropertyNamesContractResolver()
                            })
                    );
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WebUIListener] ClientConnected exception: " + ex.Message + ex.StackTrace);
            }
            
            // Logged after the try block, so rejected clients are logged here too when logging is
            // on.
            if (_config.WebServiceLogger)
                Console.WriteLine("[WebUIListener] Client connected: " + args.Client.Guid);
        }
        
        /// <summary>
        /// Removing the Guid stops broadcasts to this client; nothing else is kept per client.
        /// </summary>
        private void ClientDisconnected(object? sender, DisconnectionEventArgs args)
        {
            _acceptedClients.TryRemove(args.Client.Guid, out _);
            if (_config.WebServiceLogger)
                Console.WriteLine("[WebUIListener] Client disconnected: " + args.Client.Guid);
        }

        /// <summary>
        /// Handles one frame from a client: frames from clients not in the accepted set are
        /// dropped, and the others go through ProcessJson, whose non-empty result is sent back to
        /// the sender only.
        /// </summary>
        private void MessageReceived(object? sender, MessageReceivedEventArgs args)
        {
            if(sender == null)
                return;

            // Covers clients rejected in ClientConnected whose frames still arrive before the
            // disconnect completes.
            if (!_acceptedClients.ContainsKey(args.Client.Guid))
                return;

            if (_config.WebServiceLogger)
                Console.WriteLine($"[WebUIListener] MessageReceived from {args.Client.Guid} data: {(args.Data.Array == null ? 0 : args.Data.Array.Length)} bytes");

            // A null buffer becomes an empty array; that fails to parse, and ProcessJson logs the
            // error and returns no reply.
            var resp = ProcessJson(args.Data.Array ?? Array.Empty<byte>());
            if (resp != "")
            {
                if (_config.WebServiceLogger)
                    Console.WriteLine($"[WebUIListener] MessageReceived SendAsync to {args.Client.Guid} message: {resp}");
            
                _server?.SendAsync(args.Client.Guid, resp);
            }
        }

        /// <summary>
        /// Lists the non-hidden subfolders of one directory for the folder picker, applying
        /// per-platform filters that hide system locations.
        /// </summary>
        private static IList<DirectoryInfo> GetNonHiddenFolders(DirectoryInfo baseDirectory)
        {
            var dirs = new List<DirectoryInfo>();

            // At the Linux root only home and media (exact names) and names containing var, mnt,
            // opt or usr are kept; since these are substring checks, a name such as "myvar" also
            // passes.
            if (Program.IsLinux())
            {
                // Below the root every non-hidden directory is listed.
                if (baseDirectory.Name == "/")
                    dirs.AddRange(baseDirectory.GetDirectories("", SearchOption.TopDirectoryOnly).Where(w =>
                    (w.Attributes & FileAttributes.Hidden) == 0 &&
                    (w.Name.Equals("home") ||
                    w.Name.Equals("media") ||
                    w.Name.Contains("var") ||
                    w.Name.Contains("mnt") ||
                    w.Name.Contains("opt") ||
                    w.Name.Contains("usr"))));
                else
                    dirs.AddRange(baseDirectory.GetDirectories("", SearchOption.TopDirectoryOnly).Where(w =>
                    (w.Attributes & FileAttributes.Hidden) == 0));
            }
            else
            {
                // On Windows the Windows and Users folders and any name containing "Program Files"
                // are hidden, so both "Program Files" and "Program Files (x86)" are left out.
                dirs.AddRange(baseDirectory.GetDirectories("", SearchOption.TopDirectoryOnly).Where(w =>
                (w.Attributes & FileAttributes.Hidden) == 0 &&
               !w.Name.Equals("Windows") &&
               !(w.Name.Equals("Users")) &&
               !(w.Name.Contains("Program Files"))));
            }

            return dirs;
        }
        
        /// <summary>
        /// Sends the new assignments for one reader to the reader listener given at construction.
        /// </summary>
        private void NotifyAssignationChange(string[] databases, string readerName)
        {
            _readerListener.ChangeReaderAssignations(readerName, databases);
        }
        
        /// <summary>
        /// Turns a connection-manager event into a status broadcast. A partner auth failure also
        /// records an error key, and a removed database also has its cards unassigned from the
        /// readers holding them.
        /// </summary>
        private void DatabaseChangeEventHandler(object? database, DATABASE_EVENT newEvent)
        {
            if (_config.WebServiceLogger)
                Console.WriteLine("[WebUIListener] NEW DATABASE EVENT: " + newEvent);
            switch (newEvent)
            {
                // The key goes into the error set, shows in every status until a client sends
                // OkError with it, and is added only once however often the failure repeats.
                case DATABASE_EVENT.PARTNER_AUTH_ERROR:
                {
                    lock (_errorsLock)
                    {
                        _errorMessages.Add("errors.partner_auth_error");
                    }
                    AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
                    break;
                }
                // These events change only what the status shows, so a broadcast is all they need.
                case DATABASE_EVENT.NEW_OPERATION:
                case DATABASE_EVENT.DOWNLOADED_FILES:
                case DATABASE_EVENT.STATUS_CHANGED:
                case DATABASE_EVENT.CONFIG_CHANGED:
                    AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
                    break;

                // The sender is the removed database boxed as an object; the cast gives null when
                // there is none, for example from the calls in ProcessJson that pass null.
                case DATABASE_EVENT.DATABASE_REMOVED:
                {
                    // Unboxing into Nullable works only for a boxed Models.Database or null;
                    // another type throws InvalidCastException.
                    var db = (Models.Database?)database;
                    if (db.HasValue)
                    {
                        // Must unassign cards from this database.
                        var rs = _rl!.GetReaders();
                        var readersToUpdate = new Dictionary<string, List<string>>();
                        // The map is built under RemoveDatabaseLock, but the readers are notified
                        // after it is released.
                        lock (_config.RemoveDatabaseLock)
                        {
                            foreach (var pair in rs.Where(pair =>
                                         db.Value.AssignedCards != null && db.Value.AssignedCards.Contains(pair.Value.ParsedICC)))
                            {
                                if (readersToUpdate.TryGetValue(pair.Value.ReaderName, out var dbName))
                                {
                                    dbName?.Add(db.Value.Name);
                                }
                                else
                                {
                                    readersToUpdate.Add(pair.Value.ReaderName, new List<string>(1) { db.Value.Name });
                                }
                            }
                        }

                        // Each reader gets the removed database's name in its list, so the reader
                        // listener can drop that assignment.
                        foreach (var pair in readersToUpdate)
                        {
                            // Notify this reader's client
                            _readerListener.ChangeReaderAssignations(pair.Key, pair.Value.ToArray());
                        }
                    }

                    AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
                    break;
                }
                default:
                    AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
                    break;
            }
        }

        /// <summary>
        /// Turns card-reader events into a status broadcast; READ_CARD_INITIAL_DATA also runs the
        /// single-account auto-assign, as AddAccount does. Every path ends by requesting one
        /// SEND_STATUS.
        /// </summary>
        private void CardChangeEventHandler(object? sender, CARD_EVENT newEvent)
        {
            if (_config.WebServiceLogger)
                Console.WriteLine("[WebUIListener] NEW CARD EVENT: " + newEvent);
            switch (newEvent)
            {
                // Events that change only the readers' displayed state.
                case CARD_EVENT.READ_CARD_INFO:
                case CARD_EVENT.DOWNLOAD_DRIVER_CARD_DATA:
                case CARD_EVENT.CLEAR_CARD_INFO:
                case CARD_EVENT.READER_CONNECTED:
                case CARD_EVENT.READER_DISCONNECTED:
                case CARD_EVENT.CARD_ASSIGNATION_CHANGED:
                    AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
                    return;

                // Runs when a card's first data has been read, so a newly inserted card is
                // assigned before the next status snapshot.
                case CARD_EVENT.READ_CARD_INITIAL_DATA:
                {
                    // Auto assign when in single account, card reader and db
                    if (_config.AutoAssign)
                    {
                        if (_config.Accounts.Count == 1 &&
                            _config.Accounts.First().Value.IsPartner == false &&
                            _config.Accounts.First().Value.Databases.Count == 1)
                        {
                            lock (_config.ReadersLock)
                            {
                                var config_first = _config.Accounts.First();
                                var rs = _rl!.GetReaders();
                                var db_first = config_first.Value.Databases.First().Value;
                                foreach (var pair in rs)
                                {
                                    var reader = pair.Value;
                                    if (reader.Card == Reader.CardType.CARD_TACHO_COMPANY ||
                                        reader.Card == Reader.CardType.CARD_TACHO_DRIVER)
                                    {
                                        if (db_first.AssignedCards != null &&
                                            !db_first.AssignedCards.Contains(reader.ParsedICC))
                                        {
                                            db_first.AssignedCards!.Add(reader.ParsedICC);
                                            NotifyAssignationChange(new[] { db_first.Name }, reader.ReaderName);
                                        }
                                    }
                                }

                                _config.TryAccountsOperation("update", config_first.Key, db_first, db_first.Name,
                                    config_first.Value.Databases.First().Value);
                            }
                        }
                    }
                    AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
                    return;
                }
            }
            // Any other card event also requests a broadcast.
            AddNotification(NOTIFICATION_EVENT.SEND_STATUS);
        }

        /// <summary>
        /// Queues a notification, or drops it: with no connected clients nothing is queued, so an
        /// event that happens while the UI is closed is not replayed later; the snapshot sent on
        /// connect covers it instead.
        /// </summary>
        private void AddNotification(NOTIFICATION_EVENT newEvent, Guid toClient = default)
        {
            // Dereferences the server, so an event that arrives before ListenerThread has created
            // it throws here, in the caller's thread.
            if (_server!.ListClients().ToArray().Length == 0)
                return;

            // An event already pending is not queued again, so a burst of card events within one
            // loop period leads to a single status send.
            if (_notifications.ContainsKey(newEvent))
                return;

            // No caller in this class passes toClient, so every notification uses Guid.Empty and
            // is broadcast.
            bool tryAdd = _notifications.TryAdd(newEvent, toClient);
            Console.WriteLine("[AddNotification] tryAdd success: " + tryAdd);
        }

        /// <summary>
        /// Creates and starts the server on its own thread; its three handlers are attached before
        /// Start, so the first connection already goes through the origin check.
        /// </summary>
        private void ListenerThread(object? o)
        {
            Console.WriteLine("[WebUIListener] Start");
            // Bound to the loopback interface with SSL off (third argument false), so only
            // processes on this machine can connect.
            _server = new WatsonWsServer("127.0.0.1", 60368, false);
            _server.ClientConnected += ClientConnected;
            _server.ClientDisconnected += ClientDisconnected;
            _server.MessageReceived += MessageReceived;
            _server.Start();
        }

        /// <summary>
        /// Background loop that every second takes each pending notification, builds one status
        /// snapshot for it and sends it to its target or to all accepted clients, until the token
        /// passed by Start is cancelled.
        /// </summary>
        private void NotificationEventsThread(object? data)
        {
            if(data == null)
                return;
            CancellationToken token = (CancellationToken)data;
            // Cancellation is checked once per pass; WaitOne returns early when Stop cancels, so
            // the loop ends within one pass.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!_notifications.IsEmpty)
                    {
                        if (_config.WebServiceLogger)
                            Console.WriteLine("[WebUIListener] NotificationEventsThread _notifications list: " + _notifications);
                        // Enumerating a ConcurrentDictionary while removing from it does not
                        // throw; entries added during the pass may or may not be seen in it.
                        foreach (var pair in _notifications)
                        {
                            // Taken out before the status is built, so an event arriving meanwhile
                            // is sent on the next pass.
                            _notifications.TryRemove(pair.Key, out _);
                            if (_config.WebServiceLogger)
                                Console.WriteLine("[WebUIListener] NotificationEventsThread notification: " + pair);
                                
                            string message = "";
                            // Both branches build the same status message; SEND_STATUS is the only
                            // event queued in this class.
                            switch (pair.Key)
                            {
                                case NOTIFICATION_EVENT.SEND_STATUS:
                                    message = JsonConvert.SerializeObject(GetStatusTask(),
                                        new JsonSerializerSettings()
                                        {
                                            ContractResolver = new CamelCasePropertyNamesContractResolver()
                                        });
                                    break;
                                default:
                                    message = JsonConvert.SerializeObject(GetStatusTask(),
                                        new JsonSerializerSettings()
                                        {
                                            ContractResolver = new CamelCasePropertyNamesContractResolver()
                                        });
                                    break;
                            }

                            try
                            {
                                // A targeted notification whose client has since disconnected or
                                // was never accepted is skipped without sending.
                                if (pair.Value != Guid.Empty)
                                {
                                    if (!_acceptedClients.ContainsKey(pair.Value))
                                        continue;
                                    if (_config.WebServiceLogger)
                                        Console.WriteLine($"[WebUIListener] NotificationEventsThread SendAsync to {pair.Value} message: {message}");
                                    _server!.SendAsync(pair.Value, message, token: token);
                                }
                                else
                                {
                                    // The client list is filtered by the accepted set and copied
                                    // to an array, so clients that connect or leave during the
                                    // loop do not affect it.
                                    foreach (var client in _server!.ListClients().Where(c => _acceptedClients.ContainsKey(c.Guid)).ToArray())
                                    {
                                        if (_config.WebServiceLogger)
                                            Console.WriteLine($"[WebUIListener] NotificationEventsThread SendAsync to {client} message: {message}");
                                        _server!.SendAsync(client.Guid, message, token: token);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("[WebUIListener] NotificationEventsThread SendAsync exception: " + ex.Message + " " + ex.StackTrace);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[WebUIListener] NotificationEventsThread exception: " + ex.Message + " " + ex.StackTrace);
                }

                // Sleeps up to one second; this sets the delay between an event and the status
                // broadcast it causes.
                token.WaitHandle.WaitOne(1000);
            }
        }

        /// <summary>
        /// Stores the reader listener and connection manager, subscribes to their events and starts
        /// the server thread and the notification loop; Stop needs this to have run, since it
        /// cancels the token source created here.
        /// </summary>
        public void Start(IReaderListener reader, IDatabaseConnectionManager downloaderManager)
        {
            _cts = new CancellationTokenSource();
            _rl = reader;
            _dcm = downloaderManager;
            // _rl and _dcm are assigned before the subscriptions, because the handlers use them as
            // soon as an event fires.
            _rl.CardChangeEvent += CardChangeEventHandler;
            _dcm.DatabaseChangeEvent += DatabaseChangeEventHandler;

            // Background thread, so it does not keep the process alive at exit.
            _tUiListener = new Thread(ListenerThread) { IsBackground = true };
            _tUiListener.Start();
            
            // The token is passed as the thread argument; NotificationEventsThread returns at once
            // if it receives null.
            _tNotificationsListener = new Thread(NotificationEventsThread) { IsBackground = true };
            _tNotificationsListener.Start(_cts.Token);
        }
        
        /// <summary>
        /// Stops the server first, so no new messages are processed, then cancels the notification
        /// loop, which ends after its current pass.
        /// </summary>
        public void Stop()
        {
            _server?.Stop();
            // Throws NullReferenceException if Start was never called, since _cts is created only
            // there.
            _cts!.Cancel();
        }
    }
}
