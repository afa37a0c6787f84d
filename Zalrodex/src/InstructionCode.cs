/*
 * Reader instruction codes; each value is a multiple of 0x20, so it occupies only the top three
 * bits of a byte.
 */
namespace Zalrodex;

public enum InstructionCode
{
    StatusRequest = 0x00, ResetCard = 0x20, PassAttachedDataToCard = 0x40, ResetCardT1 = 0x60, LedControl = 0x80, LedStatusRequest = 0xA0, GlobalReaderStates = 0xC0, FirmwareVersionRequest = 0xE0
};
