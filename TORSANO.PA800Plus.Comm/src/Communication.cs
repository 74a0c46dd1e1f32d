/*
 * Declares event argument types for errors, one empty and one carrying a DataErrorType.
 */
using System;

namespace TORSANO.PA800Plus.Comm
{
    #region Event Args
    internal class ErrorRaisedEventHandlerArgs : EventArgs
    {

    }

    internal class DataErrorRaisedEventHandlerArgs : EventArgs
    {
        public DataErrorType Type { get; set; }
    }
    #endregion
}
