namespace TORSANO.PA800Plus.Comm
{
    using System;

    using TORSANO.PA800PlusResources.Enums;


    /// <summary>
    /// Carries the new device state with the instrument status text.
    /// </summary>
    internal class StatusChangedEventHandlerArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating device state.
        /// </summary>
        public DeviceState DeviceState { get; set; }
        /// <summary>
        /// Gets or sets instrument status.
        /// </summary>
        public string Status { get; set; }
    }
}
