/*
 * Event signature for service messages carrying id, level and texts.
 */
namespace TORSANO.PA800Plus.Comm
{
    internal delegate void ServiceMessageEventHandler(object sender, ServiceMessageEventHandlerArgs e);

}
