/*
 * Provides the worker's helpers for naming commands in logs, choosing the next command to send
 * from one of four command queues, and turning device replies and item values into the forms other
 * code uses. Banner, scan-data and XGM replies arrive as byte arrays, are pinned and marshalled
 * into structures, and then either update banner items or are raised one record at a time through
 * the ScanDataChanged and XgmDataChanged events. Item values are looked up by ID in the shared
 * item collection and converted by data type; for draw-sample calls, the values held in
 * m_incrementVials may override them. Tray and vial results are also written into
 * m_timeProgramItem when one is set. Most methods catch and log every exception and return a
 * fallback value instead of throwing.
 */
using NationalInstruments;
using TORSANO.PA800PlusResources;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800Plus.Comm.Enums;
using TORSANO.PA800Plus.Comm.structs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

using MdqCommand = TORSANO.PA800Plus.Comm.Comm.MdqCommand;

namespace TORSANO.PA800Plus.Comm
{
    internal partial class QaWorker : IDisposable
    {
		// -----------------------------------------------------------------------------
		// PRIVATE METHODS
		// -----------------------------------------------------------------------------

		private string CommandDescription(MdqCommand command)
        {
            // Callers get the empty string for any enum value not listed below, and also when the
            // try block throws before a case assigns a value.
            string commandDescription = string.Empty;
            try
            {
                // Each case returns text equal to the enum member's own name, for use in log
                // lines. A new MdqCommand member needs its own case here, or it is described as
                // empty.
                switch (command)
                {
                    case (MdqCommand.Unknown):
                        commandDescription = "Unknown";
                        break;
                    case (MdqCommand.Reset):
                        commandDescription = "Reset";
                        break;
                    case (MdqCommand.Home):
                        commandDescription = "Home";
                        break;
                    case (MdqCommand.ExecuteCommandForItemNumber):
                        commandDescription = "ExecuteCommandForItemNumber";
                        break;
                    case (MdqCommand.ReceiveValueForItemNumber):
                        commandDescription = "ReceiveValueForItemNumber";
                        break;
                    case (MdqCommand.ReceiveDurationForItemNumber):
                        commandDescription = "ReceiveDurationForItemNumber";
                        break;
                    case (MdqCommand.SendElapsedTime):
                        commandDescription = "SendElapsedTime";
                        break;
                    case (MdqCommand.SendTCS):
                        commandDescription = "SendTCS";
                        break;
                    case (MdqCommand.SendDeviceConfigurationStatus):
                        commandDescription = "SendDeviceConfigurationStatus";
                        break;
                    case (MdqCommand.SendStatus):
                        commandDescription = "SendStatus";
                        break;
                    case (MdqCommand.SendXgmData):
                        commandDescription = "SendXgmData";
                        break;
                    case (MdqCommand.SendBanner):
                        commandDescription = "SendBanner";
                        break;
                    case (MdqCommand.SendServiceMessage):
                        commandDescription = "SendServiceMessage";
                        break;
                    case (MdqCommand.SendAllNewValues):
                        commandDescription = "SendAllNewValues";
                        break;
                    case (MdqCommand.SendValueForItemNumber):
                        commandDescription = "SendValueForItemNumber";
                        break;
                    case (MdqCommand.SendHighSpeedScanData):
                        commandDescription = "SendHighSpeedScanData";
                        break;
                    case (MdqCommand.DownloadFile):
                        commandDescription = "DownloadFile";
                        break;
                    case (MdqCommand.DownloadPacket):
                        commandDescription = "DownloadPacket";
                        break;
                    case (MdqCommand.DownloadFileEOF):
                        commandDescription = "DownloadFileEOF";
                        break;
                    case (MdqCommand.EventMark):
                        commandDescription = "EventMark";
                        break;
                    case (MdqCommand.AutoZero):
                        commandDescription = "AutoZero";
                        break;
                    case (MdqCommand.AutoZeroReceive):
                        commandDescription = "AutoZeroReceive";
                        break;
                    case (MdqCommand.StartTimeProgram):
                        commandDescription = "StartTimeProgram";
                        break;
                    case (MdqCommand.StopTimeProgram):
                        commandDescription = "StopTimeProgram";
                        break;
                    case (MdqCommand.ReadyForInjection):
                        commandDescription = "ReadyForInjection";
                        break;
                    case (MdqCommand.Hold):
                        commandDescription = "Hold";
                        break;
                    case (MdqCommand.Continue):
                        commandDescription = "Continue";
                        break;
                    case (MdqCommand.MonitorBaseline):
                        commandDescription = "MonitorBaseline";
                        break;
                    case (MdqCommand.PanicStop):
                        commandDescription = "PanicStop";
                        break;
                    case (MdqCommand.StopDataCollection):
                        commandDescription = "StopDataCollection";
                        break;
                    case (MdqCommand.StopProcess):
                        commandDescription = "StopProcess";
                        break;
                    case (MdqCommand.CollectPDARaw):
                        commandDescription = "CollectPDARaw";
                        break;
                    case (MdqCommand.CollectUVRaw):
                        commandDescription = "CollectUVRaw";
                        break;
                    case (MdqCommand.CollectLIFRaw):
                        commandDescription = "CollectLIFRaw";
                        break;
                    case (MdqCommand.SetParametersChangedBit):
                        commandDescription = "SetParametersChangedBit";
                        break;
                    case (MdqCommand.SendAllChangedParameters):
                        commandDescription = "SendAllChangedParameters";
                        break;
                    // Values not mapped above, including numbers cast to MdqCommand that match no
                    // member, end up with the empty description.
                    default:
                        commandDescription = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the description assigned before the
                // failure is still returned.
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
            return commandDescription;
        }

        /// <summary>
        /// Returns the first command in the chosen queue that is ready to send or waiting for its
        /// response (the head, which ExecuteCommand and the replies update). If none is found, tempCommand
        /// is returned unchanged. Each queue is scanned only while its own lock is held.
        /// </summary>
        private structs.MdqCommandType CommandToSend(Enums.BufferType bufferType, structs.MdqCommandType tempCommand)
        {
            // Each branch overwrites tempCommand only when it finds a candidate, so the caller's
            // value is the result whenever nothing matches, including for BufferType values with
            // no case here.
            switch (bufferType)
            {
                case Enums.BufferType.Direct:
                    string directActionMessage;
                    if (!LockedAction.ExecuteAction(() =>
                    {
                        // The scan runs from the front, so the earliest entry whose state is not
                        // Unknown wins. For example, with states [Unknown, ReadyToSend,
                        // ReadyToSend], the entry at index 1 is returned.
                        for (int i = 0; i < m_directCommands.Count; i++)
                        {
                            structs.MdqCommandType rowCommand = m_directCommands[i].MdqCommand;
                            if (rowCommand.CommandState != Enums.CommandState.Unknown)
                            {
                                tempCommand = rowCommand;
                                break;
                            }
                        }
                    }, m_lockDirectCommandList, out directActionMessage))
                    {
                        // When ExecuteAction reports failure, its message is logged and
                        // tempCommand keeps whatever the action had set by then, which may still
                        // be the caller's fallback.
                        Logger.LogError(DebugLevel.Error, "ExecuteAction failed action=" + directActionMessage);
                    }
                    break;
                case Enums.BufferType.Configuration:
                    string configurationActionMessage;
                    if (!LockedAction.ExecuteAction(() =>
                    {
                        // Only the first configuration entry is examined, not the whole list. A
                        // head entry whose command type is ReadDeviceState is passed over, so such
                        // commands are not returned through this branch.
                        if (m_configurationItems[0].MdqCommand.CommandState != Enums.CommandState.Unknown && m_configurationItems[0].MdqCommand.CommandType != Enums.CommandType.ReadDeviceState)
                        {
                            tempCommand = m_configurationItems[0].MdqCommand;
                        }
                    }, m_lockConfigurationItemList, out configurationActionMessage))
                    {
                        Logger.LogError(DebugLevel.Error, "ExecuteAction failed action=" + configurationActionMessage);
                    }
                    break;
                case Enums.BufferType.Method:
                    string methodActionMessage;
                    if (!LockedAction.ExecuteAction(() =>
                    {
                        // This is the same first-non-Unknown scan as for the direct queue. As
                        // there, ReadDeviceState commands are not excluded, unlike in the
                        // configuration and other queues.
                        for (int i = 0; i < m_methodItems.Count; i++)
                        {
                            structs.MdqCommandType rowCommand = m_methodItems[i].MdqCommand;
                            if (rowCommand.CommandState != Enums.CommandState.Unknown)
                            {
                                tempCommand = rowCommand;
                                break;
                            }
                        }
                    }, m_lockMethodItemList, out methodActionMessage))
                    {
                        Logger.LogError(DebugLevel.Error, "ExecuteAction failed action=" + methodActionMessage);
                    }
                    break;
                case Enums.BufferType.Other:
                    OtherItem item = null;
                    string otherActionMessage;
                    if (!LockedAction.ExecuteAction(() =>
                    {
                        // FirstOrDefault yields null when no entry matches, which keeps item null
                        // and the fallback in place. The cast assumes every element of
                        // m_otherItems is an OtherItem.
                        item = (OtherItem)m_otherItems.FirstOrDefault(row =>
                        {
                            OtherItem temp = (OtherItem)row;
                            return (temp.MdqCommand.CommandState != Enums.CommandState.Unknown) && (temp.MdqCommand.CommandType != Enums.CommandType.ReadDeviceState);
                        });
                    }, m_lockOtherItemsList, out otherActionMessage))
                    {
                        Logger.LogError(DebugLevel.Error, "ExecuteAction failed action=" + otherActionMessage);
                    }

                    // The match is read after the lock has been released, inside ExecuteAction's
                    // callback scope only for the search itself.
                    if (item != null)
                    {
                        tempCommand = item.MdqCommand;
                    }

                    // This test applies to whatever tempCommand now holds, including the caller's
                    // own command when no queue entry matched. A ready, non-ReadDeviceState
                    // command is passed to AddCommand for the Other buffer before it is returned.
                    if (tempCommand.CommandState == Enums.CommandState.ReadyToSend && tempCommand.CommandType != Enums.CommandType.ReadDeviceState)
                    {
                        AddCommand(Enums.BufferType.Other, tempCommand);
                    }
                    break;
            }
            // Only the Other branch calls AddCommand; the Direct, Configuration and Method
            // branches just report what they found.
            return tempCommand;
        }

        private void ConvertByteArrayToBannerStructure(byte[] byteArray)
        {
            try
            {
                // This buffer only supplies the marshalled size of BannerStructure for the length
                // test; the next step replaces it with the input array itself.
                byte[] bytes = new byte[Marshal.SizeOf(typeof(BannerStructure))];
                // Replies shorter than one BannerStructure are ignored without any log entry.
                // Longer replies are read from offset 0, and any bytes past the structure are not
                // looked at.
                if (byteArray.Length >= bytes.Length)
                {
                    bytes = byteArray;
                    // Pinning stops the garbage collector from moving the array while
                    // PtrToStructure reads through its raw address. The handle is freed right
                    // after the read.
                    GCHandle gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    BannerStructure bannerStructure = (BannerStructure)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(BannerStructure));
                    gcHandle.Free();

                    // Each field becomes invariant-culture text and goes to its banner item:
                    // option bits to OptionBitsItemId, then detector, serial number, major version
                    // and minor version to item IDs 5001 to 5004 in that order.
                    string itemValue = bannerStructure.optionBits.ToString(CultureInfo.InvariantCulture);
                    UpdateBannerItem(OptionBitsItemId, itemValue);

                    itemValue = bannerStructure.currentDetector.ToString(CultureInfo.InvariantCulture);
                    // The detector value is also kept in typed form in CurrentDetectorType,
                    // besides the text stored in the banner item.
                    CurrentDetectorType = bannerStructure.currentDetector;
                    UpdateBannerItem(Convert.ToInt32(5001), itemValue);

                    // The serial number is a fixed byte field; the helper converts it up to its
                    // terminator, and the raw bytes are logged beside the decoded text so the two
                    // can be compared.
                    itemValue = Utility.ConvertByteArrayWithTerminatorToString(bannerStructure.serialNumber);
                    LogByteTrain(bannerStructure.serialNumber, "serialNumber", itemValue);
                    UpdateBannerItem(Convert.ToInt32(5002), itemValue);

                    itemValue = bannerStructure.majorVersionNumber.ToString(CultureInfo.InvariantCulture);
                    UpdateBannerItem(Convert.ToInt32(5003), itemValue);

                    itemValue = bannerStructure.minorVersionNumber.ToString(CultureInfo.InvariantCulture);
                    UpdateBannerItem(Convert.ToInt32(5004), itemValue);
                }
            }
            catch (Exception ex)
            {
                // Only logging happens here. Banner items updated before the failure keep their
                // new values.
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
        }

        private void LogByteTrain(byte[] byteTrain, string description, string itemValue)
        {
            string bytes = string.Empty;
            // Each byte is appended after a space as two upper-case hex digits, so bytes {0x0A,
            // 0xFF} give " 0A FF", with a leading space.
            foreach (byte b in byteTrain)
            {
                bytes = string.Format("{0} {1:X2}", bytes, b);
            }
            // The raw hex and the decoded value are logged as two separate lines at High level,
            // both under the same description.
            Logger.LogInfo(DebugLevel.High, description + "=" + bytes);
            Logger.LogInfo(DebugLevel.High, description + "=" + itemValue);
        }

        private void ConvertByteArrayToScanDataStructure(byte[] byteArray)
        {
            try
            {
                // This is the marshalled size of one ScanData record. It serves as the stride for
                // splitting the reply into records.
                byte[] bytes = new byte[Marshal.SizeOf(typeof(ScanData))];
                Logger.Log(DebugLevel.High, " - byteArray.Length = " + byteArray.Length);
                Logger.Log(DebugLevel.High, " - bytes.Length = " + bytes.Length);
                // Replies smaller than one record are dropped without a log entry in this method.
                if (byteArray.Length >= bytes.Length)
                {
                    // Integer division counts whole records and throws away any remainder. For
                    // example, with a 20-byte record, a 65-byte reply gives factor 3 and its last
                    // 5 bytes are never read.
                    int factor = (byteArray.Length / bytes.Length);
                    Logger.Log(DebugLevel.High, " - factor = " + factor);
                    bytes = byteArray;
                    if (factor > 0)
                    {
                        // The array stays pinned while the records are read and while every
                        // handler runs; it is released only after the loop finishes.
                        GCHandle gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        var scanDataArray = Utility.PtrToStructureArray(gcHandle.AddrOfPinnedObject(), typeof(ScanData), factor);
                        foreach (ScanData scanData in scanDataArray)
                        {
                            // Handlers run synchronously on the calling thread, once per record
                            // and in array order. With no subscribers, the records are read and
                            // discarded.
                            ScanDataChanged?.Invoke(scanData);
                        }

                        gcHandle.Free();
                    }
                    else
                    {
                        Logger.Log(DebugLevel.High, " - (byteArray.Length / 48) < 0 ");
                    }
                }
            }
            catch (Exception ex)
            {
                // If a handler or the marshalling throws, the records after it are not raised and
                // the exception is only logged.
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
        }

        private void ConvertByteArrayToXgmDataStructure(byte[] byteArray)
        {
            try
            {
                // One XgmData record's marshalled size sets both the minimum reply length and the
                // stride used to split the reply.
                byte[] bytes = new byte[Marshal.SizeOf(typeof(XgmData))];
                Logger.Log(DebugLevel.High, " - byteArray.Length = " + byteArray.Length);
                Logger.Log(DebugLevel.High, " - bytes.Length = " + bytes.Length);
                if (byteArray.Length >= bytes.Length)
                {
                    // Whole records only: a reply of 2 records plus a few extra bytes gives factor
                    // 2, and the extra bytes are ignored.
                    int factor = byteArray.Length / bytes.Length;
                    Logger.Log(DebugLevel.High, " - factor = " + factor);
                    bytes = byteArray;
                    if (factor > 0)
                    {
                        // The pinned address stays valid for the helper and for every
                        // XgmDataChanged handler, until Free runs after the loop.
                        GCHandle gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        var xgmDataArray = Utility.PtrToStructureArray(gcHandle.AddrOfPinnedObject(), typeof(XgmData), factor);
                        foreach (XgmData xgmData in xgmDataArray)
                        {
                            // Each record is raised separately and in order, on the thread that
                            // called this method.
                            XgmDataChanged?.Invoke(xgmData);
                        }

                        gcHandle.Free();
                    }
                    else
                    {
                        Logger.Log(DebugLevel.High, " - (byteArray.Length / 48) < 0 ");
                    }
                }
                else
                {
                    // Unlike the scan-data path, a reply too short for one record is logged here.
                    Logger.Log(DebugLevel.High, " - byteArray.Length < bytes.Length");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
        }

        private string ConvertFromVialIndex(string vial, string tray)
        {
            // The input vial text is the result whenever parsing, a lookup or the tray-type check
            // fails.
            string returnVal = vial;

            try
            {
                string trayType = string.Empty;
                int trayIndex;
                int vialIndex;
                // Both strings must parse as integers. If either fails, trayType stays empty, the
                // tray-type switch below throws, and the catch returns the original vial text.
                if (int.TryParse(vial, out vialIndex) && int.TryParse(tray, out trayIndex))
                {
                    // Tray indexes 1 to 4 read the Value of items 155 to 158 as the tray type
                    // name. Any other index throws and leads to the vial text being returned.
                    switch (trayIndex)
                    {
                        case 1:
                            trayType = ItemValues.Items.ItemCollection.Find(it => it.ID == 155).Value;
                            break;
                        case 2:
                            trayType = ItemValues.Items.ItemCollection.Find(it => it.ID == 156).Value;
                            break;
                        case 3:
                            trayType = ItemValues.Items.ItemCollection.Find(it => it.ID == 157).Value;
                            break;
                        case 4:
                            trayType = ItemValues.Items.ItemCollection.Find(it => it.ID == 158).Value;
                            break;
                        default:
                            throw new ArgumentException(string.Format("{0} is not a valid tray index", trayIndex), "trayIndex");
                    }
                }

                int vialsPerTray;
                // The tray type name sets how many vials make up one lettered row. Names must
                // match exactly, including case and spacing, or the method throws and falls back
                // to the vial text.
                switch (trayType)
                {
                    case "6x6":
                        vialsPerTray = 6;
                        break;
                    case "6x8":
                        vialsPerTray = 8;
                        break;
                    case "96 Position/No Tray":
                        vialsPerTray = 12;
                        break;
                    case "Large Reservoir":
                        vialsPerTray = 6;
                        break;
                    case "No Tray":
                        vialsPerTray = 0;
                        break;
                    default:
                        throw new ArgumentException(trayType + " is not a valid tray type", "trayType");
                }

                // "No Tray" always yields "A0", whatever the vial number.
                if (vialsPerTray == 0)
                {
                    returnVal = "A0";
                }
                else
                {
                    // For example, vial 10 on a "6x8" tray gives trayPosition = 9 / 8 = 1 and
                    // vialPosition = 10 - 8 = 2, so the result is "B2". Vial 8 gives 7 / 8 = 0 and
                    // "A8", so positions run from 1 to vialsPerTray within a row.
                    int trayPosition = (vialIndex - 1) / vialsPerTray;
                    int vialPosition = vialIndex - (trayPosition * vialsPerTray);

                    // Row 0 becomes the character 'A' (code 65), row 1 becomes 'B', and so on,
                    // followed by the position within the row.
                    returnVal = ((char)(65 + trayPosition)).ToString() + vialPosition.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
            return returnVal;
        }

        /// <summary>
        /// Converts one item value into the text form used for the item's data type. It applies
        /// fixed per-item adjustments, then lets draw-sample overrides and time-program bookkeeping
        /// act on the result.
        /// </summary>
        private string CorrectValue(string key, long itemId, string itemValue, bool listValue, bool drawSample)
        {
            // The empty result is kept for unknown item IDs, for values that fail to parse, and
            // for list values that match nothing.
            string returnVal = string.Empty;
            try
            {
                // When no item has this ID, every conversion and the time-program update are
                // skipped, and the empty string is returned.
                Item searchedItem = ItemCollection.Find(it => it.ID == itemId);

                if (searchedItem != null)
                {
                    // Spectral Rate (69), ChannelRateID (70), XgmRateID (95)
                    switch (searchedItem.ID)
                    {
                        case 69: // Spectral Rate
                            // A value of "0" for rate items 69 and 70 is replaced by "1" before
                            // conversion, as the log text states.
                            if (itemValue == "0")
                            {
                                itemValue = "1";
                                Logger.Log(DebugLevel.High, " - Spectral Rate (itemID = 69) changed value from [0 = OFF (NOT VALID VALUE)] to [1 = 0.5Hz]");
                            }
                            break;
                        case 70: // ChannelRateID
                            if (itemValue == "0")
                            {
                                itemValue = "1";
                                Logger.Log(DebugLevel.High, " - ChannelRateID (itemID = 70) changed value from [0 = OFF (NOT VALID VALUE)] to [1 = 0.5Hz]");
                            }
                            break;
                        case 95: // XgmRateID
                            // This changes the DataType of the stored item itself, not a local
                            // copy of the value, so later lookups of item 95 also see INTEGER.
                            searchedItem.DataType = DataType.INTEGER;
                            break;
                    }

                    int intVal;
                    switch (searchedItem.DataType)
                    {
                        case DataType.INTEGER:
                            // A value that does not parse as an integer leaves the result empty.
                            if (int.TryParse(itemValue, out intVal))
                            {
                                if (drawSample)
                                {
                                    // Draw-sample values go through GetValueTypeVial with the key
                                    // before being formatted.
                                    intVal = this.GetValueTypeVial(searchedItem, key, intVal);
                                }

                                returnVal = intVal.ToString(CultureInfo.InvariantCulture);
                            }
                            break;
                        case DataType.FLOAT:
                            // The text passes through ReplaceDecimalPoint before double.TryParse,
                            // which reads numbers in the current culture.
                            itemValue = Utility.ReplaceDecimalPoint(itemValue);
                            double floatVal;
                            if (double.TryParse(itemValue, out floatVal))
                            {
                                int digits;
                                // Digits that fail to parse leave 0, so the value is formatted
                                // with F0, without decimals.
                                int.TryParse(searchedItem.Digits, out digits);

                                switch (itemId)
                                {
                                    // Spectral Wavelength
                                    case 143:
                                        // Item 143 has 0.33 added before formatting. For example,
                                        // "254" with Digits "2" becomes 254.33 and formats as
                                        // "254.33".
                                        floatVal += 0.33f;
                                        break;
                                }

                                // The format pattern is built from Digits; a Digits value of 3
                                // gives "{0:F3}", three decimal places.
                                returnVal = string.Format("{0:F" + digits.ToString() + "}", floatVal);
                            }
                            else
                            {
                                Logger.LogError(DebugLevel.Error, "Unable to parse " + itemValue + " to a double");
                            }
                            break;
                        default:
                            // A STRING-typed item 143 gets the same 0.33 offset but is always
                            // formatted with two decimals, whatever its Digits value.
                            if (searchedItem.DataType == DataType.STRING && itemId == 143) // Spectral Wavelength
                            {
                                itemValue = Utility.ReplaceDecimalPoint(itemValue);
                                double doubleVal;
                                if (double.TryParse(itemValue, out doubleVal))
                                {
                                    doubleVal += 0.33f;
                                    returnVal = string.Format("{0:F2}", doubleVal);
                                }
                                else
                                {
                                    Logger.LogError(DebugLevel.Error, "Unable to parse " + itemValue + " to a double");
                                }
                            }
                            else if (searchedItem.DataType == DataType.STRING)
                            {
                                // Other STRING items are returned unchanged, without any parsing.
                                returnVal = itemValue;
                            }
                            else if (searchedItem.DataType == DataType.LIST && searchedItem.DataType != DataType.NONE)
                            {
                                {
                                    // With listValue set, itemValue is an index into the list, and
                                    // that entry's text is returned. For example, "2" with five
                                    // entries returns entry 2's Value, while an index at or past
                                    // the end returns the item ID as text.
                                    if (listValue && searchedItem.DataType == DataType.LIST)
                                    {
                                        int outVal;
                                        if (int.TryParse(itemValue, out outVal))
                                        {
                                            returnVal = searchedItem.List.ListItemCollection.Count > outVal ? searchedItem.List.ListItemCollection[outVal].Value : itemId.ToString(CultureInfo.InvariantCulture);
                                        }
                                    }
                                    else if (int.TryParse(itemValue, out intVal))
                                    {
                                        int staticMinValue;
                                        int.TryParse(searchedItem.MinValue, out staticMinValue);

                                        int staticStepValue;
                                        int.TryParse(searchedItem.Step, out staticStepValue);

                                        intVal = staticMinValue + (intVal * staticStepValue);

                                        returnVal = intVal.ToString(CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        // A value that is not numeric is matched against the list
                                        // entry texts. The position i of the first match gives
                                        // MinValue + i * Step, and no match leaves the result
                                        // empty.
                                        for (int i = 0; i < searchedItem.List.Count; i++)
                                        {
                                            if (searchedItem.List[i].Value == itemValue)
                                            {
                                                int staticMinValue;
                                                int.TryParse(searchedItem.MinValue, out staticMinValue);

                                                int staticStepValue;
                                                int.TryParse(searchedItem.Step, out staticStepValue);

                                                intVal = staticMinValue + (i * staticStepValue);

                                                returnVal = intVal.ToString(CultureInfo.InvariantCulture);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                    }
                 
                    // For draw-sample calls with a key, tray and vial items take their values from
                    // the entry held for that key. This happens only when that side's sample-list
                    // flag is set; other items keep the converted value.
                    if (!string.IsNullOrEmpty(key) & drawSample)
                    {
                        IncrementVial incrementVial = m_incrementVials[key];

                        switch (searchedItem.ConventionType)
                        {
                            case ConventionType.INLET_TRAY:
                                if (incrementVial.InletTraySampleList)
                                {
                                    returnVal = incrementVial.InletTrayType.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                            case ConventionType.INLET_VIAL:
                                // The inlet vial is governed by the same InletTraySampleList flag
                                // as the inlet tray.
                                if (incrementVial.InletTraySampleList)
                                {
                                    returnVal = incrementVial.InletVial.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                            case ConventionType.OUTLET_TRAY:
                                if (incrementVial.OutletTraySampleList)
                                {
                                    returnVal = incrementVial.OutletTrayType.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                            case ConventionType.OUTLET_VIAL:
                                // The outlet vial likewise follows OutletTraySampleList, the flag
                                // shared with the outlet tray.
                                if (incrementVial.OutletTraySampleList)
                                {
                                    returnVal = incrementVial.OutletVial.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                        }
                    }
                  
                    // While a time-program item is set, each tray or vial result is stored in its
                    // matching field, and ID grows by one for each value stored. For example,
                    // converting all four tray and vial items raises ID by 4.
                    if (m_timeProgramItem != null)
                    {
                        switch (searchedItem.ConventionType)
                        {
                            case ConventionType.INLET_TRAY:
                                m_timeProgramItem.InletTray = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                            case ConventionType.INLET_VIAL:
                                m_timeProgramItem.InletVial = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                            case ConventionType.OUTLET_TRAY:
                                m_timeProgramItem.OutletTray = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                            case ConventionType.OUTLET_VIAL:
                                m_timeProgramItem.OutletVial = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                        }
                    }
                }

                // Only draw-sample calls are logged, showing the input after any rate adjustment
                // and the final result.
                if (drawSample)
                {
                    string temp = string.Format("CorrectValue:  [key = {0}] - [itemID = {1}] - [ItemValue = {2}] - [Result = {3}]", key, itemId, itemValue, returnVal);
                    Logger.Log(DebugLevel.High, temp);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and the result built so far, often empty, is returned
                // instead of rethrowing.
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
            return returnVal;
        }

        /// <summary>
        /// Follows the same steps as CorrectValue, except that its type switch has no plain STRING
        /// case. As a result, STRING items other than 143 return the empty string here instead of
        /// their input.
        /// </summary>
        private string CorrectValueIncrementVials(string key, long itemId, string itemValue, bool listValue, bool drawSample)
        {
            string returnVal = string.Empty;
            try
            {
                // The same ID lookup; with no match, only the draw-sample log line below can still
                // run.
                Item searchedItem = ItemCollection.Find(it => it.ID == itemId);

                if (searchedItem != null)
                {
                    // Spectral Rate (69), ChannelRateID (70), XgmRateID (95)
                    switch (searchedItem.ID)
                    {
                        case 69: // Spectral Rate
                            if (itemValue == "0")
                            {
                                itemValue = "1";
                                Logger.Log(DebugLevel.High, " - Spectral Rate (itemID = 69) changed value from [0 = OFF (NOT VALID VALUE)] to [1 = 0.5Hz]");
                            }
                            break;
                        case 70: // ChannelRateID
                            if (itemValue == "0")
                            {
                                itemValue = "1";
                                Logger.Log(DebugLevel.High, " - ChannelRateID (itemID = 70) changed value from [0 = OFF (NOT VALID VALUE)] to [1 = 0.5Hz]");
                            }
                            break;
                        case 95: // XgmRateID
                            // As in CorrectValue, this permanently sets the shared item's DataType
                            // to INTEGER.
                            searchedItem.DataType = DataType.INTEGER;
                            break;
                    }

                    int intVal;
                    switch (searchedItem.DataType)
                    {
                        case DataType.INTEGER:
                            if (int.TryParse(itemValue, out intVal))
                            {
                                if (drawSample)
                                {
                                    // Draw-sample integers are remapped through GetValueTypeVial
                                    // before formatting, the same as in CorrectValue.
                                    intVal = this.GetValueTypeVial(searchedItem, key, intVal);
                                }

                                returnVal = intVal.ToString(CultureInfo.InvariantCulture);
                            }
                            break;
                        case DataType.FLOAT:
                            itemValue = Utility.ReplaceDecimalPoint(itemValue);
                            double floatVal;
                            if (double.TryParse(itemValue, out floatVal))
                            {
                                int digits;
                                int.TryParse(searchedItem.Digits, out digits);

                                switch (itemId)
                                {
                                    // Spectral Wavelength
                                    case 143:
                                        // This is the same fixed 0.33 offset for item 143 when it
                                        // is typed as FLOAT; the precision still comes from
                                        // Digits.
                                        floatVal += 0.33f;
                                        break;
                                }

                                returnVal = string.Format("{0:F" + digits.ToString() + "}", floatVal);
                            }
                            else
                            {
                                Logger.LogError(DebugLevel.Error, "Unable to parse " + itemValue + " to a double");
                            }
                            break;
                        default:
                            // A STRING-typed item 143 is the only STRING case handled; it always
                            // gets two decimals.
                            if (searchedItem.DataType == DataType.STRING && itemId == 143) // Spectral Wavelength
                            {
                                itemValue = Utility.ReplaceDecimalPoint(itemValue);
                                double doubleVal;
                                if (double.TryParse(itemValue, out doubleVal))
                                {
                                    doubleVal += 0.33f;
                                    returnVal = string.Format("{0:F2}", doubleVal);
                                }
                                else
                                {
                                    Logger.LogError(DebugLevel.Error, "Unable to parse " + itemValue + " to a double");
                                }
                            }
                            else if (searchedItem.DataType == DataType.LIST && searchedItem.DataType != DataType.NONE)
                            {
                                {
                                    if (listValue && searchedItem.DataType == DataType.LIST)
                                    {
                                        int outVal;
                                        if (int.TryParse(itemValue, out outVal))
                                        {
                                            returnVal = searchedItem.List.ListItemCollection.Count > outVal ? searchedItem.List.ListItemCollection[outVal].Value : itemId.ToString(CultureInfo.InvariantCulture);
                                        }
                                    }
                                    else if (int.TryParse(itemValue, out intVal))
                                    {
                                        int staticMinValue;
                                        int.TryParse(searchedItem.MinValue, out staticMinValue);

                                        int staticStepValue;
                                        int.TryParse(searchedItem.Step, out staticStepValue);

                                        intVal = staticMinValue + (intVal * staticStepValue);

                                        returnVal = intVal.ToString(CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        // A text match at position i gives MinValue + i * Step.
                                        // For example, a match at 2 with MinValue 0 and Step 10
                                        // gives "20".
                                        for (int i = 0; i < searchedItem.List.Count; i++)
                                        {
                                            if (searchedItem.List[i].Value == itemValue)
                                            {
                                                int staticMinValue;
                                                int.TryParse(searchedItem.MinValue, out staticMinValue);

                                                int staticStepValue;
                                                int.TryParse(searchedItem.Step, out staticStepValue);

                                                intVal = staticMinValue + (i * staticStepValue);

                                                returnVal = intVal.ToString(CultureInfo.InvariantCulture);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                    }

                    // Sample-list overrides replace the converted result only for tray and vial
                    // items whose side's flag is set.
                    if (!string.IsNullOrEmpty(key) & drawSample)
                    {
                        IncrementVial incrementVial = m_incrementVials[key];

                        switch (searchedItem.ConventionType)
                        {
                            case ConventionType.INLET_TRAY:
                                if (incrementVial.InletTraySampleList)
                                {
                                    returnVal = incrementVial.InletTrayType.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                            case ConventionType.INLET_VIAL:
                                if (incrementVial.InletTraySampleList)
                                {
                                    returnVal = incrementVial.InletVial.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                            case ConventionType.OUTLET_TRAY:
                                if (incrementVial.OutletTraySampleList)
                                {
                                    returnVal = incrementVial.OutletTrayType.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                            case ConventionType.OUTLET_VIAL:
                                if (incrementVial.OutletTraySampleList)
                                {
                                    returnVal = incrementVial.OutletVial.ToString(CultureInfo.InvariantCulture);
                                }
                                break;
                        }
                    }

                    // Time-program fields and the ID counter are updated exactly as in
                    // CorrectValue, once for each tray or vial item converted.
                    if (m_timeProgramItem != null)
                    {
                        switch (searchedItem.ConventionType)
                        {
                            case ConventionType.INLET_TRAY:
                                m_timeProgramItem.InletTray = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                            case ConventionType.INLET_VIAL:
                                m_timeProgramItem.InletVial = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                            case ConventionType.OUTLET_TRAY:
                                m_timeProgramItem.OutletTray = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                            case ConventionType.OUTLET_VIAL:
                                m_timeProgramItem.OutletVial = returnVal;
                                m_timeProgramItem.ID++;
                                break;
                        }
                    }
                }

                if (drawSample)
                {
                    // The log line reuses the "CorrectValue" label, so entries from both methods
                    // look the same in the log.
                    string temp = string.Format("CorrectValue:  [key = {0}] - [itemID = {1}] - [ItemValue = {2}] - [Result = {3}]", key, itemId, itemValue, returnVal);
                    Logger.Log(DebugLevel.High, temp);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Error, string.Format("{0}", ex));
            }
            // The empty string is returned for any item or value that no branch converted.
            return returnVal;
        }
    }
}
