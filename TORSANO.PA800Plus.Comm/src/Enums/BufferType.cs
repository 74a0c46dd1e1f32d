/*
 * Identifies which command list a timeout check concerns; Direct is zero.
 */
namespace TORSANO.PA800Plus.Comm.Enums
{
    internal enum BufferType
    {
        Direct = 0,
        Configuration,
        Method,
        Other
    }
}
