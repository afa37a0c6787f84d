/*
 * Share modes for ISmartCard.Connect; Exclusive is set to 1, so Shared is 2 and Direct is 3.
 */
namespace Zalrodex;

public enum SHARE
{
    Exclusive = 0x00000001,
    Shared, Direct
};
