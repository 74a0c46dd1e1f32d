/*
 * Kinds of instrument request; reply handling picks its parsing branch from this value, and
 * Unknown is zero.
 */
namespace TORSANO.PA800Plus.Comm.Enums
{

    internal enum CommandType
    {
        Unknown = 0,
        DirectCommand,
        ReadDeviceState,
        ReadStatusBits,
        ReadItemValue,
        ReadAllNewValues,
        ReadElapsedTime,
        ReadServiceMessage,
        SendBanner,
        ScanData,
        XgmData,
        SetParametersChangedBit,
        SendAllChangedParameters,
    }
}
