/*
 * Event signature for data errors, plus the scan-or-XGM data kind.
 */
namespace TORSANO.PA800Plus.Comm
{
    internal delegate void DataErrorRaisedEventHandler(object sender, DataErrorRaisedEventHandlerArgs e);

    internal enum DataErrorType { ScanData, XGMData };

}
