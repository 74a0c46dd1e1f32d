/*
 * Status codes a data reply may carry instead of data.
 */
namespace TORSANO.PA800Plus.Comm.Enums
{

    internal enum DataRequestResponse
    {
        Data = 0,
        IllegalValueOrCommand = 1,
        NoMoreData = 2,
		EndOfData = 3
    }
}
