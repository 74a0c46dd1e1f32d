/*
 * Event signature for reporting LIF calibration status changes.
 */
namespace TORSANO.PA800Plus.Comm
{
    internal delegate void LIFCalibrationStatusEventHandler(object sender, LIFCalibrationEventHandlerArgs e);

}
