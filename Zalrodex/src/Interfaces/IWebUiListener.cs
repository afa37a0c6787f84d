/*
 * Contract for the web UI server, started with the reader listener and the database connection
 * manager it works with.
 */
namespace Zalrodex.Interfaces;

public interface IWebUiListener
{
    void Start(IReaderListener reader, IDatabaseConnectionManager downloaderManager);
    void Stop();
}
