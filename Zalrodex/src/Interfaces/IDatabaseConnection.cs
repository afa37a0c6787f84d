/*
 * Contract for a single database connection. It covers authenticating, starting, stopping and
 * reconnecting, recording status changes and operation results, and raising DatabaseChangeEvent.
 */
using Zalrodex.Models;
using System;

namespace Zalrodex.Interfaces;

public interface IDatabaseConnection
{
    event EventHandler<DATABASE_EVENT> DatabaseChangeEvent;

    void Authenticate();

    void Start();

    void AnalyzeOperationResponse(OPERATION_STATUS response, bool isFromCheckCredentials = false, bool updateMaster = true);

    void Stop();

    void Reconnect();

    void ChangeStatus(DATABASE_STATUS status, string? errorMessage = null);

    void UpdateDatabase(Models.Database db);
}
