namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    /// One step of a time program: the event name plus the inlet and outlet tray and vial, all kept
    /// as text.
    /// </summary>
    internal class TimeProgramItem
    {
        /// <summary>
        /// Gets or sets unique Id of a time program item.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets step index of a time program item.
        /// </summary>
        public int StepIndex { get; set; }

        /// <summary>
        /// Gets or sets event a name of a time program item.
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Gets or sets inlet Tray of a time program item.
        /// </summary>
        public string InletTray { get; set; }

        /// <summary>
        /// Gets or sets inlet Vial of a time program item.
        /// </summary>
        public string InletVial { get; set; }

        /// <summary>
        /// Gets or sets outlet Tray of a time program item.
        /// </summary>
        public string OutletTray { get; set; }

        /// <summary>
        /// Gets or sets outlet Vial of a time program item.
        /// </summary>
        public string OutletVial { get; set; }
    }
}
