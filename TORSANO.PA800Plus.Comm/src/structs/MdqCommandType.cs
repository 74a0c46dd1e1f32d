/*
 * A value type describing one queued instrument command: what to send, its kind and send state,
 * plus item, file and timing details; response handlers take it by ref, so they work on the
 * caller's variable, not a copy.
 */
namespace TORSANO.PA800Plus.Comm.structs
{
    using TORSANO.PA800Plus.Comm.Enums;


    internal struct MdqCommandType
    {
        internal MdqCommandType(
            Comm.MdqCommand command,
            CommandType commandType,
            CommandState commandState,
            string duration,
            int fileNumber,
            int itemId,
            string itemValue,
            int reconnectCount,
            string time)
        {
            Command = command;
            CommandType = commandType;
            CommandState = commandState;
            Duration = duration;
            FileNumber = fileNumber;
            ItemId = itemId;
            ItemValue = itemValue;
            ReconnectCount = reconnectCount;
            Time = time;
        }

        internal Comm.MdqCommand Command;
        internal CommandType CommandType;
        internal CommandState CommandState;
        internal string Duration;
        internal int FileNumber;
        /// <summary>
        /// ItemId is long although the constructor takes an int, so values widen without loss.
        /// </summary>
        internal long ItemId;
        internal string ItemValue;
        internal int ReconnectCount;
        internal string Time;
    }
}
