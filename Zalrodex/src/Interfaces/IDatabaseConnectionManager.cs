/*
 * Contract for the owner of all database connections. It keys them by the string that
 * DatabaseConnectionId builds from an account and a database, and starts them with a
 * caller-supplied CancellationTokenSource.
 */
using Zalrodex.Database;
using Zalrodex.Models;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Zalrodex.Interfaces;

public interface IDatabaseConnectionManager
{
    string DatabaseConnectionId(Account account, Models.Database database);
    event EventHandler<DATABASE_EVENT> DatabaseChangeEvent;

    void Start(CancellationTokenSource cts);

    void Stop();

    void Reconnect();

    ConcurrentDictionary<string, DatabaseConnection> DatabasesConnections { get; set; }

    uint LastPartnerFetch{ get; set; }
}
