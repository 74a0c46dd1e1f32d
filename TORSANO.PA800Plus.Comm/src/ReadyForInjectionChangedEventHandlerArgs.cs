namespace TORSANO.PA800Plus.Comm
{
    using System;

    using TORSANO.PA800PlusResources;


    /// <summary>
    /// Carries the new ready-for-injection flag.
    /// </summary>
    internal class ReadyForInjectionChangedEventHandlerArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating whether IsReadyForInjection.
        /// </summary>
        public bool IsReadyForInjection { get; set; }
    }
}
