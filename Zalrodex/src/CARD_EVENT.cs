/*
 * Lists the kinds of card and reader change carried by IReaderListener.CardChangeEvent.
 */
namespace Zalrodex;

public enum CARD_EVENT
{
    READ_CARD_INFO, DOWNLOAD_DRIVER_CARD_DATA, CLEAR_CARD_INFO, READER_CONNECTED, READER_DISCONNECTED, CARD_ASSIGNATION_CHANGED, READ_CARD_INITIAL_DATA
}
