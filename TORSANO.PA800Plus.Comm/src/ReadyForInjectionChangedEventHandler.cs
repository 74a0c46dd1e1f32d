/*
 * Event signature raised when injection readiness changes.
 */
namespace TORSANO.PA800Plus.Comm
{
    internal delegate void ReadyForInjectionChangedEventHandler(object sender, ReadyForInjectionChangedEventHandlerArgs e);
}
