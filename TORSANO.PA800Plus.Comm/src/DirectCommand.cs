using TORSANO.PA800Plus.Comm.structs;

namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    /// Holds the command issued for a direct instrument request.
    /// </summary>
    class DirectCommand
    {
        /// <summary>
        /// Command to be issued for this DirectCommand event
        /// </summary>
        internal MdqCommandType MdqCommand{get;set;}
    }

    /// <summary>
    /// Holds the command issued when an instrument configuration item is sent.
    /// </summary>
    class ConfigurationItem
    {
        /// <summary>
        /// Command to be issued for this ConfigurationItem event
        /// </summary>
        internal MdqCommandType MdqCommand{get;set;}
    }

    /// <summary>
    /// Holds the command issued for a method item.
    /// </summary>
    class MethodItem
    {
        /// <summary>
        /// Command to be issued for this MethodItem event
        /// </summary>
        internal MdqCommandType MdqCommand{get;set;}
    }

    /// <summary>
    /// Holds the command issued for requests outside the other three kinds.
    /// </summary>
    class OtherItem
    {
        /// <summary>
        /// Command to be issued for this OtherItem event
        /// </summary>
        internal MdqCommandType MdqCommand{get;set;}
    }
}
