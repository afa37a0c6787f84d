/*
 * Kinds of response payload, numbered 0 to 3, with UNKNOWN as the zero default.
 */
namespace Zalrodex;

public enum MIME_RESPONSE
{
    UNKNOWN = 0, CARD_ATTRIBUTES = 1, CARD_CMD = 2, CARD_RELEASE = 3
}
