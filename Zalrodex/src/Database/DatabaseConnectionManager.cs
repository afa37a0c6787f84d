/*
 * Keeps one DatabaseConnection per configured account/database pair in step with the
 * configuration, driven by a background loop that Start launches. Each pass wakes once a second,
 * or sooner on cancellation, and first runs timed housekeeping off stamps from Parser.time:
 * upgrade requests, console redirection, retrying databases in error, switching off UI logs and,
 * for a lone partner account, syncing its database list from the remote side. It then creates and
 * starts connections for new pairs, stops and drops connections whose pair is no longer
 * configured, and raises DatabaseChangeEvent for these changes. Stop and Reconnect work on the
 * same shared dictionary from the caller's thread.
 */
using Zalrodex.Interfaces;
using Zalrodex.Log;
using Zalrodex.Models;
using Zalrodex.Util;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;

namespace Zalrodex.Database
{
    public class DatabaseConnectionManager : IDatabaseConnectionManager
    {
        private readonly IConfig _config;
        private readonly IDatabaseVersionChecker _databaseVersionChecker;
        private readonly ISqLiteDatabase _sqLiteDatabase;

        private Thread? _tConnectionManager;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Parser.time stamps of the last run of each timed check. They start at zero, so each
        /// check runs on the first pass once the clock is past that check's interval.
        /// </summary>
        private uint _lastDatabasesWithErrorCheck;
        private uint _lastConsoleVerification;
        /// <summary>
        /// This stamp is refreshed only while UI logging is off, so it marks the last pass that saw
        /// it off.
        /// </summary>
        private uint _lastUiConsoleVerification;
        private uint _lastSwUpgradeRequest;

        public DatabaseConnectionManager(IConfig config, IDatabaseVersionChecker databaseVersionChecker,
            ISqLiteDatabase sqLiteDatabase)
        {
            _config = config;
            _databaseVersionChecker = databaseVersionChecker;
            _sqLiteDatabase = sqLiteDatabase;
        }

        /// <summary>
        /// Builds the dictionary key by joining username and database name with an underscore: user
        /// "ops" and database "fleet" give "ops_fleet". Creation, lookup and removal in the loop
        /// all rebuild keys through this method, so they must agree on it.
        /// </summary>
        public string DatabaseConnectionId(Account account, Models.Database database)
        {
            return account.Username + "_" + database.Name;
        }

        /// <summary>
        /// Shared between the manager thread and callers of Stop and Reconnect; the concurrent
        /// dictionary lets both sides add, remove and enumerate entries.
        /// </summary>
        public ConcurrentDictionary<string, DatabaseConnection> DatabasesConnections { get; set; } = [];

        /// <summary>
        /// Stamp of the last partner fetch. Setting it back to zero makes the next pass fetch
        /// again, once the clock is past 300.
        /// </summary>
        public uint LastPartnerFetch { get; set; }

        public event EventHandler<DATABASE_EVENT>? DatabaseChangeEvent;

        private void CheckConsoleLogs()
        {
            // Runs every 300; once output goes to the FileLogWriter, the UseLogger flag makes
            // later calls return at once until something clears it.
            if (_config.UseLogger) return;
            Console.WriteLine("[DATABASE_CONNECTION_MANAGER] " + "CheckConsoleLogs - switching to file");
            Console.SetOut(new FileLogWriter(_config));
            _config.UseLogger = true;
        }

        /// <summary>
        /// Rechecks credentials for each connection in error state, skipping the three listed error
        /// codes, and passes the answer to AnalyzeOperationResponse. The first WRONG_CREDENTIALS
        /// answer ends the loop, so the remaining connections wait for the next hourly run.
        /// </summary>
        private void CheckDatabasesWithError()
        {
            Console.WriteLine("[DATABASE_CONNECTION_MANAGER] CheckDatabasesWithError");
            try
            {
                foreach (var databaseConnection in DatabasesConnections.Values)
                {
                    if (databaseConnection.CurrentDatabase.Status == DATABASE_STATUS.error &&
                        databaseConnection.CurrentDatabase.Error != "errors.reseller_access_error" &&
                        databaseConnection.CurrentDatabase.Error != "errors.auth_error" &&
                        databaseConnection.CurrentDatabase.Error != "errors.user_lockout")
                    {
                        var credState = databaseConnection.CurrentGeotabClient.CheckCredentials();
                        databaseConnection.AnalyzeOperationResponse(credState.Status, true, true);
                        if (credState.Status == OPERATION_STATUS.OK)
                            Console.WriteLine("[DATABASE_CONNECTION_MANAGER] " +
                                              $"CheckDatabasesWithError database reconnected: {databaseConnection.CurrentDatabase.Name}");
                        else if (credState.Status == OPERATION_STATUS.WRONG_CREDENTIALS) break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[DATABASE_CONNECTION_MANAGER] " +
                                  $"CheckDatabasesWithError exception: {e.Message} {e.StackTrace}");
            }
            finally
            {
                // Set even when the loop throws, so a failing check is not repeated on the next
                // one-second pass.
                _lastDatabasesWithErrorCheck = Parser.time();
            }
        }

        private void DisableUILogs()
        {
            _config.WebServiceLogger = false;
            Console.WriteLine("[DATABASE_CONNECTION_MANAGER] Switching UI logs off automatically");
        }

        private void NotifyChange(DATABASE_EVENT newEvent, Models.Database? db = null)
        {
            // db is passed as the event sender; removals found by the config comparison pass none.
            DatabaseChangeEvent?.Invoke(db, newEvent);
        }

        private void DownloaderManagerThread(object? o)
        {
            // The token arrives boxed as the thread start argument that Start supplies.
            var ct = (CancellationToken)o!;
            Console.WriteLine("[DATABASE_CONNECTION_MANAGER] Start");
            while (!ct.IsCancellationRequested)
            {
                // Waits up to 1000 ms but returns early on cancellation, so the while check ends
                // the loop promptly.
                ct.WaitHandle.WaitOne(1000);

                try
                {
                    var now = Parser.time();
                    // A true result cancels the token source handed to Start, which ends this loop
                    // and signals the same token to the caller that owns it.
                    if (_lastSwUpgradeRequest + 300 < now)
                    {
                        var res = UpdateHelper.ApplicationGenericUpgradeRequest(_config, _sqLiteDatabase,
                            _databaseVersionChecker);
                        _lastSwUpgradeRequest = now;
                        if (res)
                            _cts?.Cancel();
                    }

                    if (_lastConsoleVerification + 300 < now)
                    {
                        CheckConsoleLogs();
                        _lastConsoleVerification = now;
                    }

                    if (_lastDatabasesWithErrorCheck + 3600 < now)
                    {
                        CheckDatabasesWithError();
                        _lastDatabasesWithErrorCheck = now;
                    }

                    // While UI logging stays on, the stamp is frozen. If a pass last saw it off at
                    // 1000, it is switched off on the first pass after 4600.
                    if (_config.WebServiceLogger)
                    {
                        if (_lastUiConsoleVerification + 3600 < now) DisableUILogs();
                    }
                    else
                    {
                        _lastUiConsoleVerification = now;
                    }

                    // Partner sync runs only when there is exactly one account, only if that
                    // account is a partner, and at most once per 300.
                    if (_config.Accounts.Count == 1)
                    {
                        var accountWithDatabases = _config.Accounts.First();
                        var acc = accountWithDatabases.Value;
                        if (acc.IsPartner && LastPartnerFetch + 300 < now)
                        {
                            Console.WriteLine("[DATABASE_CONNECTION_MANAGER] Fetching Partner databases...");
                            // The stamp is set before the fetch, so a failed fetch still waits the
                            // full interval before it is tried again.
                            LastPartnerFetch = now;
                            accountWithDatabases = _config.Accounts.First();
                            if (AccountHelper.GetDatabasesFromPartner(accountWithDatabases.Value, out var remoteDbs))
                            {
                                // Reads the account again after the remote call, so the comparison
                                // below uses the entry current at that point.
                                accountWithDatabases = _config.Accounts.First();
                                var remoteAccount = accountWithDatabases.Value;

                                var databases = new ConcurrentDictionary<string, Models.Database>();
                                // para las db que tengo :
                                foreach (var db in remoteAccount.Databases)
                                    // Se ha eliminado de mi server
                                    if (!remoteDbs.ContainsKey(db.Key))
                                    {
                                        // Local databases missing from the remote list are removed
                                        // from config. The removal step later in this pass drops
                                        // any connection whose pair is no longer configured.
                                        _config.TryAccountsOperation("remove",
                                            _config.Accounts.First().Key, null, db.Key);
                                        NotifyChange(DATABASE_EVENT.DATABASE_REMOVED, db.Value);
                                    }

                                // busco la ultima lista de db  
                                foreach (var remoteDb in remoteDbs)
                                    // compruebo si no la tengo
                                    // y si no es que se ha añadido
                                    if (!remoteAccount.Databases.ContainsKey(remoteDb.Key))
                                        _config.TryAccountsOperation("add",
                                            _config.Accounts.First().Key, remoteDb.Value, remoteDb.Key);
                            }
                            else
                            {
                                Console.WriteLine(
                                    "[DATABASE_CONNECTION_MANAGER] Fetchin partner accounts failed because auth exception...");
                                Console.WriteLine("[DATABASE_CONNECTION_MANAGER] Changing all databases to error...");
                                // Marks every connection with errors.auth_error, a code that
                                // CheckDatabasesWithError skips, so the hourly retry leaves these
                                // connections alone.
                                foreach (var databaseConn in DatabasesConnections)
                                    databaseConn.Value.ChangeStatus(DATABASE_STATUS.error, "errors.auth_error");
                                NotifyChange(DATABASE_EVENT.PARTNER_AUTH_ERROR);
                            }
                        }
                    }

                    // crear si no existe
                    foreach (var accountWithDatabases in _config.Accounts)
                    {
                        // New connections are collected first, then authenticated and started only
                        // after every database of this account is in the dictionary.
                        var newCons = new List<DatabaseConnection>();
                        var acc = accountWithDatabases.Value;
                        foreach (var database in acc.Databases)
                        {
                            // Stops early if the configuration loses all its accounts while this
                            // loop runs; the same check guards the start loop below.
                            if (_config.Accounts.Count == 0) break;
                            if (DatabasesConnections.ContainsKey(
                                    DatabaseConnectionId(accountWithDatabases.Value, database.Value))) continue;
                            // The connection receives the event's delegate value as it is now, so
                            // handlers subscribed to DatabaseChangeEvent later do not reach it.
                            var dbConn = new DatabaseConnection(_config, accountWithDatabases.Value,
                                database.Value, DatabaseConnectionId(accountWithDatabases.Value, database.Value),
                                accountWithDatabases.Key, DatabaseChangeEvent);
                            Console.WriteLine(
                                $"[DATABASE_CONNECTION_MANAGER] Adding database connection {DatabaseConnectionId(accountWithDatabases.Value, database.Value)}");
                            var success = DatabasesConnections.TryAdd(
                                DatabaseConnectionId(accountWithDatabases.Value, database.Value), dbConn);
                            Console.WriteLine($"[DATABASE_CONNECTION_MANAGER] New connection tryAdd success: {success}");
                            newCons.Add(dbConn);
                        }

                        foreach (var dbConn in newCons)
                        {
                            if (_config.Accounts.Count == 0) break;
                            dbConn.Authenticate();
                            dbConn.Start();
                        }
                    }

                    // Gathers the keys with no matching account/database pair before removing any
                    // of them. When there are no accounts at all, every connection is gathered.
                    var removeDownloaders = new ArrayList();
                    foreach (var downloader in DatabasesConnections.Keys)
                    {
                        var found = false;
                        if (_config.Accounts.Count == 0)
                            removeDownloaders.Add(downloader);
                        else
                        {
                            foreach (var accountWithDatabases in _config.Accounts)
                            {
                                var acc = accountWithDatabases.Value;
                                found = acc.Databases.Any(database => downloader
                                                                      == DatabaseConnectionId(
                                                                          accountWithDatabases.Value, database.Value));
                                if (found) break;
                            }

                            if (!found)
                                removeDownloaders.Add(downloader);
                        }
                    }

                    // eliminar conexiones que no coincidan con la configuracion
                    foreach (string downloader in removeDownloaders)
                    {
                        DestroyDatabaseConnection(downloader);
                        // Raised once per removed connection, with no database attached.
                        NotifyChange(DATABASE_EVENT.DATABASE_REMOVED);
                    }
                }
                catch (ThreadAbortException)
                {
                    Console.WriteLine("[DATABASE_CONNECTION_MANAGER] Thread Terminated");
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure is logged, and the loop moves on to the next pass.
                    Console.WriteLine($"[DATABASE_CONNECTION_MANAGER] {e}");
                }
            }
        }

        /// <summary>
        /// The indexer throws if the key is gone, so callers pass keys just read from the
        /// dictionary. The connection is stopped before it leaves the dictionary.
        /// </summary>
        private void DestroyDatabaseConnection(string downloader)
        {
            Console.WriteLine($"[DATABASE_CONNECTION_MANAGER] Removing database connection {downloader}");
            DatabasesConnections[downloader].Stop();
            var success = DatabasesConnections.TryRemove(downloader, out _);
            Console.WriteLine($"[DATABASE_CONNECTION_MANAGER] tryRemove success: {success}");
        }

        /// <summary>
        /// The caller owns the token source, which both Stop and a true upgrade result cancel. The
        /// thread is a background thread, so it does not keep the process alive on exit.
        /// </summary>
        public void Start(CancellationTokenSource cts)
        {
            _cts = cts;
            _tConnectionManager = new Thread(DownloaderManagerThread)
            {
                IsBackground = true
            };
            _tConnectionManager.Start(_cts.Token);
        }

        /// <summary>
        /// Needs Start to have run first, since _cts is dereferenced without a null check. Each
        /// connection is stopped in its own try, so one failure does not skip the rest, and the
        /// dictionary keeps its entries.
        /// </summary>
        public void Stop()
        {
            if (!_cts!.IsCancellationRequested)
                _cts.Cancel();
            foreach (var downloader in DatabasesConnections.Values)
                try
                {
                    downloader.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
        }

        /// <summary>
        /// Stops and forgets every connection without cancelling the loop. The next pass, within
        /// about a second, finds no keys and rebuilds, authenticates and starts each connection
        /// from config.
        /// </summary>
        public void Reconnect()
        {
            foreach (var downloader in DatabasesConnections.Values)
                try
                {
                    downloader.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

            DatabasesConnections.Clear();
        }
    }
}
