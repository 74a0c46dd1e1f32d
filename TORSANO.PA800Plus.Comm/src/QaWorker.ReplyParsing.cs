/*
 * Turns raw reply bytes from the connected instrument into the shared ItemValues model and the
 * current DeviceState, and handles the retry path when a command times out. OnReadComplete only
 * stores an incoming reply under m_lockInstrumentResponse. The Parse methods decode tab-separated
 * item lists, bit-packed status, banner text and elapsed time into ItemValues. Item 71's value
 * goes on through ParseDeviceState2 to ParseDisplayState, which maps the status phrase to a
 * DeviceState and switches the polling interval on Idle transitions. IsStatusChanged serializes
 * ItemValues and raises StatusChanged only when that XML differs from the last one sent, while
 * IsTimeExpired reconnects, clears the pending reply and writes the retried command back to the
 * head of its buffer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TORSANO.PA800Plus.Comm.Enums;
using TORSANO.PA800Plus.Comm.structs;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Util = TORSANO.PA800PlusResources.Util;

using CommandType = TORSANO.PA800Plus.Comm.Enums.CommandType;
using Enum = System.Enum;
namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    ///     Implements QA Worker, which is the interface to the MDQ devices -- Methods, status and etc.
    /// </summary>
    internal partial class QaWorker : IDisposable
    {
        /// <summary>
        ///     Determines whether [is status changed].
        /// </summary>
        /// <param name="log">if set to <c>true</c> [log].</param>
        private void IsStatusChanged(bool log)
        {
            try
            {
                // Serializes the whole ItemValues tree, so a change to any item, not only the
                // device state, yields a different string; the ordinal comparison with
                // ActualStatus is what suppresses duplicate events.
                var actualStatus = Util.ToXML(ItemValues);
                actualStatus = PreserveWhiteSpaces(actualStatus);
                if (string.CompareOrdinal(actualStatus, ActualStatus) != 0)
                {
                    if (log)
                    {
                        Logger.Log(DebugLevel.Detail, actualStatus);
                    }
                    // While DeviceState.Value is still 0, no event is raised and ActualStatus is
                    // left unchanged, so the same difference is found again on the next call and
                    // the first snapshot with a non-zero state gets reported.
                    if (ItemValues.DeviceState.Value != 0)
                    {
                        StatusChanged?.Invoke(this, new StatusChangedEventHandlerArgs
                        {
                            DeviceState = DeviceState,
                            Status = actualStatus
                        });

                        // ActualStatus is updated only after the handlers have run; if one throws,
                        // the catch below skips this line and the same snapshot is offered again
                        // next time.
                        ActualStatus = actualStatus;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure, including one raised inside a subscriber, is only logged; the
                // caller gets no signal.
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        /// Determines whether [is time expired] [the specified buffer type].
        /// </summary>
        /// <param name="bufferType">Type of the buffer.</param>
        /// <param name="tempCommand">The temp command.</param>
        /// <param name="message">The message.</param>
        /// <returns>
        ///   <c>true</c> if [is time expired] [the specified buffer type]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsTimeExpired(BufferType bufferType, ref MdqCommandType tempCommand, ref string message)
        {
            // Stays false unless the retry limit is reached; a null m_comm or an exception
            // anywhere below also gives false.
            var isExceptionThrown = false;
            try
            {
                if (m_comm != null)
                {
                    var reconnectMessage = string.Format(
                        @"RECONNECT: ItemID = {0}, Command = {1} [" + message + "]",
                        tempCommand.ItemId,
                        CommandDescription(tempCommand.Command));
                    Logger.Log(DebugLevel.Detail, reconnectMessage);
                    // Reconnect comes first; the state read is then queued and the reply buffer
                    // cleared, and only afterwards is the command written back to its buffer.
                    m_comm.ReConnect();
                    // DeviceStateExists makes this a one-time addition: only the first reconnect
                    // that finds the flag false queues a read of item 71 into the Other buffer,
                    // and later reconnects skip it while the flag stays true.
                    if (!DeviceStateExists)
                    {
                        AddCommand(
                            BufferType.Other,
                            CreateMdqCommand(
                                Comm.MdqCommand.SendValueForItemNumber,
                                CommandType.ReadDeviceState,
                                Convert.ToInt32(71L),
                                "0",
                                "0"));
                        DeviceStateExists = true;
                        Logger.LogWarning(DebugLevel.Detail, "CommandType.ReadDeviceState added to buffer");
                    }

                    // Bytes that arrived before the reconnect are discarded under the same lock
                    // that OnReadComplete uses to replace them, so a reply from before the
                    // reconnect is not left for the parser.
                    if (!LockedAction.ExecuteAction(
                        () =>
                        {
                            m_instrumentResponse.Clear();
                        },
                        m_lockInstrumentResponse,
                        out string resultDescription))
                    {
                        Logger.LogError(DebugLevel.Detail, "ExecuteAction failed action=" + resultDescription);
                    }
                    // The count travels with the command itself, so it accumulates across
                    // successive timeouts of the same command and is compared with ReconnectCount
                    // further down.
                    tempCommand.ReconnectCount++;

                    tempCommand.CommandState = CommandState.ReadyToSend;
                    // A ref parameter cannot be captured by a lambda in C#, so the updated command
                    // is copied into a local that the locked actions below can use.
                    var localTempCommand = tempCommand;
                    // Only element 0 of the matching list is replaced, under that list's own lock;
                    // an empty list is left untouched, and a BufferType not listed here falls
                    // through with no write.
                    switch (bufferType)
                    {
                        case BufferType.Direct:
                            if (!LockedAction.ExecuteAction(
                                () =>
                                {
                                    if (m_directCommands.Count > 0)
                                    {
                                        m_directCommands[0].MdqCommand = localTempCommand;
                                    }
                                },
                                m_lockDirectCommandList,
                                out string resultDescriptionDirect))
                            {
                                Logger.LogError(DebugLevel.Detail, "ExecuteAction failed action=" + resultDescriptionDirect);
                            }
                            break;
                        case BufferType.Configuration:
                            if (!LockedAction.ExecuteAction(
                                () =>
                                {
                                    if (m_configurationItems.Count > 0)
                                    {
                                        m_configurationItems[0].MdqCommand = localTempCommand;
                                    }
                                },
                                m_lockConfigurationItemList,
                                out string resultDescriptionConfiguration))
                            {
                                Logger.LogError(DebugLevel.Detail, "ExecuteAction failed action=" + resultDescriptionConfiguration);
                            }
                            break;
                        case BufferType.Method:
                            if (!LockedAction.ExecuteAction(
                                () =>
                                {
                                    if (m_methodItems.Count > 0)
                                    {
                                        m_methodItems[0].MdqCommand = localTempCommand;
                                    }
                                },
                                m_lockMethodItemList,
                                out string resultDescriptionMethod))
                            {
                                Logger.LogError(DebugLevel.Detail, "ExecuteAction failed action=" + resultDescriptionMethod);
                            }
                            break;
                        case BufferType.Other:
                            if (!LockedAction.ExecuteAction(
                                () =>
                                {
                                    if (m_otherItems.Count > 0)
                                    {
                                        m_otherItems[0].MdqCommand = localTempCommand;
                                    }
                                },
                                m_lockOtherItemsList,
                                out string resultDescriptionOther))
                            {
                                Logger.LogError(DebugLevel.Detail, "ExecuteAction failed action=" + resultDescriptionOther);
                            }
                            break;
                    }

                    // Example with ReconnectCount set to 3: the first two timeouts of one command
                    // return false, and the third raises the count to 3, resets it to 0 and
                    // returns true.
                    if (tempCommand.ReconnectCount >= ReconnectCount)
                    {
                        tempCommand.ReconnectCount = 0;
                        isExceptionThrown = true;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
            return isExceptionThrown;
        }

        /// <summary>
        ///     Kills the threads.
        /// </summary>
        private void KillThreads()
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            try
            {
                // Only a running worker is signalled. Join then blocks the calling thread with no
                // timeout until the worker returns, so this call finishes only once the worker has
                // acted on m_shouldStop.
                if (m_requestWorker.IsAlive)
                {
                    m_shouldStop = true;
                    m_requestWorker.Join();
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Loads the data from file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>XML String</returns>
        private string LoadXML(string fileName)
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            // An empty string is returned for a missing file and for any load or parse failure, so
            // callers see the same result in every failure case.
            var xml = string.Empty;
            try
            {
                if (File.Exists(fileName))
                {
                    try
                    {
                        var xmlDocument = new XmlDocument();
                        // With XmlResolver set to null, Load does not fetch external DTDs or
                        // entities referenced by the file.
                        xmlDocument.XmlResolver = null;
                        xmlDocument.Load(fileName);
                        // InnerXml is re-serialized from the parsed nodes rather than copied from
                        // the file, so insignificant whitespace is dropped because
                        // PreserveWhitespace is left at its default.
                        xml = xmlDocument.InnerXml;
                    }
                    catch (Exception exc)
                    {
                        Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
                    }
                }
                else
                {
                    // This exception exists only to reach the outer catch, which logs it; it never
                    // leaves the method.
                    throw new Exception(@"File: '" + fileName + @"' does not exist");
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
            return xml;
        }

        /// <summary>
        ///     Gets the method guid.
        /// </summary>
        /// <param name="xmlDocument">XML document String</param>
        /// <returns>GUID String</returns>
        private string MethodGuid(XmlNode xmlDocument)
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            var methodGuid = string.Empty;
            try
            {
                // The XPath is absolute, so it is evaluated from the document root whatever node
                // is passed; the root element must be named Method and carry a Guid attribute,
                // otherwise the empty string is returned.
                var xml = xmlDocument.SelectSingleNode("/Method/@Guid");
                if (xml != null)
                {
                    methodGuid = xml.InnerText;
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
            return methodGuid;
        }

        /// <summary>
        ///     Gets the method version.
        /// </summary>
        /// <param name="xmlDocument">XML document String</param>
        /// <returns>Version Number</returns>
        private int MethodVersion(XmlNode xmlDocument)
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            var methodVersion = 0;
            try
            {
                var xml = xmlDocument.SelectSingleNode("/Method/@Version");
                if (xml != null)
                {
                    // TryParse leaves 0 on failure, so a missing, empty or non-integer Version all
                    // give 0; for example Version="3" gives 3 and Version="3.1" gives 0.
                    int.TryParse(xml.InnerText, out methodVersion);
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
            return methodVersion;
        }

        /// <summary>
        ///     Called when [read complete].
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void OnReadComplete(byte[] byteArray)
        {
            // Logs the raw bytes as spaced hex and as text before storing them, so the reply is
            // recorded even if the locked store fails.
            Logger.Log(DebugLevel.Data, "byteArray: HEX=" + Utility.ConvertByteArrayToHexStringWithSpaces(byteArray) + ", ASCII=" + Utility.ConvertByteArrayToString(byteArray));
            try
            {
                // instrument response with lock
                if (!LockedAction.ExecuteAction(
                        () =>
                        {
                            // The field is replaced with a new list built from the array, not
                            // appended to, so each read discards the previous reply; IsTimeExpired
                            // clears the same field under the same lock.
                            m_instrumentResponse = byteArray.ToList();
                        },
                        m_lockInstrumentResponse,
                        out string resultDescription))
                {
                    Logger.LogError(DebugLevel.Detail, "ExecuteAction failed action=" + resultDescription);
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Parses all changed parameters.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseAllChangedParameters(byte[] byteArray)
        {
            try
            {
                // As split below, the payload is a list of tab-separated entries, each holding an
                // item id followed by a backspace and its value.
                var strThemAll = Utility.ConvertByteArrayToString(byteArray);
                // NUL padding is stripped before the comparison, so two replies that differ only
                // in trailing NULs count as equal.
                strThemAll = strThemAll.Replace("\0", string.Empty);
                // AllValues is shared with ParseAllNewValues: a payload identical to the last one
                // parsed by either method is skipped entirely, and an empty payload never
                // overwrites it.
                if (strThemAll != string.Empty && string.CompareOrdinal(strThemAll, AllValues) != 0)
                {
                    AllValues = strThemAll;
                    Logger.Log(DebugLevel.Detail, strThemAll);
                    var valuesString = strThemAll.Split('\t');
                    foreach (var valueIdDur in valuesString)
                    {
                        var valueIdVal = valueIdDur.Split('\b');
                        // Entries without a backspace, such as the empty string after a trailing
                        // tab, are skipped.
                        if (valueIdVal.Length > 1)
                        {
                            // If the id text does not parse, itemId becomes 0 and the value is
                            // stored under ID 0.
                            int.TryParse(valueIdVal[0], out int itemId);
                            // ItemValues holds the live values and gains an entry the first time
                            // an id is seen; ItemCollection, further down, supplies only the item
                            // name for the log.
                            var item = ItemValues.Items.ItemCollection.Find((it) => { return it.ID == itemId; });
                            if (item == null)
                            {
                                item = ItemValues.Items.ItemCollection.Add();
                                item.ID = itemId;
                            }
                            // Only the leading id text is cut off.
                            var itemValue = valueIdDur.Substring(valueIdVal[0].Length).Trim(' ').Trim('\b');
                            Logger.Log(DebugLevel.Data, "itemValue after removing ID: [" + itemValue + "]");
                            // The itemVal could contain the combination of real value and duration.
                            // for example: itemID = 2000; value = "0&5"; duration = 23.89 (seconds) 
                            // So we need to parse it to separate the true value and duration. 
                            var itemValueParts = itemValue.Split('\b');
                            // Anything after a second backspace is only logged here and then
                            // dropped; unlike ParseAllNewValues, this method sets no Duration.
                            if (itemValueParts.Length > 1)//the itemValue contains duration and value, which is not expected. log it.
                            {
                                Logger.Log(DebugLevel.Detail, "itemValue has garbage : itemValue=" + itemValue + ", itemValueParts[0]=" + itemValueParts[0] + ", itemValueParts[1]=" + itemValueParts[1]);
                            }
                            //reset the itemValue with the first part, which is the true value
                            itemValue = itemValueParts[0].Replace('\t', ' ').Replace('\b', ' ');

                            // The stored value is the escaped form, and that is the text
                            // IsStatusChanged later serializes.
                            itemValue = EscapeXml(itemValue);
                            item.Value = itemValue;
                            var match = ItemCollection.Find((it) => { return it.ID == itemId; });
                            Logger.Log(DebugLevel.Data, match != null ? string.Format(@"itemID={0}, name={1} value={2}", itemId, match.Name, itemValue) : string.Format(@"itemID={0}, name=UNKNOWN value={1}", itemId, itemValue));
                            // Item 71 is the item number that IsTimeExpired queues a
                            // ReadDeviceState for; its value is also split on spaces by
                            // ParseDeviceState2 to update DeviceState.
                            if (itemId == 71)
                            {
                                Logger.Log(DebugLevel.Detail, " allNewValues [PARSE GLOBAL STATUS] = " + itemValue);
                                ParseDeviceState2(itemValue);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }
        /// <summary>
        ///     Parses all new values.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseAllNewValues(byte[] byteArray)
        {
            try
            {
                // Uses the same entry format and AllValues de-duplication as
                // ParseAllChangedParameters, but this variant also records a duration that may
                // follow the value.
                var strAllNewValues = Utility.ConvertByteArrayToString(byteArray);
                strAllNewValues = strAllNewValues.Replace("\0", string.Empty);
                if (strAllNewValues != string.Empty && string.CompareOrdinal(strAllNewValues, AllValues) != 0)
                {
                    AllValues = strAllNewValues;
                    Logger.Log(DebugLevel.Detail, strAllNewValues);
                    var valuesString = strAllNewValues.Split('\t');  // All values are separated by '\t'
                    foreach (var valueIdDur in valuesString)
                    {
                        var valueIdVal = valueIdDur.Split('\b');
                        if (valueIdVal.Length > 1)  // split value and duration
                        {
                            int.TryParse(valueIdVal[0], out int itemId);    // parse item id
                            var item = ItemValues.Items.ItemCollection.Find((it) => { return it.ID == itemId; }); // existing item
                            // The definition is looked up before the insert so its name is
                            // available for the duration log below; an id with no definition logs
                            // as UNKNOWN.
                            var match = ItemCollection.Find((def) => { return def.ID == itemId; });
                            if (item == null)
                            {
                                item = ItemValues.Items.ItemCollection.Add();
                                item.ID = itemId;
                            }

                            var itemValue = valueIdDur.Substring(valueIdVal[0].Length).Trim(' ').Trim('\b');
                            Logger.Log(DebugLevel.Data, "itemValue after removing ID: [" + itemValue + "]");
                            // The itemVal could contain the combination of real value and duration.
                            // for example: itemID = 2000; value = "0&5"; duration = 23.89 (seconds) 
                            // So we need to parse it to separate the true value and duration. 
                            var itemValueParts = itemValue.Split('\b');
                            if (itemValueParts.Length > 1)//the duration is not empty
                            {
                                Logger.Log(DebugLevel.Detail, string.Format(@"itemValue has duration : ID={0} name={1} value={2}, itemValueParts[0]={3}, itemValueParts[1]={4}", itemId, match != null ? match.Name : @"UNKNOWN", itemValue, itemValueParts[0], itemValueParts[1]));
                                // parse duration
                                var duration = itemValueParts[1].Replace('\t', ' ').Replace('\b', ' ');
                                // The duration is escaped and then parsed with the invariant
                                // culture and only AllowDecimalPoint, so "23.89" gives 23.89f,
                                // while a sign, a thousands separator or a leading space makes
                                // parsing fail.
                                duration = EscapeXml(duration);
                                if (float.TryParse(duration, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float itemDuration))
                                {
                                    item.Duration = itemDuration;
                                }
                                else
                                {
                                    // On failure item.Duration keeps whatever value it had and
                                    // only a warning is logged.
                                    Logger.LogWarning(DebugLevel.Detail, @"Unable to parse [" + duration + @"] to a float.");
                                }
                            }
                            //reset the itemValue with the first part, which is the true value
                            itemValue = itemValueParts[0].Replace('\t', ' ').Replace('\b', ' ');

                            itemValue = EscapeXml(itemValue);
                            // The value is written even when no duration was present, and an
                            // existing Duration is then left as it was.
                            item.Value = itemValue;
                            Logger.Log(DebugLevel.Data, match != null ? string.Format(@"itemID={0}, name={1} value={2} duration={3:F2}", itemId, match.Name, itemValue, item.Duration) : string.Format(@"itemID={0}, name=UNKNOWN value={1} duration={2:F2}", itemId, itemValue, item.Duration));
                            // Only the value part, not the duration, is passed to
                            // ParseDeviceState2.
                            if (itemId == 71)
                            {
                                Logger.Log(DebugLevel.Detail, $" allNewValues [PARSE GLOBAL STATUS] = {itemValue} [{item.Duration:F2}]");
                                ParseDeviceState2(itemValue);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Parses the title of the application.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseBanner(byte[] byteArray)
        {
            try
            {
                var vAnScreenTitle = Utility.ConvertByteArrayToString(byteArray);
                vAnScreenTitle = vAnScreenTitle.Replace("\0", string.Empty);
                Logger.Log(DebugLevel.Detail, " - parseBanner = " + vAnScreenTitle);
                // The text form is used only for the log; ConvertByteArrayToBannerStructure
                // receives the original bytes, NULs included.
                ConvertByteArrayToBannerStructure(byteArray);
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Parses the bits status.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseBitsStatus(byte[] byteArray)
        {
            try
            {
                // Bits status
                var strBitsState = Utility.ConvertByteArrayToHexString(byteArray);
                // The hex form of the whole reply is compared with BitsState, so updates run only
                // when at least one byte changed, and then for every bit, not just the changed
                // ones.
                if (string.CompareOrdinal(strBitsState, BitsState) != 0)
                {
                    BitsState = strBitsState;
                    Logger.Log(DebugLevel.Detail, "response=" + strBitsState);
                    var response = string.Empty;
                    for (var i = 0; i < byteArray.Length; i++)
                    {
                        // Each byte becomes an eight-character string with the most significant
                        // bit first, so charArray[7] holds bit 0.
                        var charArray = Convert.ToString(byteArray[i], 2).PadLeft(8, '0').ToCharArray();  // string.PadLeft(8, '0'): if the string length is less than 8, replace the leftmost with '0'
                        // Walking j from 7 down maps bits least-significant first with itemId =
                        // i*8 + (7-j); for example, byte index 1 holding 0x05 ("00000101") sets
                        // items 8 and 10 to "1" and items 9 and 11 to 15 to "0".
                        for (var j = charArray.Length - 1; j >= 0; j--)  // [7,0]
                        {
                            var itemId = i * 8 + (7 - j);  // byte converted into 8 bits, each bit represent one item
                            // The bound is inclusive, so ids 0 through StatusLength are updated
                            // and any higher bits in the last byte are ignored; response collects
                            // the kept bits in item order.
                            if (itemId <= StatusLength) // 44
                            {
                                UpdateBitsStatus(itemId, charArray[j].ToString(CultureInfo.InvariantCulture));
                                response += charArray[j].ToString(CultureInfo.InvariantCulture); // make a byte status string
                            }
                        }
                    }
                    Logger.LogInfo(DebugLevel.Detail, "bitTrain=" + response);
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Parses the state of the device.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseDeviceState(byte[] byteArray)
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            try
            {
                // Here the text is split on backspaces and NULs are not stripped first; in both
                // paths ParseDisplayState does the matching.
                var displayStates = Utility.ConvertByteArrayToString(byteArray);
                Logger.Log(DebugLevel.Detail, " - ParseDeviceState = " + displayStates);
                var displayState = displayStates.Split('\b');
                if (displayState.Length == 0)
                {
                    return;
                }
                ParseDisplayState(displayState);
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>parse device status</summary>
        /// <param name="response">The response.</param>
        private void ParseDeviceState2(string response)
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            try
            {
                Logger.Log(DebugLevel.Detail, " - ParseDeviceState = " + response);
                // Used for item 71's value, whose words are separated by spaces; each word becomes
                // one token for ParseDisplayState.
                var displayState = response.Split(' ');
                if (displayState.Length == 0)
                {
                    return;
                }
                ParseDisplayState(displayState);
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Parses the state of the display.
        /// </summary>
        /// <param name="data">The data.</param>
        private void ParseDisplayState(string[] data)
        {
            try
            {
                if (data.Length == 0)
                {
                    return;
                }
                // deviceState is the parsed candidate; the DeviceState property keeps the previous
                // state until the end, and the transition checks rely on that.
                DeviceState deviceState;
                var displayState = string.Empty;

                foreach (var item in data)
                {
                    // Tokens that read as numbers are dropped and the remaining words are joined
                    // with single spaces; for example ["Run", "12"] gives "Run", and ["Separate",
                    // "Voltage", "+", "Pressure", "3"] gives "Separate Voltage + Pressure".
                    var dataItem = Utility.ReplaceDecimalPoint(item.Trim());
                    if (!double.TryParse(dataItem, out double doValue) && !int.TryParse(dataItem, out int itValue)) // response is status not duration
                    {
                        var separator = displayState != string.Empty ? @" " : string.Empty;
                        displayState += separator + dataItem;
                    }
                }
                Logger.Log(DebugLevel.Detail, "displayState=" + displayState);
                // Matching is exact and case-sensitive: any other phrase, an empty one included,
                // maps to Unknown, and "Communication Error" maps to Disconnected.
                switch (displayState)
                {
                    case @"Idle":
                        deviceState = DeviceState.Idle;
                        break;
                    case @"Wait Trigger":
                        deviceState = DeviceState.WaitTrigger;
                        break;
                    case @"Wait Temperature":
                        deviceState = DeviceState.WaitTemperature;
                        break;
                    case @"Pre-Run":
                        deviceState = DeviceState.PreRun;
                        break;
                    case @"Run":
                        deviceState = DeviceState.Run;
                        break;
                    case @"Auto Zero":
                        deviceState = DeviceState.AutoZero;
                        break;
                    case @"Wavelength Calibrate":
                        deviceState = DeviceState.WavelengthCalibrate;
                        break;
                    case @"Pause":
                        deviceState = DeviceState.Pause;
                        break;
                    case @"Hold":
                        deviceState = DeviceState.Hold;
                        break;
                    case @"Rinse":
                        deviceState = DeviceState.Rinse;
                        break;
                    case @"Rinse Pressure":
                        deviceState = DeviceState.RinsePressure;
                        break;
                    case @"Rinse Vacuum":
                        deviceState = DeviceState.RinseVacuum;
                        break;
                    case @"Inject":
                        deviceState = DeviceState.Inject;
                        break;
                    case @"Inject Pressure":
                        deviceState = DeviceState.InjectPressure;
                        break;
                    case @"Inject Vacuum":
                        deviceState = DeviceState.InjectVacuum;
                        break;
                    case @"Inject Voltage":
                        deviceState = DeviceState.InjectVoltage;
                        break;
                    case @"Separate":
                        deviceState = DeviceState.Separate;
                        break;
                    case @"Separate Pressure":
                        deviceState = DeviceState.SeparatePressure;
                        break;
                    case @"Separate Vacuum":
                        deviceState = DeviceState.SeparateVacuum;
                        break;
                    case @"Separate Voltage":
                        deviceState = DeviceState.SeparateVoltage;
                        break;
                    case @"Separate Current":
                        deviceState = DeviceState.SeparateCurrent;
                        break;
                    case @"Separate Power":
                        deviceState = DeviceState.SeparatePower;
                        break;
                    case @"Separate Voltage + Pressure":
                        deviceState = DeviceState.SeparateVoltageAndPressure;
                        break;
                    case @"Separate Current + Pressure":
                        deviceState = DeviceState.SeparateCurrentAndPressure;
                        break;
                    case @"Separate Power + Pressure":
                        deviceState = DeviceState.SeparatePowerAndPressure;
                        break;
                    case @"Separate Voltage + Vacuum":
                        deviceState = DeviceState.SeparateVoltageAndVacuum;
                        break;
                    case @"Separate Current + Vacuum":
                        deviceState = DeviceState.SeparateCurrentAndVacuum;
                        break;
                    case @"Separate Power + Vacuum":
                        deviceState = DeviceState.SeparatePowerAndVacuum;
                        break;
                    case @"Fraction Collect":
                        deviceState = DeviceState.FractionCollect;
                        break;
                    case @"Programmed Wait":
                        deviceState = DeviceState.ProgrammedWait;
                        break;
                    case @"Vials/Trays Moving":
                        deviceState = DeviceState.VialsTraysMoving;
                        break;
                    case @"Homing Syringe Pump":
                        deviceState = DeviceState.HomingSyringePump;
                        break;
                    case @"Run Prep":
                        deviceState = DeviceState.RunPrep;
                        break;
                    case @"Preview":
                        deviceState = DeviceState.Preview;
                        break;
                    case @"Communication Error":
                        deviceState = DeviceState.Disconnected;
                        break;
                    default:
                        deviceState = DeviceState.Unknown;
                        break;
                }

                // An Unknown result changes nothing: DeviceState, ItemValues and the polling
                // interval all keep their previous values.
                if (ItemValues != null && deviceState != DeviceState.Unknown)
                {
                    // Description is rebuilt from all tokens, numbers included, with tabs and
                    // backspaces turned into spaces, so it can differ from the phrase that was
                    // matched.
                    displayState = string.Join(" ", data);
                    ItemValues.DeviceState.Value = (int)deviceState;
                    ItemValues.DeviceState.Description = displayState.Replace('\t', ' ').Replace('\b', ' ');

                    // Entering Idle from another state stops m_loadingConfigStopwatch, logs its
                    // elapsed time and loads the idle polling interval, while leaving Idle loads
                    // the running interval; moves between two non-Idle states keep the current
                    // interval.
                    if (deviceState == DeviceState.Idle && DeviceState != DeviceState.Idle)
                    {
                        m_loadingConfigStopwatch.Stop();
                        Logger.Log(DebugLevel.Detail, $"Loading config duration is {m_loadingConfigStopwatch.Elapsed.TotalSeconds} seconds");
                        m_pollingInterval = GetPollingInterval(@"IdlePollingInterval");
                        Logger.Log(DebugLevel.Detail, @" IdlePollingInterval = " + m_pollingInterval);
                    }
                    else if (deviceState != DeviceState.Idle && DeviceState == DeviceState.Idle)
                    {
                        m_pollingInterval = GetPollingInterval(@"RunningPollingInterval");
                        Logger.Log(DebugLevel.Detail, @" RunningPollingInterval = " + m_pollingInterval);
                    }

                    if (DeviceState != deviceState)
                    {
                        var state = Enum.GetName(typeof(DeviceState), DeviceState);
                        var nextState = Enum.GetName(typeof(DeviceState), deviceState);
                        Logger.Log(DebugLevel.Detail, @"DeviceState changed from " + state + @" to " + nextState);
                    }
                    // Assigned last so that the comparisons above see the previous state.
                    DeviceState = deviceState;
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }

        /// <summary>
        ///     Parses the elapsed time.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        private void ParseElapsedTime(byte[] byteArray)
        {
            Logger.Log(DebugLevel.Detail, string.Empty);
            try
            {
                var elapsedTime = Utility.ConvertByteArrayToString(byteArray);
                elapsedTime = elapsedTime.Replace("\0", string.Empty);
                // Escaping happens before the numeric check, so the stored value is the escaped
                // text.
                elapsedTime = EscapeXml(elapsedTime);
                Logger.Log(DebugLevel.Detail, " - ElapsedTime = " + elapsedTime);
                if (elapsedTime != string.Empty)
                {
                    elapsedTime = elapsedTime.Replace('\t', ' ').Replace('\b', ' ');
                    // The double parse uses the current culture and only checks the text: item
                    // 4000 stores the string, not the number, and text that fails to parse leaves
                    // item 4000 unchanged.
                    if (double.TryParse(elapsedTime, out double temp))
                    {
                        // Item 4000 is found or created the same way as items in the value lists,
                        // so it exists in ItemValues after the first valid elapsed time.
                        var item = m_itemValues.Items.ItemCollection.Find((it) => { return it.ID == 4000; });
                        if (item == null)
                        {
                            item = ItemValues.Items.ItemCollection.Add();
                            item.ID = 4000;
                        }
                        item.Value = elapsedTime;
                    }
                    else
                    {
                        Logger.LogWarning(DebugLevel.Detail, @"Unable to parse response=" + elapsedTime + @" to double.");
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.Detail, string.Format("{0}", exc));
            }
        }
    }
}
