/*
 * Ways to end or reset a card connection, passed to ISmartCard.Disconnect and Reconnect.
 */
namespace Zalrodex;

public enum DISCONNECT
{
    Leave, Reset, Unpower, Eject
};
