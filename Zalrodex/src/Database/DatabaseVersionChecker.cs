/*
 * Maps application version strings to schema versions and applies or reverses SQLite schema
 * migrations according to the stored user_version. Migrations run forward in order from the stored
 * version, while a rollback reverses only the single migration mapped to the given version.
 */
using Zalrodex.Database.Migrations;
using Zalrodex.Interfaces;

namespace Zalrodex.Database;

public class DatabaseVersionChecker(IConfig config) : IDatabaseVersionChecker
{
    private readonly IConfig _config = config;

    private readonly SortedDictionary<string, int> Versions = new()
    {
        { "6.1.4", 1 },
        { "6.1.10", 1 },
        { "6.2.0", 2 },
        { "6.3.0", 3 }
    };

    public void CheckAndRunMigrations(IConfig config, ISqLiteDatabase sqLiteDatabase)
    {
        // Every if below tests this one value: version 0 runs migrations 0, 1 and 2, version 1
        // runs 1 and 2, version 2 runs 2, and any higher version runs none.
        int userVersion = sqLiteDatabase.GetUserVersion();

        if (userVersion == 0)
        {
            new Migration0(_config, sqLiteDatabase).Run();
            new Migration1(_config, sqLiteDatabase).Run();
            new Migration2(_config, sqLiteDatabase).Run();
        }

        if (userVersion == 1)
        {
            new Migration1(_config, sqLiteDatabase).Run();
            new Migration2(_config, sqLiteDatabase).Run();
        }

        if (userVersion == 2)
        {
            new Migration2(_config, sqLiteDatabase).Run();
        }
    }

    public void CheckAndRunRollbacks(int userVersion, ISqLiteDatabase sqLiteDatabase)
    {
        if (userVersion == 1)
        {
            new Migration1(_config, sqLiteDatabase).Rollback();
        }

        if (userVersion == 2)
        {
            new Migration2(_config, sqLiteDatabase).Rollback();
        }
    }

    public void PerformRollback(Version versionToRollback, ISqLiteDatabase sqLiteDatabase)
    {
        Console.WriteLine("[DatabaseVersionChecker] PerformRollback running..:");
        try
        {
            
            if (Versions.TryGetValue(versionToRollback.ToString(), out var rollbackToVersion))
            {
                CheckAndRunRollbacks(rollbackToVersion, sqLiteDatabase);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("[PerformRollback] Exception..: " + e.StackTrace + " " + e.Message);
            throw;
        }
        
        
    }
    
}
