namespace TORSANO.PA800Plus.Comm
{
    using System;
    using System.IO.Ports;
    using System.Linq;

    using Microsoft.Win32;

    using TORSANO.PA800Plus.Comm.Enums;
    using TORSANO.PA800Plus.Comm.structs;
    using TORSANO.PA800PlusResources;
    using TORSANO.PA800PlusResources.Enums;
    using CommandType = TORSANO.PA800Plus.Comm.Enums.CommandType;

    internal partial class QaWorker : IDisposable
    {
        /// <summary>
        /// Raised with each scan data record taken from the scan data stream.
        /// </summary>
        internal delegate void ScanDataChangedEventHandler(ScanData scanData);

        /// <summary>
        /// Raised with each detector record taken from the XGM data stream.
        /// </summary>
        internal delegate void XgmDataChangedEventHandler(XgmData xgmData);

        /// <summary>
        /// This function updates the configuration item setting status value.
        /// </summary>
        /// <param name="tempCommand">An MdqCommand structure that holds the duplicate of the command that is being sent echo of what got
        ///     sent to the instrument. It contains the command, command type, command state, time stamp, and the number.</param>
        private void UpdateResponseTypeConfiguration(ref MdqCommandType tempCommand)
        {
            try
            {
                // Stays null if the locked copy fails, and the handlers below then receive null.
                byte[] response = null;
                string actionStatus;
                // The response buffer is copied under its lock so that the receive side can keep
                // writing while this copy is parsed.
                if (!LockedAction.ExecuteAction(
                             () => { response = m_instrumentResponse.ToArray(); },
                             m_lockInstrumentResponse,
                             out actionStatus))
                {
                    Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + actionStatus);
                }
                if (tempCommand.CommandType == CommandType.ReadItemValue)
                {
                    {
                        // The reply to a ReadItemValue is stored before the head of the
                        // configuration list is removed, because that head is the item being
                        // answered.
                        UpdateItemValues(tempCommand.ItemId, response);
                        //// Remove the configuration item from the list. 
                        string lockActionStatus;
                        if (
                            !LockedAction.ExecuteAction(
                                () =>
                                    {
                                        // The count check keeps a second removal from throwing
                                        // when the list was already emptied, for example by a
                                        // reset.
                                        if (m_configurationItems.Count > 0)
                                        {
                                            m_configurationItems.RemoveAt(0);
                                        }
                                    },
                                m_lockConfigurationItemList,
                                out lockActionStatus))
                        {
                            Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + lockActionStatus);
                        }
                    }
                }
                else if (tempCommand.CommandType == CommandType.SendBanner)
                {
                    // The banner reply is parsed first, then the banner entry is dropped from the
                    // head of the configuration list.
                    ParseBanner(response);

                    //// Remove the configuration item from the list.
                    string threadActionStatus;
                    if (
                        !LockedAction.ExecuteAction(
                            () =>
                                {
                                    if (m_configurationItems.Count > 0)
                                    {
                                        m_configurationItems.RemoveAt(0);
                                    }
                                },
                            m_lockConfigurationItemList,
                            out threadActionStatus))
                    {
                        Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + threadActionStatus);
                    }
                }

                // While configuration items remain, the device is shown as loading, but only once:
                // the state check stops the event from firing again on every reply.
                if (ItemValues != null
                    && m_configurationItems.Count > 0
                    && ItemValues.DeviceState.Value !=
                    (long)PA800PlusResources.Enums.DeviceState.LoadingConfig)
                {
                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        " DeviceState = (int)DeviceState.LoadingConfig");
                    ItemValues.DeviceState.Description = "Loading configuration....";
                    ItemValues.DeviceState.Value = (Int64)PA800PlusResources.Enums.DeviceState.LoadingConfig;
                    // While configuration loads, polling falls back to the idle interval.
                    m_pollingInterval = GetPollingInterval("IdlePollingInterval");
                    if (this.StatusChanged != null)
                    {
                        // The state, the stopwatch and the event are only set when someone is
                        // subscribed to StatusChanged, so with no subscriber only ItemValues
                        // changes.
                        DeviceState = PA800PlusResources.Enums.DeviceState.LoadingConfig;
                        m_loadingConfigStopwatch.Start();
                        this.StatusChanged.Invoke(
                            this,
                            new StatusChangedEventHandlerArgs
                                { DeviceState = PA800PlusResources.Enums.DeviceState.LoadingConfig, Status = ActualStatus });
                    }
                }

                // Every configuration reply ends by setting the IsConnected flag on the comm
                // object, whatever the reply held.
                if (m_comm != null)
                {
                    m_comm.IsConnected = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }

        /// <summary>
        /// This function updates the direct command setting status value.
        /// </summary>
        /// <param name="tempCommand">An MdqCommand structure that holds the duplicate of the command that is being sent echo of what got
        ///     sent to the instrument. It contains the command, command type, command state, time stamp, and the number.</param>
        private void UpdateResponseTypeDirect(ref MdqCommandType tempCommand, ref string statusDescription)
        {
            // Handles a reply to a direct command: on acceptance the head of the direct list is
            // removed, otherwise the retry count is used up until the command is dropped.
            Logger.Log(
                    DebugLevel.DetailedFlow,
                    $"tempCommand.Command={tempCommand.Command}, tempCommand.CommandState={tempCommand.CommandState}");
            try
            {
                string receivedResponse = string.Empty;
                byte[] response = null;
                string actionString;
                if (!LockedAction.ExecuteAction(() => { response = m_instrumentResponse.ToArray(); }, m_lockInstrumentResponse, out actionString))
                {
                    Logger.LogError(DebugLevel.DetailedFlow,
                                                         "ExecuteAction failed action=" + actionString);
                }
                // Reset counts as done even when its reply is not accepted, so it is never
                // retried.
                if (IsCommandAccepted(tempCommand.Command, response, ref receivedResponse) || tempCommand.Command == Comm.MdqCommand.Reset)
                {
                    //// Remove the direct command from the list. 
                    string threadActionStatus;
                    if (
                        !LockedAction.ExecuteAction(
                            () =>
                                {
                                    if (m_directCommands.Count > 0)
                                    {
                                        m_directCommands.RemoveAt(0); //// remove from the 1st position
                                    }
                                },
                            m_lockDirectCommandList,
                            out threadActionStatus))
                    {
                        Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + threadActionStatus);
                    }

                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        $" Item({tempCommand.ItemId}={GetItemIdName(tempCommand.ItemId)}) - Command({CommandDescription(tempCommand.Command)}) sent successfully.");
                }
                else
                {
                    // A rejection sets the device to CommandRefused with the instrument's reply text.
                    statusDescription = $"Item({tempCommand.ItemId}) - Command({CommandDescription(tempCommand.Command)}) not being set. Message={receivedResponse}";
                    ItemValues.DeviceState.Description = statusDescription;
                    ItemValues.DeviceState.Value =
                        (int)DeviceState.CommandRefused;
                    IsStatusChanged(false);
                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        statusDescription);
                    // The retry counter is shared by every buffer, so failures from other command
                    // types also count toward it.
                    m_commandSendRetryCount--;

                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        $"commandSendRetryCount: {m_commandSendRetryCount}");

                    string actionStatus;
                    //// Remove the direct command from the list. 
                    if (
                        m_commandSendRetryCount <= 0
                        && !LockedAction.ExecuteAction(
                            () =>
                                {
                                    Logger.LogError(
                                        DebugLevel.DetailedFlow,
                                        "Removed direct command after 3 unsuccessful tries");
                                    m_directCommands.RemoveAt(0); //// remove from the 1st position
                                },
                            m_lockDirectCommandList,
                            out actionStatus))
                    {
                        Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + actionStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }

        /// <summary>
        /// This function updates the method command setting status value.
        /// </summary>
        /// <param name="tempCommand">An MdqCommand structure that holds the duplicate of the command that is being sent echo of what got
        ///     sent to the instrument. It contains the command, command type, command state, time stamp, and the number.</param>
        private void UpdateResponseTypeMethod(ref MdqCommandType tempCommand, ref string statusDescription)
        {
            // Same flow as direct commands, and it also tracks the method download state.
            try
            {
                string receivedResponse = string.Empty;
                byte[] response = null;
                string actionString;
                if (!LockedAction.ExecuteAction(() => { response = m_instrumentResponse.ToArray(); }, m_lockInstrumentResponse, out actionString))
                {
                    Logger.LogError(DebugLevel.DetailedFlow,
                                                         "ExecuteAction failed action=" + actionString);
                }
                if (IsCommandAccepted(tempCommand.Command, response, ref receivedResponse))
                {
                    // DownloadFile starts a download, so the method counts as not loaded until
                    // DownloadFileEOF is accepted.
                    if (tempCommand.Command == Comm.MdqCommand.DownloadFile)
                    {
                        IsMethodLoaded = false;
                        Logger.Log(DebugLevel.DetailedFlow, " IsMethodLoaded = false");
                    }
                    if (tempCommand.Command == Comm.MdqCommand.DownloadFileEOF)
                    {
                        IsMethodLoaded = true;
                        Logger.Log(DebugLevel.DetailedFlow, " IsMethodLoaded = true");
                    }
                    string threadActionStatus;
                    //// Remove the method command from the list. 
                    if (!LockedAction.ExecuteAction(() => { m_methodItems.RemoveAt(0); }, m_lockMethodItemList, out threadActionStatus))
                    {
                        Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + threadActionStatus);
                    }

                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        $" Item({tempCommand.ItemId}={GetItemIdName(tempCommand.ItemId)}) - Command({CommandDescription(tempCommand.Command)}) sent successfully.");
                }
                else
                {
                    statusDescription =
                        $"Item({tempCommand.ItemId}) - Command({CommandDescription(tempCommand.Command)}) not being set. Message={receivedResponse}";
                    ItemValues.DeviceState.Description = statusDescription;
                    ItemValues.DeviceState.Value =
                        (int)DeviceState.CommandRefused;
                    IsStatusChanged(false);
                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        statusDescription);

                    m_commandSendRetryCount--;
                    Logger.Log(
                        DebugLevel.DetailedFlow,
                        $"commandSendRetryCount: {m_commandSendRetryCount}");               
                    string actionStatus;
                    //// Remove the method command from the list. 
                    if (
                        m_commandSendRetryCount <= 0
                        && !LockedAction.ExecuteAction(
                            () =>
                                {
                                    Logger.LogError(
                                        DebugLevel.DetailedFlow,
                                        "Removed method command after 3 unsuccessful tries");
                                    m_methodItems.RemoveAt(0); //// remove from the 1st position
                                },
                            m_lockMethodItemList,
                            out actionStatus))
                    {
                        Logger.LogError(DebugLevel.DetailedFlow, "ExecuteAction failed action=" + actionStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }

        /// <summary>
        /// This function updates the other item setting status value.
        /// </summary>
        /// <param name="tempCommand">An MdqCommand structure that holds the duplicate of the command that is being sent echo of what got
        ///     sent to the instrument. It contains the command, command type, command state, time stamp, and the number.</param>
        private void UpdateResponseTypeOther(ref MdqCommandType tempCommand)
        {
                byte[] response = null;
            try
            {
                string actionString;
                if (!LockedAction.ExecuteAction(() => { response = m_instrumentResponse.ToArray(); }, m_lockInstrumentResponse, out actionString))
                {
                    Logger.LogError(DebugLevel.DetailedFlow,
                                                         "ExecuteAction failed action=" + actionString);
                }


                // Every known poll type removes its own entry from the other-items list after
                // parsing, and unknown types leave the list unchanged.
                switch (tempCommand.CommandType)
                {
                    case CommandType.ReadDeviceState:
                        ParseDeviceState(response);

                        // ReadDeviceState is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        // A device state reply that set DeviceStateExists makes the other-items
                        // list get rebuilt once, and the flag is cleared first so this happens
                        // only one time.
                        if (DeviceStateExists)
                        {
                            DeviceStateExists = false;
                            CreateOtherItems();
                        }

                        break;
                    case CommandType.ReadStatusBits:
                        // Status bits are parsed only when the reply has exactly the expected
                        // length, and any other reply is dropped without a parse.
                        if (response != null
                            && response.Length == MdqResponseLength)
                        {
                            ParseBitsStatus(response);
                        }

                        // ReadStatusBits is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.ReadServiceMessage:
                        ParseServiceMessage(response);

                        // ReadServiceMessage is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.ReadAllNewValues:
                        
                        // The full value reply is parsed only when a change was flagged, but the
                        // entry is removed either way.
                        if (ItemValueChanged)
                        {
                            ParseAllNewValues(response);
                        }
                        // ReadAllNewValues is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.ReadElapsedTime:
                        ParseElapsedTime(response);

                        // ReadElapsedTime is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.ScanData:
                        UpdateResponseTypeScanData();

                        // ScanData is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.XgmData:
                        UpdateResponseTypeXgmData();

                        // XgmData is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.SetParametersChangedBit:
                        ParseAllChangedParameters(response);

                        // SetParametersChangedBit is removed from the Mdq OtherItem list here.
                        RemoveOtherItem();
                        break;
                    case CommandType.SendAllChangedParameters:
                        ParseAllChangedParameters(response);
                        RemoveOtherItem();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }
        
        /// <summary>
        /// Status replies end or pause the scan stream, and any other reply is treated as a scan
        /// record.
        /// </summary>
        private void UpdateResponseTypeScanData()
        {
            byte[] response = null;
            try
            {
                string actionString;
                if (!LockedAction.ExecuteAction(() => { response = m_instrumentResponse.ToArray(); }, m_lockInstrumentResponse, out actionString))
                {
                    Logger.LogError(DebugLevel.DetailedFlow,
                                                         "ExecuteAction failed action=" + actionString);
                }
                DataRequestResponse dataRequestStatusValue;
                string dataRequestStatusMessage;
                // IllegalValueOrCommand and Data status replies are logged but change no flags.
                if (IsDataRequestStatusResponse(response, out dataRequestStatusValue, out dataRequestStatusMessage))
                {
                    Logger.Log(DebugLevel.DetailedFlow, dataRequestStatusMessage);
                    Logger.Log(DebugLevel.DetailedFlow, $" ScanData: {Utility.ConvertByteArrayToHexString(response)}");
                    switch (dataRequestStatusValue)
                    {
                        // NoMoreData only pauses the stream, while EndOfData also signals waiters
                        // and clears ScanDataReady.
                        case DataRequestResponse.NoMoreData:

                            //// Scan data is not available
                            m_scanDataAvailable = false;
                            break;
                        case DataRequestResponse.EndOfData:

                            //// Last of Scan data has sent
                            m_isEndOfScanData.Set();
                            ScanDataReady = false;
                            m_scanDataAvailable = false;
                            break;
                    }
                }
                else
                {
                    ConvertByteArrayToScanDataStructure(response);
                    Logger.Log(
                        DebugLevel.Verbose,$" ScanData: {Utility.ConvertByteArrayToHexString(response)}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }

        /// <summary>
        /// This function updates the GPIB Error if time expired.
        /// </summary>
        /// <param name="bufferType">A Direct, Configuration, Method, or Other type.</param>
        /// <param name="tempCommand">An MdqCommand structure that holds the duplicate of the command that is being sent echo of what got
        ///     sent to the instrument. It contains the command, command type, command state, time stamp, and the number.</param>
        private void UpdateResponseTypeTimeOut(BufferType bufferType, ref MdqCommandType tempCommand)
        {
            try
            {
                string description = "GPIB Communication Error";
                // The error path runs only when the pending command has timed out, and
                // IsTimeExpired may replace the default description.
                if (IsTimeExpired(bufferType, ref tempCommand, ref description))
                {
                    ItemValues.DeviceState.Description = description;
                    ItemValues.DeviceState.Value =
                        (int)DeviceState.Disconnected;
                    DeviceState = DeviceState.Disconnected;
                    IsStatusChanged(true);
                    // A timeout sets the device to Disconnected and then resets the worker.
                    Reset();
                    Logger.Log(DebugLevel.DetailedFlow, " GPIB COMMUNICATION ERROR");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }

        /// <summary>
        /// Works like the scan data handler, but for the XGM detector stream and its own flags and
        /// event.
        /// </summary>
        private void UpdateResponseTypeXgmData()
        {
            byte[] response = null;
            try
            {
                string actionString;
                if (!LockedAction.ExecuteAction(() => { response = m_instrumentResponse.ToArray(); }, m_lockInstrumentResponse, out actionString))
                {
                    Logger.LogError(DebugLevel.DetailedFlow,
                                                         "ExecuteAction failed action=" + actionString);
                }
                DataRequestResponse dataRequestStatusValue;
                string dataRequestStatusMessage;
                if (IsDataRequestStatusResponse(response, out dataRequestStatusValue, out dataRequestStatusMessage))
                {
                    Logger.Log(DebugLevel.DetailedFlow, dataRequestStatusMessage);
                    Logger.Log(DebugLevel.DetailedFlow, $" XGMData: {Utility.ConvertByteArrayToHexString(response)}");
                    switch (dataRequestStatusValue)
                    {
                        case DataRequestResponse.NoMoreData:

                            //// XGM data is not available
                            m_xgmDataAvailable = false;
                            break;
                        case DataRequestResponse.EndOfData:

                            //// Last of XGM data has sent
                            m_isEndOfXGMData.Set();
                            XgmDataReady = false;
                            m_xgmDataAvailable = false;
                            break;
                    }
                }
                else
                {
                    ConvertByteArrayToXgmDataStructure(response);
                    Logger.Log(
                        DebugLevel.Verbose,
                        $" XGMData: {Utility.ConvertByteArrayToHexString(response)}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    DebugLevel.DetailedFlow,
                    $"{ex}");
            }
        }
    }
}
