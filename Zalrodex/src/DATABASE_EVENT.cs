/*
 * Lists the kinds of change carried by the DatabaseChangeEvent events of the database connection
 * interfaces.
 */
namespace Zalrodex;

public enum DATABASE_EVENT
{
    NEW_OPERATION, DATABASE_REMOVED, DOWNLOADED_FILES, STATUS_CHANGED, CONFIG_CHANGED, PARTNER_AUTH_ERROR
}
