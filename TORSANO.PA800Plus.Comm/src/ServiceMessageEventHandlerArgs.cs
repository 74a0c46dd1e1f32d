namespace TORSANO.PA800Plus.Comm
{
    using System;

    using TORSANO.PA800PlusResources.Enums;


    /// <summary>
    /// Carries one service message from the instrument: its id, level and both texts.
    /// </summary>
    internal class ServiceMessageEventHandlerArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating the ServiceId.
        /// </summary>
        public int ServiceId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the service level.
        /// </summary>
        public ServiceMessageLevel Level { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the long description service message.
        /// </summary>
        public string LongDescription { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the short description service message.
        /// </summary>
        public string ShortDescription { get; set; }
    }
}
