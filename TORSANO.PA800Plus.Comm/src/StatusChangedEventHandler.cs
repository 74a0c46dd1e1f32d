/*
 * Event signature for device-state changes with an instrument status string.
 */
namespace TORSANO.PA800Plus.Comm
{
    internal delegate void StatusChangedEventHandler(object sender, StatusChangedEventHandlerArgs e);
}
