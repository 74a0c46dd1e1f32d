/*
 * Turns method XML and single-packet XML into MDQ commands for the instrument, runs the polling
 * loop that drives them, and stores values the instrument reports back in the shared item
 * collections. ParseMethod queues a DownloadFile command, one DownloadPacket per writable category
 * item, the commit item 123, the packets of each program step (through ParseMethodEvent and
 * ParseMethodEventXml), and finally DownloadFileEOF carrying the last step's time. SendRequests is
 * the driving loop: each cycle it sleeps, takes at most one pending method and one pending packet,
 * then lets ProcessCommand handle one command from the highest-priority non-empty buffer.
 * ProcessCommand either sends a ready command or takes a snapshot of the instrument response and
 * passes it to the handler for that buffer. Shared queues and lists are touched only inside
 * LockedAction.ExecuteAction with one lock object per collection, and the Update methods create a
 * missing entry before writing its value.
 */
using NationalInstruments.NI4882;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800Plus.Comm.Enums;
using TORSANO.PA800Plus.Comm.structs;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;

using CommandType = TORSANO.PA800Plus.Comm.Enums.CommandType;
namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    /// This class manages the instrument behavior by sending commands and generating events depending on instrument responses.
    /// </summary>
    internal partial class QaWorker : IDisposable
    {
        #region Methods

        /// <summary>
        /// Parses the method.
        /// </summary>
        /// <param name="methodXml">The method XML.</param>
        /// <param name="drawSample">if set to <c>true</c> [draw sample].</param>
        private void ParseMethod(string methodXml, bool drawSample)
        {
            Logger.Log(DebugLevel.Debug);
            try
            {
                // The PDA channel is cleared at the start of every parse, even when the parse
                // stops early at the detector check.
                CurrentPdaChannelId = string.Empty;
                string infusionTime = string.Empty;
                XmlDocument valueNode = new XmlDocument();
                valueNode.LoadXml(methodXml);

                string xPath = GetXPath(valueNode);
                Logger.Log(DebugLevel.Method, "Xpath = " + xPath);

                // When the method's detector differs from the current one, the method is dropped
                // before any command is queued, so the instrument receives no partial download.
                if (CurrentDetectorType != (int)SelectedDetectorType)
                {
                    Logger.Log(DebugLevel.Debug, "Selected detector from method and current detector are different!!!");
                    return;
                }
                // The GUID is passed down to ParseMethodEventXml, where it becomes part of the
                // per-event key used for vial increments.
                string methodGuid = MethodGuid(valueNode);
                Logger.Log(DebugLevel.Method, "MethodGuid = " + methodGuid);

                XmlNodeList nodeList = valueNode.SelectNodes(xPath);
                if (nodeList == null)
                {
                    return;
                }
                AddCommand(BufferType.Method,
                    CreateMdqCommand(Comm.MdqCommand.DownloadFile, CommandType.DirectCommand, 0, "0", infusionTime));
                foreach (XmlNode xmlNode in nodeList)
                {
                    if (xmlNode.Name == "ID")
                    {
                        string itemId = xmlNode.InnerText;
                        // Looks up the Value of the category item whose ID attribute equals the ID
                        // text found by the first XPath.
                        xPath = @"/Method/Instrument/Category/Item[@ID='" + itemId + @"']/Value";
                        XmlNode itemXmlNode = valueNode.SelectSingleNode(xPath);
                        if (itemXmlNode != null)
                        {
                            // If the text cannot be parsed the ID is 0, and the range check below
                            // rejects it. For example, "abc" gives 0 and is skipped, and "1200"
                            // parses but is also skipped because it is 1000 or more.
                            long.TryParse(itemId, out long itemIdInValueNode);
                            string itemValue = itemXmlNode.InnerText;
                            Logger.Log(DebugLevel.Method, "Item [" + xmlNode.Value + "] = " + itemValue);
                            // Only IDs from 1 to 999 that are not read-only are downloaded as
                            // method settings.
                            if (itemIdInValueNode > 0 && itemIdInValueNode < 1000 &&
                                !IsReadOnly(itemIdInValueNode))
                            {
                                // CorrectValue gets the list flag and drawSample so it can adjust
                                // the raw XML text before it is sent. The channel argument is
                                // empty here.
                                bool listValue = GetListValue(itemIdInValueNode);
                                itemValue = CorrectValue(string.Empty, itemIdInValueNode, itemValue, listValue, drawSample);
                                // The time "-1" is the same marker ParseMethodEvent uses for "time
                                // not set", so these settings are not tied to a program step time.
                                AddCommand(BufferType.Method,
                                    CreateMdqCommand(Comm.MdqCommand.DownloadPacket, CommandType.DirectCommand, itemIdInValueNode,
                                        itemValue, "-1"));
                            }
                        }
                    }
                }
                // The commit packet (value "1") is queued after all category items and before any
                // program step packet. That order keeps the settings ahead of the timed events in
                // the Method buffer.
                const long commitId = 123; // Method Commit item
                AddCommand(BufferType.Method,
                    CreateMdqCommand(Comm.MdqCommand.DownloadPacket, CommandType.DirectCommand, commitId, "1", "-1"));

                // Item[2] of each program step holds the step's event XML as the text of its Value
                // element. ParseMethodEventXml loads that text as a document of its own.
                nodeList = valueNode.SelectNodes(@"/Method/Instrument/Program/Step/Item[2]/Value");
                if (nodeList != null)
                {
                    // The checksum of the whole method text is used together with the GUID and
                    // step index to build the per-event key.
                    string methodChecksum = CalculateMethodChecksum(methodXml);
                    // The returned time is the time of the last step that was processed, or "-1"
                    // if that step had no time.
                    infusionTime = ParseMethodEvent(methodGuid, infusionTime, nodeList, drawSample, methodChecksum);

                    Logger.Log(DebugLevel.Method, "time = " + infusionTime);
                }
                // If the method has no program steps, infusionTime is still empty when the EOF
                // command is built.
                AddCommand(BufferType.Method, CreateMdqCommand(Comm.MdqCommand.DownloadFileEOF, CommandType.DirectCommand, 0, "0", infusionTime));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. Commands queued before the failure stay in
                // the Method buffer.
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Parses the method event.
        /// </summary>
        /// <param name="methodGuid">The method guid.</param>
        /// <param name="time">The time.</param>
        /// <param name="nodeList">The node list.</param>
        /// <param name="drawSample">if set to <c>true</c> [draw sample].</param>
        /// <param name="methodChecksum">Method checksum.</param>
        /// <returns></returns>
        private string ParseMethodEvent(string methodGuid, string time, XmlNodeList nodeList, bool drawSample, string methodChecksum)
        {
            try
            {
                // stepIndex is incremented before each call, so steps are numbered from 1.
                int stepIndex = 0;
                // eventName is not cleared between steps. A step with no sibling after its event
                // item reuses the previous step's name.
                string eventName = string.Empty;
                foreach (XmlNode node in nodeList)
                {
                    if (node.NextSibling != null)
                    {
                        // InnerXml is used, so any markup inside the name element is kept in the
                        // event name.
                        eventName = node.NextSibling.InnerXml;
                    }

                    // The time is read from the first child of the item just before the event item
                    // in the same step. If that child is missing, the time from the previous step
                    // (or the incoming argument) is kept.
                    if (node.ParentNode?.PreviousSibling?.FirstChild != null)
                    {
                        time = node.ParentNode.PreviousSibling.FirstChild.InnerText;
                    }
                    if (time == string.Empty)
                    {
                        // An empty time becomes "-1". For example, a first step with an empty time
                        // cell is downloaded with time "-1".
                        time = "-1"; //time not set in the method
                    }
                    if (m_timeProgramItem is null)
                    {
                        m_timeProgramItem = new TimeProgramItem
                        {
                            ID = 0
                        };
                    }
                    stepIndex++;
                    ParseMethodEventXml(methodGuid, stepIndex, time, node.FirstChild.Value, drawSample, methodChecksum);

                    // Extract time program items for this method
                    if (m_timeProgramItem != null && m_timeProgramItem.ID >= 4) //exclude dummy time program items
                    {
                        // The event name and step index are copied into locals before they are
                        // captured by the lambda that runs under the lock.
                        string timeProgramEventName = eventName;
                        int index = stepIndex;
                        if (!LockedAction.ExecuteAction(() =>
                        {
                            // If the list has not been created, the item is dropped without
                            // logging.
                            if (m_timeProgramItems != null)
                            {
                                // Convert inlet/outlet vial index to vial number
                                m_timeProgramItem.InletVial = ConvertFromVialIndex(m_timeProgramItem.InletVial, m_timeProgramItem.InletTray);
                                m_timeProgramItem.InletTray = GetSampleListTrayTypeName(m_timeProgramItem.InletTray);
                                m_timeProgramItem.OutletVial = ConvertFromVialIndex(m_timeProgramItem.OutletVial, m_timeProgramItem.OutletTray);
                                m_timeProgramItem.OutletTray = GetSampleListTrayTypeName(m_timeProgramItem.OutletTray);
                                m_timeProgramItem.EventName = timeProgramEventName;
                                m_timeProgramItem.StepIndex = index;
                                m_timeProgramItems.Add(m_timeProgramItem);
                            }
                        }, m_lockTimeProgramList, out string s))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s);
                        }
                    }
                    // Clearing the field keeps one step's item from being recorded again under the
                    // next step.
                    m_timeProgramItem = null;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining steps. The time reached so far is still
                // returned to ParseMethod for the EOF command.
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
            return time;
        }

        /// <summary>
        /// Parses the method event XML.
        /// </summary>
        /// <param name="methodGuid">The method guid.</param>
        /// <param name="stepIndex">The step index.</param>
        /// <param name="time">The time.</param>
        /// <param name="eventXml">The event XML.</param>
        /// <param name="drawSample">if set to <c>true</c> [draw sample].</param>
        /// <param name="methodChecksum">Method checksum.</param>
        private void ParseMethodEventXml(string methodGuid, int stepIndex, string time, string eventXml, bool drawSample, string methodChecksum)
        {
            Logger.Log(DebugLevel.MethodEventXml,
                $"- Begin - step ({stepIndex}), time:{time}, drawSample:{drawSample}");
            Logger.Log(DebugLevel.MethodEventXml, "xml = " + eventXml);

            try
            {
                string value = string.Empty;
                long itemId = 0;
                int itemIdToExecute = 0;
                XmlDocument valueNode = new XmlDocument();
                valueNode.LoadXml(eventXml);

                // The key returned here is passed to CorrectValueIncrementVials, so vial
                // corrections are tracked per method, step and event.
                string uniqueEventId = AddItemToIncrementDictionary(methodGuid, stepIndex, eventXml, drawSample, methodChecksum);

                // Returns every ID element at any depth, in document order.
                XmlNodeList xnl = valueNode.GetElementsByTagName("ID");
                string polarity = null;
                string peakTime = string.Empty;
                long peakItemId = 0;
                foreach (XmlNode xmlNode in xnl)
                {
                    if (xmlNode.Name == "ID")
                    {
                        if (xmlNode.ParentNode?.LastChild != null)
                        {
                            // An ID whose parent's last child has exactly one child node is
                            // treated as a value item. Any other ID names an item to execute.
                            if (xmlNode.ParentNode?.LastChild.ChildNodes.Count == 1)
                            {
                                // GetMethodItemValue fills both value and itemId by reference.
                                GetMethodItemValue(ref value, ref itemId, xmlNode, drawSample);
                                Logger.Log(DebugLevel.MethodEventXml, $"[{itemId}] = {value}");

                                // Change polarity if peak times are negative
                                if (itemId == 38 || itemId == 26 || itemId == 1002)
                                {
                                    switch (itemId)
                                    {
                                        case 38:
                                        case 26:
                                            peakTime = value;
                                            peakItemId = itemId;
                                            break;

                                        case 1002:
                                            if (value == "1")
                                            {
                                                polarity = "-";
                                            }
                                            else if (value == "0")
                                            {
                                                polarity = string.Empty;
                                            }
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(peakTime) && polarity != null)
                                    {
                                        value = polarity + peakTime.Trim();
                                        itemId = peakItemId;
                                        Logger.Log(DebugLevel.Debug, $"ItemId={itemId}, Old Value={peakTime}, New Value={value}");
                                    }
                                }
                                Logger.Log(DebugLevel.Method, $"Item [{itemId}] = {value}");

                                // Only IDs from 1 to 999 are downloaded with the step's time. The
                                // value first goes through the vial-increment correction for this
                                // event key.
                                if (itemId > 0 && itemId < 1000)
                                {
                                    value = CorrectValueIncrementVials(uniqueEventId, itemId, value, false, drawSample);
                                    AddCommand(BufferType.Method,
                                        CreateMdqCommand(Comm.MdqCommand.DownloadPacket, CommandType.DirectCommand,
                                            itemId, value, time));
                                }
                                else if (itemId == 100012) // UV: cut-on filter of PDA track
                                {
                                    // Item 100012 is sent as item 12. Its value is converted from
                                    // seconds to minutes and sent with time "-1" instead of the
                                    // step time.
                                    itemId = 12;
                                    if (!IsReadOnly(itemId))
                                    {
                                        Item item = ItemCollection.Find(it => it.ID == itemId);
                                        // The decimal point is normalized before parsing. For
                                        // example, "90" with Digits "2" gives 1.5 minutes,
                                        // formatted as "1.50". If Digits cannot be parsed, 0
                                        // decimals are used and the result is "2".
                                        value = Utility.ReplaceDecimalPoint(value);
                                        bool success = double.TryParse(value, out double seconds);
                                        if (success)
                                        {
                                            int.TryParse(item.Digits, out int numberOfDecimalPlaces);
                                            seconds = seconds / 60;
                                            value = string.Format("{0:F" + numberOfDecimalPlaces + "}", seconds);
                                            AddCommand(BufferType.Method, CreateMdqCommand(Comm.MdqCommand.DownloadPacket, CommandType.DirectCommand, itemId,
                                                        value, "-1"));
                                        }
                                        else
                                        {
                                            Logger.LogError(DebugLevel.Debug, "Unable to parse " + value + " to a double");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                int.TryParse(xmlNode.InnerText, out int id);
                                // Only the first execute ID below 1000 is kept. Later ones in the
                                // same event are ignored, and an ID of 0 leaves the slot open.
                                if (itemIdToExecute == 0 && id < 1000) // don't execute with ID >= 1000
                                {
                                    itemIdToExecute = id;
                                    if (itemIdToExecute == 143) // correct methodEndMinutes value according to PortInterval Decimal digits
                                    {
                                        time = CorrectValue(string.Empty, itemIdToExecute, time, false, drawSample);
                                        Logger.Log(DebugLevel.Debug, " - MethodEnd Time = " + time);
                                    }
                                }
                            }
                        }
                    }
                }
                // The execute packet (value "1") is queued after all value packets of this event,
                // so the values reach the instrument before the command that uses them.
                if (itemIdToExecute != 0 && itemIdToExecute < 1000) // don't execute with ID >= 1000
                {
                    AddCommand(BufferType.Method,
                        CreateMdqCommand(Comm.MdqCommand.DownloadPacket, CommandType.DirectCommand, itemIdToExecute, "1",
                            time));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Parses the packet string.
        /// </summary>
        /// <param name="xml">The XML.</param>
        private void ParsePacketString(string xml)
        {
            try
            {
                // value is not reset between IDs. If an ID's last sibling is not named Value, the
                // value from the previous ID is reused.
                string value = string.Empty;
                int itemIdToExecute = 0;
                XmlDocument valueNode = new XmlDocument();
                valueNode.LoadXml(xml);

                XmlNodeList xnl = valueNode.GetElementsByTagName("ID");
                string polarity = null;
                string peakTime = string.Empty;
                long peakItemId = 0;
                // Works like ParseMethodEventXml, but targets the Direct buffer with time "0".
                // Values use ReceiveValueForItemNumber and the execute item uses
                // ExecuteCommandForItemNumber.
                foreach (XmlNode xmlNode in xnl)
                {
                    if (xmlNode.Name == "ID")
                    {
                        if (xmlNode.ParentNode?.LastChild != null)
                        {
                            if (xmlNode.ParentNode.LastChild.ChildNodes.Count == 1)
                            {
                                long.TryParse(xmlNode.InnerText, out long itemId);

                                if (xmlNode.ParentNode.LastChild.Name == "Value")
                                {
                                    value = xmlNode.ParentNode.LastChild.InnerText;
                                }

                                // Change polarity if peak times are negative
                                if (itemId == 38 || itemId == 26 || itemId == 1002)
                                {
                                    switch (itemId)
                                    {
                                        case 38:
                                        case 26:
                                            peakTime = value;
                                            peakItemId = itemId;
                                            break;

                                        case 1002:
                                            if (value == "1")
                                            {
                                                polarity = "-";
                                            }
                                            else if (value == "0")
                                            {
                                                polarity = string.Empty;
                                            }
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(peakTime) && polarity != null)
                                    {
                                        value = polarity + peakTime.Trim();
                                        itemId = peakItemId;
                                        Logger.Log(DebugLevel.Debug, $"ItemId={itemId}, Old Value={peakTime}, New Value={value}");
                                    }
                                }

                                // Filter items 98 to 104 map to positions 2 to 8. For example,
                                // item 98 is position 2 and item 104 is position 8.
                                if (itemId >= 98 && itemId <= 104) // Filter values
                                {
                                    long pos = itemId - 98 + 2;
                                    typeItem itemValue = ItemValues.Items.ItemCollection.Find(it => it.ID == itemId);
                                    // A filter with no stored value is compared against "0". Any
                                    // new value other than "0" therefore raises the message.
                                    string oldValue = "0";
                                    if (itemValue != null)
                                    {
                                        oldValue = itemValue.Value;
                                    }

                                    // The message is raised only for a changed value. The stored
                                    // item value is not updated here.
                                    if (oldValue != value)
                                    {
                                        ServiceMessage?.Invoke(this, new ServiceMessageEventHandlerArgs
                                        {
                                            Level = ServiceMessageLevel.Information,
                                            LongDescription = $"Filter Position {pos} Changed from {oldValue} to {value} nm",
                                            ShortDescription = $"Filter Position {pos} Changed from {oldValue} to {value} nm",
                                            ServiceId = 1000
                                        });
                                    }
                                }

                                if (itemId > 0 && itemId < 1000)
                                {
                                    value = CorrectValue(string.Empty, itemId, value, false, false);
                                    // The Direct buffer is checked first in SendRequests, so these
                                    // packets go out ahead of configuration, method and other
                                    // commands.
                                    AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.ReceiveValueForItemNumber, CommandType.DirectCommand, itemId, value, "0"));
                                }
                            }
                            else
                            {
                                int.TryParse(xmlNode.InnerText, out int id);
                                if (itemIdToExecute == 0 && id < 1000) // don't execute with ID >= 1000
                                {
                                    itemIdToExecute = id;
                                }
                            }
                        }
                    }
                }

                if (itemIdToExecute != 0 && itemIdToExecute < 1000) // don't execute with ID >= 1000
                {
                    AddCommand(BufferType.Direct,
                        CreateMdqCommand(Comm.MdqCommand.ExecuteCommandForItemNumber, CommandType.DirectCommand, itemIdToExecute, "1", "0"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Parses the service message.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseServiceMessage(byte[] byteArray)
        {
            Logger.Log(DebugLevel.Debug);
            try
            {
                string serviceMessage = Utility.ConvertByteArrayToString(byteArray);
                Logger.Log(DebugLevel.Debug, " - parseServiceMessage = " + serviceMessage);
                // A message that is not a plain integer is only logged; no service event is fired.
                bool success = int.TryParse(serviceMessage, out int serviceId);
                if (success)
                {
                    FireServiceMessage(serviceId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Preserves the white spaces.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns></returns>
        private string PreserveWhiteSpaces(string xml)
        {
            string xmlString = string.Empty;
            try
            {
                // One XmlDocument is kept in a field and reused for every call.
                if (m_preserveXmlDocument is null)
                {
                    m_preserveXmlDocument = new XmlDocument();
                }

                // With PreserveWhitespace false, whitespace-only text between elements is dropped
                // on load, so InnerXml returns the compacted markup.
                m_preserveXmlDocument.PreserveWhitespace = false;
                m_preserveXmlDocument.LoadXml(xml);
                xmlString = m_preserveXmlDocument.InnerXml;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
            // Returns an empty string when the XML cannot be loaded.
            return xmlString;
        }

        /// <summary>
        /// Processes the command.
        /// </summary>
        /// <param name="bufferType">Type of the buffer.</param>
        private void ProcessCommand(BufferType bufferType)
        {
            try
            {
                // Without a communication object the buffers are not touched, and commands stay
                // queued.
                if (m_comm != null)
                {
                    MdqCommandType command = new MdqCommandType();
                    string response = string.Empty;
                    // CommandToSend returns the current command of the given buffer together with
                    // its state, which chooses between sending and reading a response.
                    command = CommandToSend(bufferType, command);
                    if (command.CommandState == CommandState.ReadyToSend)
                    {
                        // Polling commands are skipped when there is nothing to fetch.
                        // RemoveOtherItem drops the head of the Other list without any instrument
                        // traffic.
                        if (command.CommandType == CommandType.ReadServiceMessage && !ServiceMessagePending)
                        {
                            Logger.Log(DebugLevel.Method, "No pending error");
                            RemoveOtherItem();
                        }
                        else if (command.CommandType == CommandType.ScanData && !ScanDataReady && !m_scanDataAvailable)
                        {
                            Logger.Log(DebugLevel.Method, "No ScanData available");
                            RemoveOtherItem();
                        }
                        else if (command.CommandType == CommandType.XgmData && !XgmDataReady && !m_xgmDataAvailable)
                        {
                            Logger.Log(DebugLevel.Method, "No XgmData available");
                            RemoveOtherItem();
                        }
                        else if (command.CommandType == CommandType.ReadAllNewValues && !ItemValueChanged)
                        {
                            Logger.Log(DebugLevel.Method, "No item value changed");
                            RemoveOtherItem();
                        }
                        else
                        {
                            // Only commands that pass all the checks above are actually sent.
                            ExecuteCommand(bufferType, ref command);
                        }
                    }
                    else if (command.CommandState == CommandState.WaitingForResponse)
                    {
                        byte[] readData = null;
                        // The response bytes are copied under their lock, so the handlers below
                        // work on a snapshot rather than the live buffer.
                        if (!LockedAction.ExecuteAction(() =>
                        {
                            readData = m_instrumentResponse.ToArray();
                            Logger.Log(DebugLevel.Method, "Response: HEX=" + Utility.ConvertByteArrayToHexStringWithSpaces(readData) +
                                ", ASCII=" + Utility.ConvertByteArrayToString(readData));
                        }, m_lockInstrumentResponse, out string s))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s);
                        }
                        // readData stays null when the locked copy did not assign it, and that
                        // case goes to the time-out handler.
                        if (readData != null)
                        {
                            switch (bufferType)
                            {
                                case BufferType.Direct:
                                    // Direct and Method handlers also receive a response string.
                                    // Configuration and Other handlers get only the command.
                                    UpdateResponseTypeDirect(ref command, ref response);
                                    break;

                                case BufferType.Configuration:
                                    UpdateResponseTypeConfiguration(ref command);
                                    break;

                                case BufferType.Method:
                                    UpdateResponseTypeMethod(ref command, ref response);
                                    break;

                                case BufferType.Other:
                                    UpdateResponseTypeOther(ref command);
                                    break;
                            }
                        }
                        else
                        {
                            UpdateResponseTypeTimeOut(bufferType, ref command);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Removes the other item.
        /// </summary>
        private void RemoveOtherItem()
        {
            try
            {
                if (!LockedAction.ExecuteAction(() =>
                {
                    // An empty or missing list is a no-op, so this can be called without checking
                    // the list first.
                    if (m_otherItems != null && m_otherItems.Count > 0)
                    {
                        m_otherItems.RemoveAt(0);
                    }
                }, m_lockOtherItemsList, out string s))
                {
                    Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Sends the requests.
        /// </summary>
        private void SendRequests()
        {
            try
            {
                int bufferCount;
                // m_shouldStop is checked once per cycle after the sleep, so stopping can take up
                // to one polling interval plus the work of that cycle.
                while (!m_shouldStop)
                {
                    Thread.Sleep(m_pollingInterval); // This is the sleep time between each instrument request
                    if (!LockedAction.ExecuteAction(() =>
                    {
                        string method = string.Empty;
                        try
                        {
                            // Dequeue on an empty queue throws InvalidOperationException. It is
                            // caught here, and method stays empty.
                            method = m_methods.Dequeue();
                        }
                        catch (InvalidOperationException)
                        {
                            Logger.LogWarning(DebugLevel.Method, "methodCollection is empty");
                        }
                        // An empty string that was enqueued is ignored the same way as an empty
                        // queue.
                        if (method != string.Empty)
                        {
                            // The injection vial and tray are reset to -1 before each new method
                            // is parsed.
                            m_injectionType.Vial = -1;
                            m_injectionType.TrayType = -1;
                            // "Categorie" is rewritten to "Category" so the
                            // /Method/Instrument/Category XPaths in ParseMethod match.
                            LatestMethod = method.Replace("Categorie", "Category");
                            // The method is parsed while the method lock is held. Callers that
                            // enqueue methods wait until the parse has finished.
                            ParseMethod(LatestMethod, false);
                        }
                    }, m_lockMethodList, out string s))
                    {
                        Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s);
                    }
                    if (!LockedAction.ExecuteAction(() =>
                    {
                        string pc = string.Empty;
                        try
                        {
                            pc = m_packets.Dequeue();
                        }
                        catch (InvalidOperationException)
                        {
                            Logger.LogWarning(DebugLevel.Method, "packetCollection is empty");
                        }
                        // At most one packet and one method are taken per cycle, and both are
                        // parsed before any command is processed.
                        if (pc != string.Empty)
                        {
                            ParsePacketString(pc);
                        }
                    }, m_lockPacketList, out string action))
                    {
                        Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action);
                    }
                    // Exactly one buffer is served per cycle, in the order Direct, Configuration,
                    // Method, Other. For example, while Direct commands are pending, queued method
                    // packets wait.
                    bufferCount = 0;
                    if (!LockedAction.ExecuteAction(() => { bufferCount = m_directCommands.Count; }, m_lockDirectCommandList, out string s1))
                    {
                        Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s1);
                    }
                    if (bufferCount > 0)
                    {
                        ProcessCommand(BufferType.Direct);
                    }
                    else
                    {
                        if (!LockedAction.ExecuteAction(() => { bufferCount = m_configurationItems.Count; }, m_lockConfigurationItemList, out string s5))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s5);
                        }
                        if (bufferCount > 0)
                        {
                            ProcessCommand(BufferType.Configuration);
                        }
                        else
                        {
                            if (!LockedAction.ExecuteAction(() => { bufferCount = m_methodItems.Count; }, m_lockMethodItemList, out string s3))
                            {
                                Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s3);
                            }
                            if (bufferCount > 0)
                            {
                                ProcessCommand(BufferType.Method);
                            }
                            else
                            {
                                if (!LockedAction.ExecuteAction(() => { bufferCount = m_otherItems.Count; }, m_lockOtherItemsList, out string s4))
                                {
                                    Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + s4);
                                }
                                if (bufferCount > 0)
                                {
                                    ProcessCommand(BufferType.Other);
                                    // The status change check runs only after a command from the
                                    // Other buffer.
                                    IsStatusChanged(false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch is outside the while loop, so an exception that reaches it ends the
                // polling loop.
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Serializes the time program list with XmlSerializer and returns the XML text, or an
        /// empty string if serialization fails.
        /// </summary>
        private static string Serialize(List<TimeProgramItem> list)
        {
            string stringXml = string.Empty;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof (List<TimeProgramItem>));
                using (StringWriter sw = new StringWriter())
                {
                    serializer.Serialize(sw, list);
                    stringXml = sw.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
            return stringXml;
        }

        /// <summary>
        /// Updates the banner item.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="itemValue">The item value.</param>
        private void UpdateBannerItem(int itemId, string itemValue)
        {
            try
            {
                typeItem valueToUpdate = ItemValues.Items.ItemCollection.Find(it => it.ID == itemId);

                // A missing entry is added and given the ID before its value is written.
                if (valueToUpdate is null)
                {
                    valueToUpdate = ItemValues.Items.ItemCollection.Add();
                    valueToUpdate.ID = itemId;
                }
                // Tab and backspace characters become spaces, and the text is escaped before it is
                // stored in the item collection.
                itemValue = itemValue.Replace('\t', ' ').Replace('\b', ' ');
                itemValue = EscapeXml(itemValue);
                valueToUpdate.Value = itemValue;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Updates the bits status
        /// </summary>
        private void UpdateBitsStatus(int bit, string value)
        {
            try
            {
                // The description comes from the StatusBit enum value with the same number.
                string bitDescription =
                    TORSANO.PA800PlusResources.Enum.GetEnumDescription((StatusBit)bit);
                int index = BitsStatusIndex(bit.ToString(CultureInfo.InvariantCulture));
                // -1 means this bit has no entry yet. A new one is appended, and its index is the
                // last position.
                if (index == -1)
                {
                    ItemValues.BitsStatus.BitCollection.Add();
                    index = ItemValues.BitsStatus.BitCollection.Count - 1;
                }
                ItemValues.BitsStatus.BitCollection[index].Index = bit;
                ItemValues.BitsStatus.BitCollection[index].Value = value;
                ItemValues.BitsStatus.BitCollection[index].Description = bitDescription;
                // CheckBitsStatus runs only after the bit entry has been updated.
                CheckBitsStatus(bit, value);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Updates the item values.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="byteArray">The byte array.</param>
        private void UpdateItemValues(long itemId, byte[] byteArray)
        {
            try
            {
                string itemValue = Utility.ConvertByteArrayToString(byteArray);
                typeItem valueToUpdate =
                    ItemValues.Items.ItemCollection.Find(it => it.ID == itemId);
                Item def = ItemCollection.Find(it => it.ID == itemId);
                if (valueToUpdate is null)
                {
                    valueToUpdate = ItemValues.Items.ItemCollection.Add();
                    valueToUpdate.ID = itemId;
                }

                // The reply can hold "value\bduration". For example, "12.5\b3.25" stores value
                // "12.5" and duration 3.25 minutes.
                string[] itemSplit = itemValue.Split('\b');

                itemValue = itemSplit[0].Replace('\t', ' ').Replace('\b', ' ');

                if (itemSplit.Length > 1 && itemSplit[1].Length > 0) // Process the duration
                {
                    Logger.Log(DebugLevel.Debug,
                        $"Value for item {itemId} has duration ({itemSplit[1]}) : HEX={Utility.ConvertByteArrayToHexStringWithSpaces(byteArray)}, ASCII={Utility.ConvertByteArrayToString(byteArray)}");
                    string content = itemSplit[1].Replace('\t', ' ').Replace('\b', ' ');
                    content = EscapeXml(content);
                    // AllowDecimalPoint with the invariant culture accepts only digits and '.'. A
                    // duration such as "-1" or "1,5" fails, and the previous duration is kept.
                    bool success = float.TryParse(content, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float durationInMinutes);
                    if (success)
                    {
                        valueToUpdate.Duration = durationInMinutes;
                    }
                    else
                    {
                        Logger.LogWarning(DebugLevel.Debug, "Unable to parse [" + content + "] to a float.");
                    }
                }
                itemValue = EscapeXml(itemValue);
                // The value is stored before the log line that reads the item definition.
                valueToUpdate.Value = itemValue;
                Logger.Log(DebugLevel.Debug, $" {def.Name} ItemId={itemId}, value={itemValue}, duration={valueToUpdate.Duration:F2}");
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }

        /// <summary>
        /// Updates the LIF calibration measured CCF.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="itemValue">The item value.</param>
        private void UpdateLIFCalibrationMeasuredCCF(int itemId, string itemValue)
        {
            try
            {
                typeItem valueToUpdate = ItemValues.Items.ItemCollection.Find(it => it.ID == itemId);

                if (valueToUpdate is null)
                {
                    valueToUpdate = ItemValues.Items.ItemCollection.Add();
                    valueToUpdate.ID = itemId;
                }
                // Same cleanup as UpdateBannerItem: control characters become spaces and the text
                // is XML-escaped before it is stored.
                itemValue = itemValue.Replace('\t', ' ').Replace('\b', ' ');
                itemValue = EscapeXml(itemValue);
                valueToUpdate.Value = itemValue;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, $"{ex}");
            }
        }
        #endregion Methods
    }
}
