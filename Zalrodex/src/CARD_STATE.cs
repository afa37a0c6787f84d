namespace Zalrodex;

/// <summary>
/// Card state flags; values are bit masks, so one state may combine several flags.
/// </summary>
public enum CARD_STATE
{
    // App wants status, but not wait for change
    UNAWARE = 0x00000000,
    // App aware on the state of the card, so it does not want a state change signal
    IGNORE = 0x00000001,
    // App previously knew about the state of the card, but the state changed
    CHANGED = 0x00000002,
    // Unknown state
    UNKNOWN = 0x00000004,
    // Error making connection
    UNAVAILABLE = 0x00000008,
    // Card is not in reader
    EMPTY = 0x00000010,
    // Card is in reader
    PRESENT = 0x00000020,
    // Card at ATR
    ATRMATCH = 0x00000040,
    // Exclusive mode
    EXCLUSIVE = 0x00000080,
    // In use (Shared)
    INUSE = 0x00000100,
    // Unresponsive Card
    MUTE = 0x00000200,
    // The card is in shared mode and was reset by another process with disposition Unpower
    UNPOWERED = 0x00000400
}

/// <summary>
/// What the reader is doing with its card; Reader.Status holds it as an int for the web front end
/// (CARD_NONE is also what ReadDriverCard resets it to).
/// </summary>
public enum CardState
{
    CARD_NONE = 0,
    CARD_WAITING_FOR_ASSIGNATION,
    CARD_PROCESSING_JOBS,
    CARD_REMOVED,
    CARD_ERROR
}
