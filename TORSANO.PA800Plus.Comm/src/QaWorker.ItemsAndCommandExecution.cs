/*
 * Fills the worker's command buffers with MdqCommandType requests, sends the head command of a
 * buffer over m_comm and writes its new state back into that buffer, and turns the instrument's
 * 5-byte status replies into accept/reject results. CreateConfigurationItems and CreateOtherItems
 * build their commands through CreateMdqCommand and queue them with AddCommand. ExecuteCommand
 * later sends the command at index 0 of a list. Every shared list is changed only inside
 * LockedAction.ExecuteAction with its own lock object. The remaining helpers translate tray types,
 * vial positions, method XML and registry settings, and raise the worker's events. Most methods
 * catch and log their exceptions and return a neutral value (0, false, empty string) instead of
 * throwing.
 */
using TORSANO.PA800Plus.Comm.Enums;
using TORSANO.PA800Plus.Comm.structs;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using CommandType = TORSANO.PA800Plus.Comm.Enums.CommandType;
namespace TORSANO.PA800Plus.Comm
{
    internal partial class QaWorker : IDisposable
    {
        /// <summary>
        /// Queues a read for each requested item, then the banner request. IDs are visited in
        /// ascending order, so the configuration buffer holds reads sorted by item number whatever
        /// order the caller passed.
        /// </summary>
        private void CreateConfigurationItems(List<long> itemsToInitialize)
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            try
            {
                // When the list is empty, or either collection is null, no item reads are queued
                // but the banner request below is still added. A null itemsToInitialize throws
                // here instead; the exception is caught and no banner is queued.
                if (itemsToInitialize.Count > 0 && m_configurationItems != null && ItemCollection != null)
                {
                    foreach (var itemId in itemsToInitialize.OrderBy(item => item))
                    {
                        // IDs missing from ItemCollection are skipped silently.
                        var item = ItemCollection.Find(it => it.ID == itemId);
                        // Only items numbered below 1000 that declare a return type are read. This
                        // filter also keeps the Convert.ToInt32 call below within int range.
                        if (item != null && item.ID < 1000 && item.Return != DataType.NONE)
                        {
                            AddCommand(
                                BufferType.Configuration,
                                CreateMdqCommand(
                                    Comm.MdqCommand.SendValueForItemNumber,
                                    CommandType.ReadItemValue,
                                    Convert.ToInt32(itemId),
                                    "0",
                                    "0"));
                        }
                    }
                }

                // The banner request always comes after all item reads in the configuration
                // buffer.
                AddCommand(
                    BufferType.Configuration,
                    CreateMdqCommand(Comm.MdqCommand.SendBanner, CommandType.SendBanner, 0, "0", "0"));
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Every command starts in ReadyToSend with Duration "0", FileNumber 1 and ReconnectCount
        /// 0. Only the command, its type, item ID, value and time vary between callers.
        /// </summary>
        private MdqCommandType CreateMdqCommand(
            Comm.MdqCommand command,
            CommandType commandType,
            long itemID,
            string itemValue,
            string time)
        {
            var mdqCommand = new MdqCommandType();

            // The assignments cannot normally fail. If one did, the partly filled command would
            // still be returned, not null.
            try
            {
                mdqCommand.Command = command;
                mdqCommand.CommandState = CommandState.ReadyToSend;
                mdqCommand.CommandType = commandType;
                mdqCommand.Duration = "0";
                mdqCommand.FileNumber = 1;
                mdqCommand.ItemId = itemID;
                mdqCommand.ItemValue = itemValue;
                mdqCommand.ReconnectCount = 0;
                mdqCommand.Time = time;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }

            return mdqCommand;
        }

        /// <summary>
        /// Resets the "other" buffer and refills it with a fixed cycle of eight polling requests.
        /// Nothing happens when m_otherItems is null.
        /// </summary>
        private void CreateOtherItems()
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            try
            {
                if (m_otherItems != null)
                {
                    // The clear runs under m_lockOtherItemsList so that a concurrent
                    // ExecuteCommand never writes back into a half-cleared list. If the lock
                    // cannot be taken, the failure is only logged and the new commands are still
                    // appended to whatever the list already holds.
                    var lockActionResult = LockedAction.ExecuteAction(() => m_otherItems.Clear(), m_lockOtherItemsList, out var action);
                    if (!lockActionResult)
                    {
                        Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + action);
                    }

                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendStatus, CommandType.ReadStatusBits, 0, "0", "0"));
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendServiceMessage, CommandType.ReadServiceMessage, 0, "0", "0"));
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendAllNewValues, CommandType.ReadAllNewValues, 0, "0", "0"));
                    // This entry reads item 71 with the generic single-item request, but it is
                    // tagged ReadDeviceState so that its reply can be told apart from
                    // configuration reads of the same kind.
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendValueForItemNumber, CommandType.ReadDeviceState, Convert.ToInt32(71L), "0", "0"));

                    // The high-speed scan data request is queued three times in a row, so each
                    // cycle of this buffer asks for scan data three times before the final XGM
                    // request.
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendHighSpeedScanData, CommandType.ScanData, 0, "0", "0"));
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendHighSpeedScanData, CommandType.ScanData, 0, "0", "0"));
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendHighSpeedScanData, CommandType.ScanData, 0, "0", "0"));
                    AddCommand(
                        BufferType.Other,
                        CreateMdqCommand(Comm.MdqCommand.SendXgmData, CommandType.XgmData, 0, "0", "0"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Disposes m_comm only when called from Dispose; a finalizer-style call with false
        /// releases nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            m_comm.Dispose();
        }

        /// <summary>
        /// Escapes text for embedding in XML. The text is assigned to a throwaway element's
        /// InnerText and read back through InnerXml, so markup characters come back as entities.
        /// For example, "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c".
        /// </summary>
        private string EscapeXml(string xmlString)
        {
            var newXml = string.Empty;

            try
            {
                // Null or empty input returns an empty string without touching the XML classes.
                if (xmlString != string.Empty && !string.IsNullOrEmpty(xmlString))
                {
                    var xd = new XmlDocument();
                    var node = xd.CreateElement("temp");
                    node.InnerText = xmlString;
                    newXml = node.InnerXml;
                    // Trim removes leading and trailing whitespace, so surrounding spaces in the
                    // input are lost.
                    newXml = newXml.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                // Any failure also yields an empty string, so callers cannot tell it apart from
                // empty input.
                newXml = string.Empty;
            }

            return newXml;
        }

        /// <summary>
        /// Sends one command and stores its updated state at index 0 of the matching buffer list,
        /// which is treated as the command currently in flight.
        /// </summary>
        private void ExecuteCommand(BufferType bufferType, ref MdqCommandType tempCommand)
        {
            // Old instrument responses are cleared before sending, so anything read afterward
            // belongs to this command. If the lock fails, the send still goes ahead with the stale
            // responses left in place.
            var lockActionResult = LockedAction.ExecuteAction(() => m_instrumentResponse.Clear(), m_lockInstrumentResponse, out var action);
            if (!lockActionResult)
            {
                Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + action);
            }

            if (m_comm.SendCommand(tempCommand))
            {
                tempCommand.CommandState = CommandState.WaitingForResponse;
            }
            else
            {
                Logger.Log(DebugLevel.Comm, $"comm.SendCommand failed for command={tempCommand.Command} command.itemId={tempCommand.ItemId}, name={GetItemIdName(tempCommand.ItemId)}, NumberOfReadTimeouts={m_comm.NumberOfReadTimeouts}, NumberOfWriteTimeouts={ m_comm.NumberOfWriteTimeouts}");
                // After three or more read or write timeouts on the link, the command is handed to
                // UpdateResponseTypeTimeOut. Below that count it is reset to ReadyToSend so that
                // it is picked up again on the next pass. For example, with 2 read and 0 write
                // timeouts, the command just becomes ready to resend.
                if (m_comm.NumberOfReadTimeouts >= 3 || m_comm.NumberOfWriteTimeouts >= 3)
                {
                    UpdateResponseTypeTimeOut(bufferType, ref tempCommand);
                }
                else
                {
                    tempCommand.CommandState = CommandState.ReadyToSend;
                }
            }

            // A ref parameter cannot be captured by a lambda, so the command is copied into a
            // local for the write-back closures below.
            var localTempCommand = tempCommand;
            switch (bufferType)
            {
                case BufferType.Direct:
                    lockActionResult = LockedAction.ExecuteAction(
                        () =>
                            {
                                // An emptied list is left untouched. The command's new state is
                                // then kept only in the caller's ref variable.
                                if (m_directCommands.Count > 0)
                                {
                                    m_directCommands[0].MdqCommand = localTempCommand;
                                }

                                return;
                            },
                        m_lockDirectCommandList,
                        out var directAction);
                    if (!lockActionResult)
                    {
                        Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + directAction);
                    }

                    break;
                case BufferType.Configuration:

                    lockActionResult = LockedAction.ExecuteAction(
                        () =>
                            {
                                if (m_configurationItems.Count > 0)
                                {
                                    m_configurationItems[0].MdqCommand = localTempCommand;
                                }
                                return;
                            },
                        m_lockConfigurationItemList,
                        out var configurationAction);

                    if (!lockActionResult)
                    {
                        Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + configurationAction);
                    }

                    break;
                case BufferType.Method:

                    lockActionResult = LockedAction.ExecuteAction(
                        () =>
                            {
                                if (m_methodItems.Count > 0)
                                {
                                    m_methodItems[0].MdqCommand = localTempCommand;
                                }

                                // Sending from the method buffer also resets
                                // m_commandSendRetryCount to 3, whether or not the send succeeded
                                // and whether or not the list had an entry.
                                m_commandSendRetryCount = 3;
                                return;
                            },
                        m_lockMethodItemList,
                        out var methodAction);
                    if (!lockActionResult)
                    {
                        Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + methodAction);
                    }

                    break;
                case BufferType.Other:

                    lockActionResult = LockedAction.ExecuteAction(
                        () =>
                            {
                                if (m_otherItems.Count > 0)
                                {
                                    m_otherItems[0].MdqCommand = localTempCommand;
                                }

                                return;
                            },
                        m_lockOtherItemsList,
                        out var otherAction);
                    if (!lockActionResult)
                    {
                        Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + otherAction);
                    }

                    // A buffer type not listed here gets no write-back; only the ref argument
                    // carries the new state.
                    break;
            }
        }

        /// <summary>
        /// Raises ErrorRaised with empty arguments. With no subscribers nothing happens, and
        /// exceptions thrown by a handler are logged, not propagated to the worker.
        /// </summary>
        private void FireErrorEvent()
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            try
            {
                ErrorRaised?.Invoke(this, new ErrorRaisedEventHandlerArgs());
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Same pattern as FireErrorEvent, but the arguments carry the DataErrorType.
        /// </summary>
        private void FireDataErrorEvent(DataErrorType type)
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            try
            {
                DataErrorRaised?.Invoke(this, new DataErrorRaisedEventHandlerArgs { Type = type });
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Looks up the level and both descriptions for the service ID, then raises ServiceMessage
        /// with them. If the lookup throws, the exception is logged and no event is raised.
        /// </summary>
        private void FireServiceMessage(int serviceId)
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            try
            {
                Error.GetErrorDescription(
                    serviceId,
                    out var level,
                    out var longDescription,
                    out var shortDescription);
                ServiceMessage?.Invoke(
                    this,
                    new ServiceMessageEventHandlerArgs
                    {
                        Level = level,
                        LongDescription = longDescription,
                        ShortDescription = shortDescription,
                        ServiceId = serviceId
                    });
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Converts a "row,column" vial reference into a linear position: row letter index times
        /// the tray's row length, plus the column number. For example, tray "6x8" with vial "B,3"
        /// gives 1 * 8 + 3 = 11. Any failure or unparsable input returns 0.
        /// </summary>
        private int GetInjectVial(string trayType, string vial)
        {
            var value = 0;

            try
            {
                var actualTrayType = ActualTrayType(trayType);
                // ActualTrayType returning an empty string means there is no position to compute,
                // so 0 is returned.
                if (actualTrayType != string.Empty)
                {
                    int carouselCapacity;
                    switch (actualTrayType)
                    {
                        case "6x6":                            
                            carouselCapacity = 6;
                            break;
                        case "6x8":
                            carouselCapacity = 8;
                            break;
                        case "96 Position/No Tray":
                            carouselCapacity = 12;
                            break;
                        case "Large Reservoir":
                            carouselCapacity = 6;
                            break;
                        default:
                            // Other names, including the "96 Positions/No Tray" spelling that
                            // GetMaxVialValue accepts, throw here; the catch turns this into 0.
                            throw new ArgumentException(actualTrayType + " is not a valid tray type", "actualTrayType");
                    }

                    // The input needs at least two comma-separated parts, the first being exactly
                    // one character. Otherwise the result stays 0.
                    var vials = vial.Split(',');
                    if (vials.Length > 1)
                    {
                        var rowChars = vials[0].ToCharArray();
                        if (rowChars.Length == 1)
                        {
                            // Subtracting 65 maps 'A' to 0, 'B' to 1 and so on. Characters below
                            // 'A' are rejected by the check that follows.
                            var rowIndex = rowChars[0] - 65;
                            if (rowIndex >= 0 && int.TryParse(vials[1], out var columnIndex))
                            {
                                value = (rowIndex * carouselCapacity) + columnIndex;                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                value = 0;
            }

            return value;
        }

        /// <summary>
        /// Moves a reservoir position that falls in a gap to the next valid position. 6 becomes 7,
        /// 12 to 25 become 26, and anything above 28 wraps to 1. For example, 20 gives 26, 27 stays
        /// 27 and 30 gives 1. All other values, including 0 and negatives, pass through unchanged.
        /// </summary>
        private int GetLargeReservoirIndex(int vial)
        {
            int result = vial;

            try
            {
                if (vial > 5 && vial < 7)
                {
                    Logger.LogError(DebugLevel.Comm, "result= 7]");
                    result = 7;
                }

                if (vial > 11 && vial < 26)
                {
                    Logger.LogError(DebugLevel.Comm, "result= 26]");
                    result = 26;
                }

                if (vial > 28)
                {
                    Logger.LogError(DebugLevel.Comm, "(vial > (int)TrayType.ReservoirP28): result= 1]");
                    result = 1;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Returns true only for item IDs 257 and 258; every other ID gives false.
        /// </summary>
        private bool GetListValue(long itemId)
        {
            var result = false;

            try
            {
                switch (itemId)
                {
                    case 257:
                    case 258:
                        result = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Gives the highest vial position for a tray name. "Large Reservoir" gives -1 and "No
        /// tray" gives 0, matching the -1 and 0 cases that GetValueTypeVial handles for the tray
        /// maximum.
        /// </summary>
        private int GetMaxVialValue(string trayType)
        {
            int result;
            try
            {
                switch (trayType)
                {
                    case "6x6":
                        result = 36;
                        break;
                    case "6x8":
                        result = 48;
                        break;
                    case "96 Position/No Tray":
                    // Both spellings of the 96-position tray share the MaxVialPosition limit.
                    case "96 Positions/No Tray":
                        result = MaxVialPosition;
                        break;
                    case "Large Reservoir":
                        result = -1;
                        break;
                    case "No tray":
                        result = 0;
                        break;
                    default:
                        // An unknown name throws, and the catch below turns it into 0, the same
                        // value as "No tray".
                        throw new ArgumentException("(" + trayType + ") is not a valid tray type", "trayType");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Reads a method item's ID from the node text and its value from a sibling "Value"
        /// element, then resolves the PDA-related IDs 7000 to 7002. Both results go back through
        /// the ref parameters.
        /// </summary>
        private void GetMethodItemValue(ref string itemValue, ref long itemId, XmlNode nodeItem, bool drawSample)
        {
            try
            {
                // Text that does not parse sets itemId to 0, because TryParse always writes its
                // out argument.
                long.TryParse(nodeItem.InnerText, out itemId);
                // The value is taken only when the parent's last child is a "Value" element.
                // Otherwise itemValue keeps whatever the caller passed in.
                if (nodeItem.ParentNode != null && nodeItem.ParentNode.LastChild.Name == "Value")
                {
                    itemValue = nodeItem.ParentNode.LastChild.InnerText;
                }

                switch (itemId)
                {
                    // The corrected value of item 7000 is remembered in CurrentPdaChannelId, so
                    // 7000 must be processed before 7001 and 7002 for their remapping to happen.
                    case 7000:
                        itemValue = CorrectValue(string.Empty, itemId, itemValue, false, drawSample);
                        CurrentPdaChannelId = itemValue;
                        Logger.Log(DebugLevel.Comm, "CurrentPdaChannelID = " + itemValue);
                        break;
                    case 7001:
                        // For 7001 and 7002 the item ID itself is replaced by the number
                        // CorrectValue derives from the stored channel ID. If no channel has been
                        // stored, the ID stays 7001 or 7002. If the corrected text is not numeric,
                        // the ID becomes 0.
                        if (!string.IsNullOrEmpty(CurrentPdaChannelId))
                        {
                            long.TryParse(
                                CorrectValue(string.Empty, itemId, CurrentPdaChannelId, true, drawSample),
                                out itemId);
                            Logger.Log(DebugLevel.Comm, "PDAWavelengthID = " + itemId);
                        }

                        break;
                    case 7002:
                        if (!string.IsNullOrEmpty(CurrentPdaChannelId))
                        {
                            long.TryParse(
                                CorrectValue(string.Empty, itemId, CurrentPdaChannelId, true, drawSample),
                                out itemId);
                            Logger.Log(DebugLevel.Comm, "PDABandwidthID = " + itemId);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Reads a polling interval from a fixed HKLM key, using regKey as the value name. A
        /// missing, non-numeric or zero entry gives the default of 5, as does any exception. For
        /// example, "12" gives 12 and "abc" gives 5. Negative numbers are returned as read.
        /// </summary>
        private int GetPollingInterval(string regKey)
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            int result;
            try
            {
                int.TryParse(Utility.ReadHKLMRegistryEntry("Software\\Mivotor\\CmPA800PLUS", regKey), out result);
                if (result == 0)
                {
                    result = 5;
                }

                Logger.Log(DebugLevel.Comm, "PolingInterval = " + result);
            }
            catch (Exception ex)
            {
                result = 5;
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }

            return result;
        }

        /// <summary>
        /// Reads an embedded resource as text. The name is prefixed with the assembly's namespace,
        /// so callers pass only the file part. A missing resource gives an empty string. Read
        /// errors are not caught and reach the caller.
        /// </summary>
        private string GetResourceTextFile(string filename)
        {
            var result = string.Empty;

            using (var stream = GetType().Assembly.GetManifestResourceStream("TORSANO.PA800Plus.Comm." + filename))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }

            return result;
        }

        /// <summary>
        ///     Gets the name of the sample list tray type.
        /// </summary>
        /// <param name="trayType">Type of the tray.</param>
        private string GetSampleListTrayTypeName(string trayType)
        {
            var name = trayType;
            try
            {
                // Only "1" to "4" are mapped; any other input, null included, is returned
                // unchanged.
                switch (trayType)
                {
                    case "1":
                        name = "BI";
                        break;
                    case "2":
                        name = "SI";
                        break;
                    case "3":
                        name = "BO";
                        break;
                    case "4":
                        name = "SO";
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }

            return name;
        }

        /// <summary>
        /// Returns the vial to use for this run when the item is an inlet or outlet vial with an
        /// increment setting under key. Otherwise it returns the vial passed in. The running index
        /// stored in the m_incrementVials entry starts at the configured vial and advances by one
        /// whenever RunIndex is a positive multiple of the increment.
        /// </summary>
        private int GetValueTypeVial(Item objItem, string key, int vial)
        {
            var result = vial;
            try
            {
                var lockActionResult = LockedAction.ExecuteAction(
                    () =>
                        {
                            // A null or empty key, an empty dictionary or an unknown key leaves
                            // the result equal to vial.
                            if (!string.IsNullOrEmpty(key) && m_incrementVials != null
                                                           && m_incrementVials.Count > 0
                                                           && m_incrementVials.ContainsKey(key))
                            {
                                var incrementVial = m_incrementVials[key];

                                if (objItem.ConventionType == ConventionType.INLET_VIAL
                                    && incrementVial.IncrementInlet > 0)
                                {
                                    // A zero index means not yet started, so it is seeded from
                                    // InletVial. For example, with InletVial 5 and IncrementInlet
                                    // 2: the first call gives 5, RunIndex 2 gives 6, and RunIndex
                                    // 3 keeps 6.
                                    if (incrementVial.RunInletIndex == 0)
                                    {
                                        Logger.Log(DebugLevel.Comm, $"incrementVial.RunInletIndex = incrementVial.InletVial = {incrementVial.InletVial}");
                                        incrementVial.RunInletIndex = incrementVial.InletVial;
                                    }
                                    else if (RunIndex > 0 && RunIndex % incrementVial.IncrementInlet == 0)
                                    {
                                        Logger.Log(DebugLevel.Comm, $"incrementVial.RunInletIndex++ (RunIndex({RunIndex}) % incrementVial.IncrementInlet({incrementVial.IncrementInlet}))");
                                        incrementVial.RunInletIndex++;
                                    }

                                    result = incrementVial.RunInletIndex;

                                    // The tray maximum controls wrap-around. -1 routes through the
                                    // reservoir gap mapping, 0 forces 0, and a positive maximum
                                    // wraps anything above it back to 1. For example, index 37 on
                                    // a 36-position tray becomes 1.
                                    switch (incrementVial.InletTrayMaxPos)
                                    {
                                        case -1:
                                            result = GetLargeReservoirIndex(result);
                                            break;
                                        case 0:
                                            result = 0;
                                            break;
                                        default:
                                            if (incrementVial.InletTrayMaxPos > 0 && result > incrementVial.InletTrayMaxPos)
                                            {
                                                result = 1;
                                            }

                                            break;
                                    }

                                    Logger.Log(DebugLevel.Comm, $"ConventionType.INLET_VIAL({key}).RunInletIndex = {result}]");
                                    // The wrapped value is stored back, so the next run continues
                                    // from it. A stored 0 counts as not started and causes
                                    // re-seeding from InletVial on the next call.
                                    incrementVial.RunInletIndex = result;
                                }

                                // Outlet vials follow the same seeding, stepping and wrapping
                                // rules, using the outlet fields. An item has a single
                                // ConventionType, so at most one of these two blocks runs per
                                // call.
                                if (objItem.ConventionType == ConventionType.OUTLET_VIAL
                                    && incrementVial.IncrementOutlet > 0)
                                {
                                    if (incrementVial.RunOutletIndex == 0)
                                    {
                                        Logger.Log(DebugLevel.Comm, $" incrementVial.RunOutletIndex = incrementVial.OutletVial = {incrementVial.OutletVial}");
                                        incrementVial.RunOutletIndex = incrementVial.OutletVial;
                                    }
                                    else if (RunIndex > 0 && RunIndex % incrementVial.IncrementOutlet == 0)
                                    {
                                        Logger.Log(DebugLevel.Comm, $"incrementVial.RunOutletIndex++ (RunIndex ({RunIndex}) % incrementVial.IncrementOutlet ({incrementVial.IncrementOutlet}))");
                                        incrementVial.RunOutletIndex++;
                                    }

                                    result = incrementVial.RunOutletIndex;

                                    switch (incrementVial.OutletTrayMaxPos)
                                    {
                                        case -1:
                                            result = GetLargeReservoirIndex(result);
                                            break;
                                        case 0:
                                            result = 0;
                                            break;
                                        default:
                                            if (incrementVial.OutletTrayMaxPos > 0 && result > incrementVial.OutletTrayMaxPos)
                                            {
                                                result = 1;
                                            }

                                            break;
                                    }

                                    Logger.Log(DebugLevel.Comm, $"ConventionType.OUTLET_VIAL({key}).RunInletIndex = {result}]");
                                    incrementVial.RunOutletIndex = result;
                                }
                            }

                            return;
                        },
                    m_lockIncrementVialList,
                    out var action);
                if (!lockActionResult)
                {
                    Logger.LogError(DebugLevel.Comm, "ExecuteAction failed action=" + action);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                // An exception gives 0. A lock failure is only logged and leaves result at the
                // input vial.
                result = 0;
            }

            if (!string.IsNullOrEmpty(key))
            {
                Logger.Log(DebugLevel.Comm, $"ConventionTypeVial({key}), Result = {result}]");
            }

            return result;
        }

        /// <summary>
        /// Picks the XPath for a method document's item IDs from its detector type, and records
        /// that type in SelectedDetectorType. The path selects ID attributes of items in the
        /// GENERAL and DETECTOR categories plus the detector-specific category.
        /// </summary>
        private string GetXPath(XmlNode xmlDocument)
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            var xpath = string.Empty;

            try
            {
                var singleNode = xmlDocument.SelectSingleNode("/Method/Instrument/@DetectorType");
                if (singleNode != null)
                {
                    var detector = singleNode.InnerText;
                    // The comparisons are exact and case-sensitive. A missing attribute or any
                    // other detector name returns an empty string and leaves SelectedDetectorType
                    // unchanged.
                    if (detector == "PDA")
                    {
                        SelectedDetectorType = DetectorType.PDA;
                        xpath =
                            "/Method/Instrument/Category[@CategoryType='GENERAL' or @CategoryType='PDADETECTOR' or @CategoryType='DETECTOR']/Item/@ID";
                    }

                    if (detector == "LIF")
                    {
                        SelectedDetectorType = DetectorType.LIF;
                        xpath =
                            "/Method/Instrument/Category[@CategoryType='GENERAL' or @CategoryType='LIFDETECTOR' or @CategoryType='DETECTOR']/Item/@ID";
                    }

                    if (detector == "UV")
                    {
                        SelectedDetectorType = DetectorType.UV;
                        xpath =
                            "/Method/Instrument/Category[@CategoryType='GENERAL' or @CategoryType='UVDETECTOR' or @CategoryType='DETECTOR']/Item/@ID";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }

            return xpath;
        }

        /// <summary>
        /// Deserializes the configuration XML into ItemValues. On empty input or a deserialization
        /// error, the exception is logged and ItemValues keeps its previous value.
        /// </summary>
        private void InitializeConfigXML(string strXml)
        {
            Logger.Log(DebugLevel.Comm, string.Empty);

            try
            {
                if (!string.IsNullOrEmpty(strXml))
                {
                    using (var stringReader = new StringReader(strXml))
                    {
                        var xmlSerializer = new XmlSerializer(typeof(ItemValues));
                        ItemValues = (ItemValues)xmlSerializer.Deserialize(stringReader);
                        return;
                    }
                }

                Logger.Log(DebugLevel.Comm, ": strXML is NULL");
                // Throwing here routes the empty-input case through the same log-only catch as
                // parse errors, so callers never see an exception.
                throw new Exception("strXML is NULL");
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }
        }

        /// <summary>
        /// Decodes a 5-byte instrument reply from its first byte. The return value says whether the
        /// command counts as accepted, and message receives a text for the code. Replies of any
        /// other length return false and leave message unchanged.
        /// </summary>
        private bool IsCommandAccepted(Comm.MdqCommand command, byte[] byteArray, ref string message)
        {
            Logger.Log(DebugLevel.Verbose, string.Empty);
            var flag = false;

            try
            {
                if (byteArray.Length == 5)
                {
                    var num = byteArray[0];
                    switch (num)
                    {
                        case 133:
                            message = "Enquiry.";
                            break;
                        case 144:
                            message = "Bad checksum.";
                            break;
                        case 146:
                            message = "Value out of range.";
                            break;
                        case 147:
                            message = "The value or command is illegal.";
                            // Code 147 sets the illegal-value text and still returns true.
                            flag = true;
                            break;
                        case 148:
                            message = "No more data.";
                            break;
                        case 149:
                            message = "End of data.";
                            break;
                        case 152:
                            message = "Illegal time.";
                            break;
                        case 153:
                            message = "Illegal item number.";
                            break;
                        case 154:
                            message = "Illegal value.";
                            break;
                        case 155:
                            message = "Illegal Duration.";
                            break;
                        case 156:
                            message = "File full.";
                            break;
                        case 160:
                            message = "Command accepted.";
                            // A plain "accepted" reply is enough for every command except
                            // DownloadPacket. A download is accepted only by code 164, so 160
                            // after a DownloadPacket returns false.
                            flag = command != Comm.MdqCommand.DownloadPacket;
                            break;
                        case 164:
                            message = "Time program file received.";
                            flag = command == Comm.MdqCommand.DownloadPacket;
                            break;
                        default:
                            // Unknown codes are shown as two hex digits; for example, byte 161
                            // gives "Unknown response: A1".
                            message = $"Unknown response: {num:X2}";
                            break;
                    }

                    Logger.Log(DebugLevel.Verbose, $"result: {flag}, message: {message}");
                }
                else
                {
                    Logger.LogError(DebugLevel.Comm, $"byteArray.Length: {byteArray.Length}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// Checks whether a 5-byte reply to a data request is a status code and not data. Only
        /// codes 147, 148 and 149 return true, with the matching DataRequestResponse. Any other
        /// reply returns false with dataRequestResponse left at Data and an empty message.
        /// </summary>
        private bool IsDataRequestStatusResponse(
            byte[] byteArray,
            out DataRequestResponse dataRequestResponse,
            out string message)
        {
            var result = false;
            message = string.Empty;
            dataRequestResponse = DataRequestResponse.Data;
            try
            {
                if (byteArray.Length == 5)
                {
                    var num = byteArray[0];
                    switch (num)
                    {
                        case 147:
                        {
                            message = "The value or command is illegal.";
                            dataRequestResponse = DataRequestResponse.IllegalValueOrCommand;
                            result = true;
                            break;
                        }

                        case 148:
                        {
                            message = "No more data.";
                            dataRequestResponse = DataRequestResponse.NoMoreData;
                            result = true;
                            break;
                        }

                        case 149:
                        {
                            message = "End of data.";
                            dataRequestResponse = DataRequestResponse.EndOfData;
                            result = true;
                            break;
                        }

                        default:
                            break;
                    }
                }
                
                if (result)
                {
                    Logger.Log(DebugLevel.Comm, $"{message}");
                }
            }
            catch (Exception ex)
            {
                // A null array throws on the Length check; this also ends up as false.
                Logger.LogError(DebugLevel.Comm, $"{ex}");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reports whether the catalog marks the item as READONLY. Unknown IDs give false, and so
        /// does a null ItemCollection, through the caught exception.
        /// </summary>
        private bool IsReadOnly(long itemId)
        {
            var result = false;

            try
            {
                var item = ItemCollection.Find(it => it.ID == itemId);
                if (item != null && item.DataType == DataType.READONLY)
                {
                    result = true;
                    Logger.Log(DebugLevel.Comm, " Item(" + itemId + ") -  is READONLY");
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logger.LogError(DebugLevel.Comm, $"{ex}");
            }

            return result;
        }
    }
}
