/*
 * Notification events; SEND_STATUS is the only member and is also the zero value.
 */
namespace Zalrodex;

public enum NOTIFICATION_EVENT
{
    SEND_STATUS
}
