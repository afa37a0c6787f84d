/*
 * Contract for a monitor that has a single Start entry point and no Stop.
 */
namespace Zalrodex.Interfaces;

public interface IServiceMonitor
{
    void Start();
}
