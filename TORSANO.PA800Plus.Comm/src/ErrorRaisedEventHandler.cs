/*
 * Event signature used to raise general errors with their argument object.
 */
namespace TORSANO.PA800Plus.Comm
{
    internal delegate void ErrorRaisedEventHandler(object sender, ErrorRaisedEventHandlerArgs e);

}
