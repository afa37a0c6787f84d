/*
 * One schema step: Run moves the SQLite schema forward and Rollback undoes it.
 */
namespace Zalrodex.Interfaces;

public interface IMigration
{
    void Run();
    void Rollback();
}
