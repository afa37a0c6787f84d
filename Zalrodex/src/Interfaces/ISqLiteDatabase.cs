/*
 * Contract for the service's SQLite store. It exposes the shared connection that the migrations
 * run on, the schema version, and reads and writes of the ServiceConfiguration settings and
 * accounts.
 */
using Zalrodex.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;

namespace Zalrodex.Interfaces;

public interface ISqLiteDatabase
{
    SqliteConnection Connection { get; }

    int GetUserVersion();
    void UpdateAccounts(string accounts);

    /// <summary>
    /// Takes only six of the settings and none of the intervals.
    /// </summary>
    void UpdateServiceConfiguration(string downloadDir, bool downloadFolderNoDrvVehSplit, int downloadSize, bool autoAssign, string myServer, bool webServiceLogger);

    /// <summary>
    /// Migration1 shows that the Accounts column holds JSON encrypted under FingerPrint.Value. The
    /// fingerprint value given here should therefore be the same one later given to
    /// GetServiceConfigurationsAccounts, or the stored accounts cannot be read back.
    /// </summary>
    void PushNewServiceConfiguration(string fingerPrintValue,
                                        ConcurrentDictionary<string, Account> accounts,
                                        string downloadDir,
                                        string myServer,
                                        bool useLogger,
                                        bool webServiceLogger,
                                        bool downloadFolderNoDrvVehSplit,
                                        bool lisleEnabled,
                                        int intervalCheckCredentials,
                                        int intervalUpload,
                                        int intervalDownload,
                                        int intervalFastDbConnection,
                                        int intervalCardUpdate,
                                        int intervalCardInUse,
                                        int intervalCardIdle,
                                        int cardWaitChangeToAvailable,
                                        int downloadSize,
                                        bool autoAssign);

    ConfigDTO GetDatabaseServiceConfigurations();

    ConcurrentDictionary<string, Account> GetServiceConfigurationsAccounts(string fingerPrintValue);
}
