using System.Collections.Generic;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// This interface represents the way in which Chromeleon communicates to the PA800 HW.
    /// </summary>
    internal interface ICommunicationLayer
    {
        /// <summary>
        /// This event is called when an instrument service handler message is received from the communication thread.
        /// </summary>
        event ServiceMessageEventHandler ServiceMessage;

        /// <summary>
        /// This event is called when an instrument error is received from the instrument and was parsed.
        /// </summary>
        event ErrorRaisedEventHandler ErrorRaised;

        /// <summary>
        /// This event is called when an instrument error is received from the instrument, but could not be parsed.
        /// </summary>
        event DataErrorRaisedEventHandler DataErrorRaised;

        /// <summary>
        /// This event is raised when the current device start flag changes.
        /// </summary>
        event ReadyForInjectionChangedEventHandler ReadyForInjectionChanged;

        /// <summary>
        /// This event is raised when the device status flags change.
        /// </summary>
        event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// This event is raised when the device LIF RA status flags change.
        /// </summary>
        event LIFCalibrationStatusEventHandler LIFCalibrationStatusChanged;

        /// <summary>
        /// gets whether instrument is connected or not
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// gets the currently reported device state
        /// </summary>
        DeviceState DeviceState { get; }

        /// <summary>
        /// gets a value indicating whether PDA raw collection is enabled/disabled
        /// </summary>
        bool IsCollectingPDARawData { get; }

        /// <summary>
        /// gets the last raw spectrum for PDA_RAW
        /// </summary>
        ScanData LastRawSpectrum { get; }

        /// <summary>
        /// the type of detector that this instrument should simulate
        /// </summary>
        /// <remarks>
        /// only used to enhance simulation mode
        /// </remarks>
        DetectorType SimulatorDetectorType { get; set; }

        /// <summary>
        ///  the type of instrument that is being simulated
        /// </summary>
        /// <remarks>
        /// only used to enhance simulation mode
        /// </remarks>
        InstrumentType SimulatorInstrumentType { get; set; }

        /// <summary>
        /// This function will abort all functions running on the instrument
        /// </summary>
        void AbortRun();

        /// <summary>
        /// This function causes the device to auto zero
        /// </summary>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool AutoZero();

        /// <summary>
        /// Connect to the HW.
        /// </summary>
        /// <param name="address">The slave address to use when communicating with the device</param>
        /// <param name="permanentFailure">True, if a permanent connect error occurred.  (eg. password incorrect)</param>
        /// <returns>True, when connection is established; otherwise false.</returns>
        bool Connect(int address, List<long> itemsToInitialize, out bool permanentFailure);

        /// <summary>
        /// This function sets the baseline of the device and starts collection raw spectral data
        /// </summary>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        /// <param name="scanRate">Scan Rate</param>
        bool CollectPDARaw(int scanRate);

        /// <summary>
        /// Disconnect to the HW.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Dispose all threads created by the CommunicationLayer
        /// </summary>
        void Dispose();

        /// <summary>
        /// This function is used to get and item Id
        /// </summary>
        /// <param name="itemId">Item ID</param>
        /// <returns>item Data</returns>
        object GetItem(int itemId);

        /// <summary>
        /// Get the last spectral scan
        /// </summary>
        /// <param name="endOfData">True: if no more scans.  False: otherwise</param>
        /// <param name="data">ScanData instance</param>
        /// <returns>True: scan Retrieved.  False: otherwise</returns>
        bool GetScanData(out bool endOfData, out ScanData data);

        /// <summary>
        /// Retrieve data (type: 0x0643) that then needs to get parsed for the current PA800 Plus UI update
        /// </summary>
        /// <param name="data">XGM data</param>
        /// <param name="endOfData">True: if no more scans.  False: otherwise</param>
        /// <returns></returns>
        bool GetXgmData(out XgmData data, out bool endOfData);

        /// <summary>
        /// This function Send the Set Baseline to the HW.
        /// </summary>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool MonitorBaseline();

        /// <summary>
        /// This function is used to Reset the device
        /// </summary>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool Reset();

        /// <summary>
        /// Sends a simple direct command to the instrument
        /// </summary>
        /// <param name="commandId">The direct command to send to the device</param>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool SendDirectCommand(long commandId);

        /// <summary>
        /// Sends a direct command with extra data to the instrument
        /// </summary>
        /// <param name="commandId">The direct command to send to the device</param>
        /// <param name="extraData">extra data for the device</param>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool SendDirectCommand(long commandId, object extraData);

        /// <summary>
        /// This function is used to set a Time Programming sequence to the device
        /// </summary>
        /// <param name="timeProgramSteps">Time program, List of time Steps</param>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool SetTimeProgram(List<TimeProgramStep> timeProgramSteps);

        /// <summary>
        /// Sets a single item to the device
        /// </summary>
        /// <param name="itemId">Item Id to modify</param>
        /// <param name="itemData">Item Data</param>
        /// <returns>True if the item was set; otherwise false.</returns>
        bool SetItem(long itemId, object itemData);

        /// <summary>
        /// This function is used to Start the run
        /// </summary>
        /// <returns>True: if the the device receives and handles the command. False: otherwise.</returns>
        bool StartRun();

        /// <summary>
        /// Stop data collection. This include normal data collection as well as LIF calibration.
        /// </summary>
        void StopDataCollection();

        /// <summary>
        /// Send command 2036 to the device
        /// </summary>
        /// <param name="accept">True to accept the CCF value; otherwise will reject</param>
        /// <returns></returns>
        bool ManageCCFValue(bool accept);
    }
}
