/*
 * Reader status replies: 0x00 to 0x06 describe card presence and whether an instruction was
 * accepted, while 0x18 to 0x1D report message and card communication errors.
 */
namespace Zalrodex;

public enum StatusResponseCode
{
    NoCardAtAddress = 0x00,
    NoCardInReader = 0x01,
    CardInReaderIdle = 0x02,
    CardInReaderInitializationFailed = 0x03,
    CardInReaderIsBusy = 0x04,
    CardInReaderResultAttached = 0x05,
    InstructionAccepted = 0x06,
    InstructionNotSupported = 0x18,
    InvalidMessage = 0x19,
    MessageTooShort = 0x1A,
    MessageTooLong = 0x1B,
    WrongChecksum = 0x1C,
    CardCommunicationTimeout = 0x1D
};
