using Zalrodex.Models;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Zalrodex.Encryption;
using Zalrodex.Util;
using Microsoft.Data.Sqlite;
using Zalrodex.Readers;
using Zalrodex.Database;
using System.IO.Compression;
using System.IO;
using Zalrodex.Readers.PCSC;

namespace Zalrodex.Interfaces;

/// <summary>
/// Shared service settings plus the lock objects used across components. Setters change only
/// memory; persisting happens through PushAccountsToDatabase and the SQLite layer.
/// </summary>
public interface IConfig
{
    /// <summary>
    /// Salt is used as an extra element on the encryption/decryption of sensitive data.
    /// </summary>
    string Salt { get; set; }

    /// <summary>
    /// Enables the automatic assignment of database for specific readers
    /// </summary>
    bool AutoAssign { get; set; }

    /// <summary>
    /// Directory path where all the downloaded files are going to be stored
    /// </summary>
    string DownloadDir { get; set; }

    /// <summary>
    /// Minimum size limit of the download files (in MB)
    /// </summary>
    int DownloadSize { get; set; }

    /// <summary>
    /// MyAdmin server host for the MyAdmin API calls
    /// </summary>
    string MyServer { get; set; }

    /// <summary>
    /// If enabled, files will be downloaded to the same folder (driver and vehicle inside the same folder)
    /// </summary>
    bool DownloadFolderNoDrvVehSplit { get; set; }

    /// <summary>
    /// Accounts keyed by account id; stored encrypted, with a key derived from the fingerprint,
    /// which includes Salt.
    /// </summary>
    ConcurrentDictionary<string, Account> Accounts { get; set; }

    SortedDictionary<string, Reader> Readers { get; set; }

    public object StateInformation { get; }

    /// <summary>
    /// Messages waiting for each database name; filled by EnqueueMessage.
    /// </summary>
    ConcurrentDictionary<string, ConcurrentQueue<object>> OutgoingMessageDic { get; internal set; }

    object ReadersLock { get; internal set; }

    /// <summary>
    /// Card polling timing values; their units are fixed by the consumers that read them.
    /// </summary>
    int IntervalCardUpdate { get; set; }
    int IntervalCardInUse { get; set; }
    int IntervalCardIdle { get; set; }
    int CardWaitChangeToAvailable { get; set; }

    int IntervalFastDBConnection { get; set; }

    int IntervalUpload { get; set; }

    int IntervalDownload { get; set; }

    int IntervalCheckCredentials { get; set; }

    bool LisleEnabled { get; set; }

    /// <summary>
    /// Separate lock objects let each kind of operation be serialized on its own without blocking
    /// the others.
    /// </summary>
    object RemoveDatabaseLock { get; internal set; }

    /// <summary>
    /// The duration (in seconds, the unit of Parser.time()) that specifies how long a card must remain inactive before it is considered as not in use.
    /// This is typically used to manage scenarios where a Tachograph Reader's state appears as non-idle, yet there is no active 
    /// connection to a card. It ensures that any temporary inactivity does not prematurely classify the card as disconnected.
    /// </summary>
    int CardActivityThreshold { get; set; }

    object GetTachoSettingsLock { get; internal set; }

    object GetUserLock { get; internal set; }
    string PASSSTR { get; internal set; }
    object MulticallDevicesLock { get; internal set; }
    object MulticallDriversLock { get; internal set; }
    object GetVersionLock { get; internal set; }
    object DownloadsLock { get; internal set; }
    object UploadsLock { get; internal set; }
    object GetSecurityGroupLock { get; internal set; }
    void InitConfigAccounts();

    void EnqueueMessage(object message, string databaseName);

    void PushAccountsToDatabase();

    void SetWebServiceLogger(bool newValue);

    /// <summary>
    /// Applies a named change to one account; the optional arguments are used only by some
    /// operations.
    /// </summary>
    void TryAccountsOperation(string operation, string accountKey, object? newValue = null, string? databaseKey = null, object? reference = null);

    ConfigResponse ToJSON(IDatabaseConnectionManager dcm);
    void FromNewConfig(ConfigResponse response);

    bool AddUserFromAccountForm(AccountForm accountForm);

    bool DeleteDatabasesFromArray(string[] databases);

    bool DeleteUserFromUserId(string userKey);
    /// <summary>
    /// Encrypts the configuration with the given password; Import must be given the same password
    /// to read it back.
    /// </summary>
    string Export(string password);

    /// <summary>
    /// Returns false when the password or data cannot be decoded.
    /// </summary>
    bool Import(string password, string cipherConfig);

    bool UseLogger { get; internal set; }
    bool WebServiceLogger { get; internal set; }
    void SetUseLogger(bool newValue);
}
