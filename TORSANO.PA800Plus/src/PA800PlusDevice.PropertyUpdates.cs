/*
 * Keeps the device's properties and command parameters in step with status data the device
 * reports. A producer, UpdatePropertiesAndStatus, turns each new status XML string into a cached
 * ItemValues object and signals m_waitForStatusChange. The UpdateProperties loop, which runs on
 * its own property-update thread, waits on that signal. It then copies item values into the
 * properties in m_propertyList, matching them by item ID. It also updates the cover and cartridge
 * flags and the position properties. The position helpers rebuild the value types of the position
 * parameters and properties for one side from that side's sample tray type, and they re-read their
 * current values.
 */
namespace TORSANO.PA800Plus
{
    using PA800PlusResources.Enums;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;
    using Mivotor.Chromeleon.Symbols;
    using Mivotor.Chromeleon.DDK;
    using TORSANO.PA800PlusResources;
    using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;


    internal partial class PA800PlusDevice : IDisposable
    {
        /// <summary>
        /// Chooses the tray type and parameter names for the side. Inject names its inlet parameter
        /// "Position", while Rinse, Separate and Wait use "Inlet_Position" for the inlet side. Only
        /// the Rinse command and its parameter are checked. If either is missing, an audit error
        /// and a log entry are written and none of the four commands is changed.
        /// </summary>
        private void UpdatePositionParametersValueType(Side side)
        {
            Logger.LogInfo(DebugLevel.Log, string.Format("side={0}", side));

            // Exceptions are logged and rethrown, so the caller sees the failure.
            try
            {
                var trayType = m_outletSampleTrayType;
                string newPositionName = "Outlet_Position";
                string injectPositionParameter = "Outlet_Position";

                if (side == Side.Inlet)
                {
                    trayType = m_inletSampleTrayType;
                    newPositionName = "Inlet_Position";
                    injectPositionParameter = "Position";
                }

                var symbol = m_cmDevice.ChildrenOfType(SymbolType.Command)["Rinse"];
                if (symbol != null)
                {
                    var command = (IParameter)symbol.Children[newPositionName];
                    if (command != null)
                    {
                        // Each command receives its own type object, built by a separate
                        // Util.CreatePositionType call with the same side and tray type.
                        command.ValueType = Util.CreatePositionType(m_cmDDK, side, trayType);

                        symbol = m_cmDevice.ChildrenOfType(SymbolType.Command)["Separate"];
                        command = (IParameter)symbol.Children[newPositionName];
                        command.ValueType = Util.CreatePositionType(m_cmDDK, side, trayType);

                        symbol = m_cmDevice.ChildrenOfType(SymbolType.Command)["Wait"];
                        command = (IParameter)symbol.Children[newPositionName];
                        command.ValueType = Util.CreatePositionType(m_cmDDK, side, trayType);

                        symbol = m_cmDevice.ChildrenOfType(SymbolType.Command)["Inject"];
                        command = (IParameter)symbol.Children[injectPositionParameter];
                        command.ValueType = Util.CreatePositionType(m_cmDDK, side, trayType);
                    }
                    else
                    {
                        var msg = "Unable to find command-parameter " + newPositionName + ".";
                        m_cmDevice.AuditMessage(AuditLevel.Error, msg);
                        Logger.LogError(DebugLevel.Log, msg);
                    }
                }
                else
                {
                    var msg = "Unable to find command Rinse.";
                    m_cmDevice.AuditMessage(AuditLevel.Error, msg);
                    Logger.LogError(DebugLevel.Log, msg);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Log, string.Format("{0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Works like UpdatePositionParametersValueType, but for the three position properties
        /// (inject, separate, set) of the given side. Any side other than Inlet updates the outlet
        /// properties.
        /// </summary>
        private void UpdatePositionPropertiesDataType(Side side)
        {
            Logger.LogInfo(DebugLevel.Log, string.Format("side={0}", side));

            try
            {
                if (side == Side.Inlet)
                {
                    m_injectInletPositionProperty.DataType = Util.CreatePositionType(m_cmDDK, Side.Inlet, m_inletSampleTrayType);
                    m_separateInletPositionProperty.DataType = Util.CreatePositionType(m_cmDDK, Side.Inlet, m_inletSampleTrayType);
                    m_setInletPositionProperty.DataType = Util.CreatePositionType(m_cmDDK, Side.Inlet, m_inletSampleTrayType);
                }
                else
                {
                    m_injectOutletPositionProperty.DataType = Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType);
                    m_separateOutletPositionProperty.DataType = Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType);
                    m_setOutletPositionProperty.DataType = Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Log, string.Format("{0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Re-reads all six position properties. Each gets the index that
        /// GetPositionNamedValueIndex returns for its pair of item IDs and its side. Inlet and
        /// outlet use different ID pairs. Called at the end of every processed status cycle.
        /// </summary>
        private void UpdatePositionPropertyValues()
        {
            try
            {
                m_injectInletPositionProperty.Update(GetPositionNamedValueIndex(m_injectInletPositionProperty, 17, 19, Side.Inlet));
                m_injectOutletPositionProperty.Update(GetPositionNamedValueIndex(m_injectOutletPositionProperty, 18, 20, Side.Outlet));
                m_separateInletPositionProperty.Update(GetPositionNamedValueIndex(m_separateInletPositionProperty, 29, 31, Side.Inlet));
                m_separateOutletPositionProperty.Update(GetPositionNamedValueIndex(m_separateOutletPositionProperty, 30, 32, Side.Outlet));
                m_setInletPositionProperty.Update(GetPositionNamedValueIndex(m_setInletPositionProperty, 65, 67, Side.Inlet));
                m_setOutletPositionProperty.Update(GetPositionNamedValueIndex(m_setOutletPositionProperty, 66, 68, Side.Outlet));
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Log, string.Format("{0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Consumer loop, which runs until m_shouldStop is signaled. WaitOne(0) only polls the stop
        /// event. The loop blocks on m_waitForStatusChange first, so a stop request is seen only
        /// after that event has also been signaled.
        /// </summary>
        private void UpdateProperties()
        {
            // Declared outside the try so the InvalidCastException handler can report the ID of
            // the item being processed.
            var statusItem = new typeItem();
            try
            {
                m_stopWatch.Start();

                while (!m_shouldStop.WaitOne(0))
                {
                    // Wait until the next item was cached
                    m_waitForStatusChange.WaitOne();

                    // Processing is throttled. A cycle runs only when cached items exist and more
                    // than 1000 ms have passed since the stopwatch last started. For example, a
                    // signal 400 ms after the previous processed cycle is logged as skipped.
                    if (ItemValues?.Items != null && ItemValues.Items.Count > 0 && m_stopWatch.ElapsedMilliseconds > 1000)
                    {
                        Logger.LogInfo(DebugLevel.Debug, "Status change will be processed");

                        // Reset followed by Start restarts the 1000 ms window from this cycle. The
                        // status event is cleared only on this branch.
                        m_stopWatch.Reset();
                        m_stopWatch.Start();
                        m_waitForStatusChange.Reset();

                        foreach (typeItem item in ItemValues.Items)
                        {
                            statusItem = item;

                            // DeviceStateTimeRemaining field has to be refreshed every time
                            if (statusItem.ID == 71)
                            {
                                m_deviceStateTimeRemainingProperty.Update((double)statusItem.Duration);
                            }

                            // IDs in m_specialItems get extra handling in UpdateSpecialFields, and
                            // they still go through the generic property matching below.
                            if (m_specialItems.Contains(statusItem.ID))
                            {
                                UpdateSpecialFields(statusItem);
                            }

                            // A property is linked to an item by holding the item ID in
                            // CustomData. Several properties may share one ID, and each one is
                            // updated.
                            foreach (var prop in m_propertyList.FindAll(prop => prop.CustomData.Equals(statusItem.ID)))
                            {
                                // May be null if ItemCollection has no entry for the ID. The
                                // double branch guards this with ?., and in that case no pressure
                                // conversion is done.
                                var itemForDataType = ItemCollection.Find(it => it.ID == statusItem.ID);

                                switch (prop.ValueType)
                                {
                                    case ITypeDouble t1:
                                        // Only a leading sign and a decimal point are accepted, in
                                        // the invariant culture. "-1.5" parses, while "1,000",
                                        // "1e3" or " 12" fail and are logged instead of updating
                                        // the property.
                                        if (double.TryParse(statusItem.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var valueDouble))
                                        {
                                            if (itemForDataType?.ConventionType == ConventionType.PRESSURE)
                                            {
                                                // Items whose definition has the PRESSURE convention
                                                // are converted with
                                                // Util.ConvertPSIToCurrentPressureUnit for the
                                                // current PressureUnit before the update.
                                                valueDouble = Util.ConvertPSIToCurrentPressureUnit(valueDouble, PressureUnit, 2);
                                            }

                                            ((IDoubleProperty)prop).Update(valueDouble);
                                        }
                                        else
                                        {
                                            Logger.LogError(DebugLevel.Log,
                                                string.Format("Could not parse statusItem to double. (ID={0} Value={1})",
                                                    statusItem.ID, statusItem.Value));
                                            Logger.LogError(DebugLevel.Log,
                                                string.Format("Item Info: DataType={0}, Return={1}",
                                                    itemForDataType?.DataType, itemForDataType?.Return));
                                        }

                                        break;
                                    case ITypeInt t1:
                                        // The item is turned into an integer by
                                        // Util.GetIntItemValueOrIndex rather than parsed here.
                                        var propInt = Util.GetIntItemValueOrIndex(statusItem);
                                        ((IIntProperty)prop).Update(propInt);
                                        break;
                                    case ITypeString t1:
                                        ((IStringProperty)prop).Update(CleanupReturnString(statusItem.Value));
                                        break;
                                }
                            }
                        }

                        // Status bits are found by their description text. A missing bit gives
                        // null, and on the next lines null or any value other than "1" becomes 0.
                        string sampleCoverClosed = ItemValues.BitsStatus.BitCollection.Find(x => x.Description == "Sample Cover is Closed")
                            ?.Value;

                        string cartridgeLatched = ItemValues.BitsStatus.BitCollection.Find(x => x.Description == "Cartridge is Latched")
                            ?.Value;

                        m_sampleCoverClosedProperty.Update(sampleCoverClosed == "1" ? 1 : 0);
                        m_cartridgeLatchedProperty.Update(cartridgeLatched == "1" ? 1 : 0);

                        UpdatePositionPropertyValues();
                    }
                    else
                    {
                        Logger.Log(DebugLevel.Trace, "Cycle skipped");
                    }

                    // Brief pause before the loop checks the stop event and waits again.
                    Thread.Sleep(2);
                }

                Logger.Log(DebugLevel.Log, "PropertyUpdateThread ended");
            }
            catch (InvalidCastException ex)
            {
                Logger.LogError(DebugLevel.Log, string.Format("Unable to cast prop.CustomData for statusItem.ID={0} to a Long. {1}", statusItem.ID, ex));
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Log, string.Format("{0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Producer side. Null or empty input is ignored, and exceptions are logged but not
        /// rethrown, so a bad status string does not reach the caller.
        /// </summary>
        private void UpdatePropertiesAndStatus(string strXml)
        {
            try
            {
                if (!string.IsNullOrEmpty(strXml))
                {
                    // Escaping happens before the comparison, so m_previousStatus holds the
                    // escaped form of the last string.
                    strXml = Util.EscapeXml(strXml);

                    // Cache XML as item objections only if XML data is not identical to previously cached data
                    if (string.CompareOrdinal(m_previousStatus, strXml) != 0)
                    {
                        Logger.LogInfo(DebugLevel.Debug, "Status change detected");

                        // Stored before deserializing. If an identical string arrives after a
                        // failed deserialize, it compares equal and is not processed again.
                        m_previousStatus = strXml;

                        using (var strReader = new StringReader(strXml))
                        {
                            var serialize = new XmlSerializer(typeof(ItemValues));
                            // The cached object is replaced as a whole, and UpdateProperties reads
                            // it through ItemValues.
                            ItemValues = (ItemValues)serialize.Deserialize(strReader);
                        }

                        // Wakes UpdateProperties. Only a changed status string signals it.
                        m_waitForStatusChange.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Log, string.Format("{0}", ex));
            }
        }
    }
}
