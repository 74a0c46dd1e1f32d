/*
 * Pairs a vial number with a tray type code as plain ints.
 */
namespace TORSANO.PA800Plus.Comm.structs
{
    internal struct InjectionType
    {
        internal int Vial;
        internal int TrayType;
    }
}
