/*
 * Connection states passed to IDatabaseConnection.ChangeStatus, from connected and connecting
 * through error to disabled.
 */
namespace Zalrodex;

public enum DATABASE_STATUS
{
    connected, connecting, error, disabled, unknown, connectedWithWarnings
}
