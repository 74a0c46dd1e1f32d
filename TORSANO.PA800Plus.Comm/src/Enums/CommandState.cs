/*
 * Send state of one command; zero means not yet known.
 */
namespace TORSANO.PA800Plus.Comm.Enums
{
    internal enum CommandState
    {
        Unknown = 0,
        ReadyToSend,
        WaitingForResponse
    }
}
