/*
 * Contract for bringing the SQLite schema to the expected version by running migrations forward or
 * rolling them back.
 */
using System;

namespace Zalrodex.Interfaces;

public interface IDatabaseVersionChecker
{
    void CheckAndRunMigrations(IConfig config, ISqLiteDatabase sqLiteDatabase);
    void CheckAndRunRollbacks(int userVersion, ISqLiteDatabase sqLiteDatabase);
    void PerformRollback(Version versionToRollback, ISqLiteDatabase sqLiteDatabase);
}
