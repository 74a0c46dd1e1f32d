/*
 * Builds the device object that the DDK shows to the host program and fills it with every property
 * the user interface reads or writes. It first stores the IDDK, creates the device and attaches
 * its broadcast, time table, sequence and preflight handlers. It then creates the data channels
 * and a long run of properties, each given a starting value with Update right after it is created.
 * Most of these properties are int types whose named values come from enums. The LIF calibration
 * properties are built only when the detector type is LIF. Last, it gathers the properties of the
 * device, each 2D channel and the 3D channel (when present) into m_propertyList, and any exception
 * along the way is logged and rethrown, so no device is returned.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources;
using Properties = TORSANO.PA800PlusResources.Properties;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
using Enums = TORSANO.PA800PlusResources.Enums;

#endregion

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// Bridges the communication layer and the Chromeleon 7 user interface for the TORSANO PA 800 Plus device.
    /// </summary>
    internal partial class PA800PlusDevice : IDisposable
    {
        /// <summary>
        /// Creates all symbols and methods that comprise the PA 800 Plus device module.
        /// </summary>
        /// <param name="ddk">Used by a device to interface with Chromeleon.</param>
        /// <returns>Contains the symbol interface to the upper layers of Chromeleon.</returns>
        internal IDevice Create(IDDK ddk)
        {
            // Logged before the try, so the trace shows which instrument map was being set up even
            // when creation fails straight away.
            Logger.Log(DebugLevel.Trace, string.Format("InstrumentMap={0}", ddk.InstrumentMap));
            // Every step from here on runs inside the try, so a failure at any point is logged
            // with the full exception text before it leaves Create.
            try
            {
                // Save the "global" IDDK object.
                m_cmDDK = ddk;

                // Create the IDevice object which constitutes the PA 800 Plus device module.
                m_cmDevice = m_cmDDK.CreateDevice(ConfigurationParser.GetDeviceName(), "TORSANO PA 800 Plus Device");

                // Register device-wide event handlers.
                m_cmDevice.OnBroadcast += new BroadcastEventHandler(CmDevice_OnBroadcast);
                // Each handler is a method of this partial class, so these events are handled
                // there and not in Create.
                m_cmDevice.OnSetTimeTable += new SetTimeTableEventHandler(CmDevice_OnSetTimeTable);
                m_cmDevice.OnTransferPreflightToRun += new PreflightEventHandler(CmDevice_OnTransferPreflightToRun);
                m_cmDevice.OnSequenceStart += new SequencePreflightEventHandler(CmDevice_OnSequenceStart);
                m_cmDevice.OnSequenceChange += new SequenceChangeEventHandler(CmDevice_OnSequenceChange);
                m_cmDevice.OnSequenceEnd += new SequencePreflightEventHandler(CmDevice_OnSequenceEnd);
                m_cmDevice.OnPreflightEnd += new PreflightEventHandler(CmDevice_OnPreflightEnd);
                m_cmDevice.OnBatchPreflightSample += new SamplePreflightEventHandler(CmDevice_OnBatchPreflightSample);
                m_cmDevice.OnBatchPreflightEnd += new BatchPreflightEventHandler(cmDevice_OnBatchPreflightEnd);

                // Create the data channel objects.
                m_dataChannels.Create(m_cmDDK, m_cmDevice, m_communicationLayer, DetectorType, PressureUnit);

                // Create standard volume type.
                m_volumeType = m_cmDDK.CreateDouble(1, 1, 0);
                // The unit is set on the volume type before the inject handler is built from it,
                // so the inject volume is shown in microliters.
                m_volumeType.Unit = Properties.Resources.Units_micro_liters;

                // Create the inject handler object.
                m_injectionHandler = m_cmDevice.CreateInjectHandler(m_volumeType, Util.CreatePositionType(m_cmDDK, Enums.Side.Inlet, Enums.TrayType.Tray6x6));
                // The inject handler uses the shared volume type and an inlet position type for a
                // 6x6 tray; its separate inject-parameter information posts are switched off here.
                m_injectionHandler.DeactivateSeparateInjectParameterInformationPosts();
                m_injectionHandler.PositionProperty.HelpText = Properties.Resources.InjectInletPosition_HelpText;
                // Writes to the inject handler's position go to PositionProperty_OnSetProperty, a
                // different handler from the one attached to Inject_Inlet_Position further down.
                m_injectionHandler.PositionProperty.OnSetProperty += PositionProperty_OnSetProperty;

                // SCC road map #6. Create read-only TrayDescription property to support instrument-based setup method loading.
                ITypeString type = m_cmDDK.CreateString(500);
                // TrayDescription is a standard property ID, so the host finds it by ID and not by
                // name; its string type allows up to 500 characters, and it gets no value in this
                // method.
                m_trayDescriptionProperty = m_cmDevice.CreateStandardProperty(StandardPropertyID.TrayDescription, type);
                // AuditLevel.None keeps changes of this property out of the audit trail; the same
                // setting recurs on many properties below.
                m_trayDescriptionProperty.AuditLevel = AuditLevel.None;

                // R2.6.0 Service message
                string helpText = Properties.Resources.ServiceMessageProperty_HelpText;
                // Service_Message gets its own 255-character string type and no starting value
                // here.
                m_serviceMessageProperty = m_cmDevice.CreateProperty("Service_Message", helpText, m_cmDDK.CreateString(255));

                // R3.1.1 Detector
                helpText = Properties.Resources.DetectorTypeProperty_HelpText;
                // The 0 to 4 range is fixed here, while the named values are taken from the
                // DetectorType enum in the loop below.
                ITypeInt detectorType = m_cmDDK.CreateInt(0, 4);
                // Enum.GetValues yields the members ordered by their underlying values, so named
                // values are added in ascending ID order.
                foreach (Enums.DetectorType item in (Enums.DetectorType[])System.Enum.GetValues(typeof(Enums.DetectorType)))
                {
                    // Detector names use each member's identifier as the label, whereas
                    // instrument, pressure and state types below use the member's description
                    // text.
                    detectorType.AddNamedValue(item.ToString(), (int)item);
                }
                // 5001 is the symbol ID for the detector name in common.xml required for display in Method wizard
                IIntProperty detector = m_cmDevice.CreateProperty("Detector", helpText, detectorType);
                // Starts from this class's DetectorType, the same value that was passed to the
                // data channels, so the property and the channels agree.
                detector.Update((int)DetectorType);
                detector.CustomData = (long)5001; // Id of the corresponding Item XML object in interface.xml

                // Feature SCC_932 - needed for matching status bar "Detector_Type" proper.
                IIntProperty detectType = m_cmDevice.CreateProperty("Detector_Type", helpText, detectorType);
                // Detector_Type shares the same int type object as Detector, so both list the same
                // names. Unlike Detector, it is writeable and kept out of the audit trail.
                detectType.Update((int)DetectorType);
                detectType.AuditLevel = AuditLevel.None;
                detectType.Writeable = true;

                // The first is used to select the correct instrument symbols in the resource symbol-file like the detectors
                // The second is used to report the correct value in the audit trail
                var instrumentTypes = System.Enum.GetValues(typeof(Enums.InstrumentType)).Cast<Enums.InstrumentType>().Select(n => new { ID = (int)n, Name = PA800PlusResources.Enum.GetEnumDescription(n) });
                // Each entry pairs the member's int value with its description from
                // GetEnumDescription, so the label shown can differ from the enum identifier.
                string instrumentTypePropertyHelpText = Properties.Resources.InstrumentTypeProperty_HelpText;
                ITypeInt instrumentType = m_cmDDK.CreateInt(0, 4);
                foreach (var i in instrumentTypes)
                {
                    // Pairing the description with the int ID lets Update((int)InstrumentType)
                    // below select that description as the displayed value.
                    instrumentType.AddNamedValue(i.Name, i.ID);
                }
                // 5000 is the symbol ID for the instrument name in common.xml
                IIntProperty instrument_type = m_cmDevice.CreateProperty("Instrument_Type", instrumentTypePropertyHelpText, instrumentType);
                // The starting value is this class's InstrumentType cast to int and must fall
                // inside the 0 to 4 range of the type.
                instrument_type.Update((int)InstrumentType);
                instrument_type.CustomData = (long)5000; // Id of the corresponding Item XML object in interface.xml

                // Feature: create serial number property and update it
                 string serialHelpText = Properties.Resources.SerialNumberProperty_HelpText;
                 // The serial number string type allows at most 20 characters.
                 ITypeString serial = m_cmDDK.CreateString(20);
                IStringProperty instrumentSerial = m_cmDevice.CreateProperty("Serial_Number", serialHelpText, serial);
                instrumentSerial.Update(SerialNumber);
                instrumentSerial.CustomData = (long)5002; // Id of the corresponding Item XML object in interface.xml

                // 3.2.0 PressureUnit
                var pressureUnitsItems = System.Enum.GetValues(typeof(Enums.PressureUnit)).Cast<Enums.PressureUnit>().Select(n => new { ID = (int)n, Name = PA800PlusResources.Enum.GetEnumDescription(n) });
                // Pressure units follow the same description-based naming as the instrument types,
                // within a 0 to 1 range.
                string PressureUnitPropertyHelpText = Properties.Resources.PressureUnitProperty_HelpText;
                ITypeInt PressureUnitPropertyType = m_cmDDK.CreateInt(0, 1);
                foreach (var i in pressureUnitsItems)
                {
                    PressureUnitPropertyType.AddNamedValue(i.Name, i.ID);
                }

                // Create PressureUnit GUI property.
                m_pressureUnitProperty = m_cmDevice.CreateProperty("PressureUnit", PressureUnitPropertyHelpText, PressureUnitPropertyType);
                m_pressureUnitProperty.AuditLevel = AuditLevel.None;
                // Read-only for the user, because the unit is fixed by the PressureUnit value that
                // was also handed to the data channels above; a change here alone would not reach
                // them.
                m_pressureUnitProperty.Writeable = false;
                // The starting value is the configured unit, so the display matches the unit the
                // channels were built with.
                m_pressureUnitProperty.Update((int)PressureUnit);
                // Finished with PressureUnit.

                var deviceStateItems = System.Enum.GetValues(typeof(Enums.DeviceState)).Cast<Enums.DeviceState>().Select(n => new { ID = (int)n, Name = PA800PlusResources.Enum.GetEnumDescription(n) });
                // Device states use description labels over a 0 to 39 range.
                string deviceStatePropertyHelpText = Properties.Resources.DeviceStateTypeProperty_HelpText;
                ITypeInt deviceStateType = m_cmDDK.CreateInt(0, 39);
                foreach (var i in deviceStateItems)
                {
                    deviceStateType.AddNamedValue(i.Name, i.ID);
                }

                m_deviceStateProperty = m_cmDevice.CreateProperty("Device_State", deviceStatePropertyHelpText, deviceStateType);
                // Starts from the communication layer's current state rather than a fixed value,
                // so the UI shows the state known at creation time.
                m_deviceStateProperty.Update((int)m_communicationLayer.DeviceState);

                string deviceStateTimeRemainingPropertyHelpText = Properties.Resources.DeviceStateTimeRemainingTypeProperty_HelpText;
                // Time remaining is a read-only double with limits 0 and 9999, starting at 0.
                ITypeDouble deviceStateTimeRemainingType = m_cmDDK.CreateDouble(0, 9999, 2);
                m_deviceStateTimeRemainingProperty = m_cmDevice.CreateProperty("Device_State_Time_Remaining", deviceStateTimeRemainingPropertyHelpText, deviceStateTimeRemainingType);
                m_deviceStateTimeRemainingProperty.Writeable = false;
                m_deviceStateTimeRemainingProperty.Update(0);

                ITypeInt ReadyType = m_cmDDK.CreateInt(0, 1);
                ReadyType.AddNamedValue(Properties.Resources.NotReady, 0);
                ReadyType.AddNamedValue(Properties.Resources.Ready, 1);
                // Ready is a standard property ID, so the host recognises it by ID. It starts at
                // 0, which the named values above label NotReady, until a later update sets it.
                m_readyProperty = m_cmDevice.CreateStandardProperty(StandardPropertyID.Ready, ReadyType);
                m_readyProperty.Update(0);

                ITypeInt CartridgeLatchedType = m_cmDDK.CreateInt(0, 1);
                CartridgeLatchedType.AddNamedValue(Properties.Resources.No, 0);
                CartridgeLatchedType.AddNamedValue(Properties.Resources.Yes, 1);
                m_cartridgeLatchedProperty = m_cmDevice.CreateProperty("Cartridge_Latched", Properties.Resources.CartridgeLatchedProperty_HelpText, CartridgeLatchedType);
                m_cartridgeLatchedProperty.Writeable = false;
                // Starts at 1, labelled Yes, before any status has been read from the instrument.
                m_cartridgeLatchedProperty.Update(1);

                string CalculatedInjectionPositionPropertyHelpText = Properties.Resources.CalculatedInjectionPositionProperty_HelpText;
                // The calculated injection position holds at most 6 characters, is read-only and
                // gets no starting value here.
                ITypeString CalculatedInjectionPositionType = m_cmDDK.CreateString(6);
                m_calculatedInjectPositionProperty = m_cmDevice.CreateProperty("Position_Calculated", CalculatedInjectionPositionPropertyHelpText, CalculatedInjectionPositionType);
                m_calculatedInjectPositionProperty.Writeable = false;

                ITypeInt SampleCoverClosedType = m_cmDDK.CreateInt(0, 1);
                SampleCoverClosedType.AddNamedValue(Properties.Resources.No, 0);
                SampleCoverClosedType.AddNamedValue(Properties.Resources.Yes, 1);
                m_sampleCoverClosedProperty = m_cmDevice.CreateProperty("Sample_Cover_Closed", Properties.Resources.SampleCoverClosedProperty_HelpText, SampleCoverClosedType);
                m_sampleCoverClosedProperty.Writeable = false;
                // Like the cartridge latch, it starts at 1, labelled Yes.
                m_sampleCoverClosedProperty.Update(1);

                // Find returns null when no item has ID 48, and the next loop then throws. The
                // catch logs it and passes it on, so Init fails.
                Item activeFlowRateItem = ItemCollection.Find((Item it) => { return it.ID == 48; }); // ActiveFlowRateID = 48
                // The ints collected here become both the legal values and the range bounds of the
                // flow-rate type.
                List<Int32> activeFlowrateList = new List<Int32>();
                foreach (ListItem eachActiveFlowrate in activeFlowRateItem.List)
                {
                    // Each list entry's Value is converted to int; a value that cannot be
                    // converted throws, and the catch rethrows it.
                    activeFlowrateList.Add(Convert.ToInt32(eachActiveFlowrate.Value));
                }
                // Assumes the flow-rate list is already sorted ascending: the first entry becomes
                // the range minimum and the last the maximum. An empty list throws here, and the
                // catch below passes it on.
                int minActiveFlowrate = activeFlowrateList[0];
                // For example, list values 10, 20, 30 give a minimum of 10 and a maximum of 30.
                int maxActiveFlowrate = activeFlowrateList[activeFlowrateList.Count - 1];

                // Update from the list in interface.xml instead of using the hard-coded value.
                ITypeInt ITypeInt_Active_Flowrate = m_cmDDK.CreateInt(minActiveFlowrate, maxActiveFlowrate);
                // With legal values set and enforced, only the listed rates are accepted and not
                // every integer in the range; with 10, 20, 30 the value 15 lies in range but is
                // not listed.
                ITypeInt_Active_Flowrate.LegalValues = activeFlowrateList.ToArray();
                ITypeInt_Active_Flowrate.EnforceLegalValues = true;
                // The property name is the item's Name passed through Util.ChromeleonizedString,
                // and the help text is the item's Description.
                IIntProperty prop = m_cmDevice.CreateProperty(Util.ChromeleonizedString(activeFlowRateItem.Name), activeFlowRateItem.Description, ITypeInt_Active_Flowrate);
                // DefaultValue is used as an index into the item's list, not as a rate. With list
                // 10, 20, 30 and DefaultValue 1, the starting rate is 20; an index past the end
                // throws and the catch rethrows it.
                int activeFlowrateInitial = Convert.ToInt32(activeFlowRateItem.List[Convert.ToInt32(activeFlowRateItem.DefaultValue)].Value, CultureInfo.InvariantCulture);
                prop.Update(activeFlowrateInitial);
                prop.Writeable = true;
                // Writes to the flow rate go to Property_OnSetProperty, while the LIF settings
                // below use Property_OnSetVirtualProperty.
                prop.OnSetProperty += new SetPropertyEventHandler(Property_OnSetProperty);
                prop.AuditLevel = AuditLevel.None;
                // CustomData carries the item ID, 48, on the property.
                prop.CustomData = activeFlowRateItem.ID;

                // Autosampler inlet/outlet descriptions using type integer instead of string for efficiency which is required for
                // display of these names within the autosampler image attached to the PA 800 Plus device.
                m_inletTrayDescriptionType = m_cmDDK.CreateInt(0, 2);
                // The labels _, BI and SI are shown as written. Inlet uses values 0 to 2 and
                // outlet uses 0, 3 and 4, so the two sides share only 0.
                m_inletTrayDescriptionType.AddNamedValue("_", 0);
                m_inletTrayDescriptionType.AddNamedValue("BI", 1);
                m_inletTrayDescriptionType.AddNamedValue("SI", 2);
                m_inletTrayDescriptionProperty = m_cmDevice.CreateProperty("Inlet_Tray_Description", Properties.Resources.InletTrayDescription_HelpText, m_inletTrayDescriptionType);
                m_inletTrayDescriptionProperty.Writeable = false;
                // The outlet type spans 0 to 4 but names only 0, 3 and 4.
                m_outletTrayDescriptionType = m_cmDDK.CreateInt(0, 4);
                m_outletTrayDescriptionType.AddNamedValue("_", 0);
                m_outletTrayDescriptionType.AddNamedValue("BO", 3);
                m_outletTrayDescriptionType.AddNamedValue("SO", 4);
                m_outletTrayDescriptionProperty = m_cmDevice.CreateProperty("Outlet_Tray_Description", Properties.Resources.OutletTrayDescription_HelpText, m_outletTrayDescriptionType);
                // Both tray descriptions are read-only and get no starting value in this method.
                m_outletTrayDescriptionProperty.Writeable = false;

                // Inlet and outlet vial descriptions each hold at most 3 characters and are
                // read-only.
                ITypeString InletVialStringType = m_cmDDK.CreateString(3);
                m_inletVialDescriptionProperty = m_cmDevice.CreateProperty("Inlet_Vial_Description", Properties.Resources.InletVialDescription_HelpText, InletVialStringType);
                m_inletVialDescriptionProperty.Writeable = false;

                ITypeString OutletVialStringType = m_cmDDK.CreateString(3);
                m_outletVialDescriptionProperty = m_cmDevice.CreateProperty("Outlet_Vial_Description", Properties.Resources.OutletVialDescription_HelpText, OutletVialStringType);
                m_outletVialDescriptionProperty.Writeable = false;

                // Each position property gets its own position type from Util.CreatePositionType
                // for its side and a 6x6 tray, starts at 1 and has its own set handler.
                m_injectInletPositionProperty = m_cmDevice.CreateProperty("Inject_Inlet_Position", Properties.Resources.InjectInletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Enums.Side.Inlet, Enums.TrayType.Tray6x6));
                m_injectInletPositionProperty.Update(1);
                m_injectInletPositionProperty.OnSetProperty += InjectInletPositionProperty_OnSetProperty;

                // The outlet positions differ from the inlet ones only in the side passed to
                // Util.CreatePositionType and in their handler.
                m_injectOutletPositionProperty = m_cmDevice.CreateProperty("Inject_Outlet_Position", Properties.Resources.InjectOutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Enums.Side.Outlet, Enums.TrayType.Tray6x6));
                m_injectOutletPositionProperty.Update(1);
                m_injectOutletPositionProperty.OnSetProperty += InjectOutletPositionProperty_OnSetProperty;

                // Separation positions mirror the inject positions, with separate properties and
                // handlers, so inject and separation vials can be set independently.
                m_separateInletPositionProperty = m_cmDevice.CreateProperty("Separation_Inlet_Position", Properties.Resources.SeparateInletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Enums.Side.Inlet, Enums.TrayType.Tray6x6));
                m_separateInletPositionProperty.Update(1);
                m_separateInletPositionProperty.OnSetProperty += SeparateInletPositionProperty_OnSetProperty;

                m_separateOutletPositionProperty = m_cmDevice.CreateProperty("Separation_Outlet_Position", Properties.Resources.SeparateOutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Enums.Side.Outlet, Enums.TrayType.Tray6x6));
                m_separateOutletPositionProperty.Update(1);
                m_separateOutletPositionProperty.OnSetProperty += SeparateOutletPositionProperty_OnSetProperty;

                m_setInletPositionProperty = m_cmDevice.CreateProperty("Set_Inlet_Position", Properties.Resources.SetInletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Enums.Side.Inlet, Enums.TrayType.Tray6x6));
                // The Set_ positions differ from the inject and separation positions in being kept
                // out of the audit trail.
                m_setInletPositionProperty.AuditLevel = AuditLevel.None;
                m_setInletPositionProperty.Update(1);
                m_setInletPositionProperty.OnSetProperty += SetInletPositionProperty_OnSetProperty;

                m_setOutletPositionProperty = m_cmDevice.CreateProperty("Set_Outlet_Position", Properties.Resources.SetOutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Enums.Side.Outlet, Enums.TrayType.Tray6x6));
                m_setOutletPositionProperty.AuditLevel = AuditLevel.None;
                m_setOutletPositionProperty.Update(1);
                m_setOutletPositionProperty.OnSetProperty += SetOutletPositionProperty_OnSetProperty;

                var lifCalibrationStatusItems = System.Enum.GetValues(typeof(Enums.LIFCalibrationStatus)).Cast<Enums.LIFCalibrationStatus>().Select(n => new { ID = (int)n, Name = PA800PlusResources.Enum.GetEnumDescription(n) });
                string lifCalibrationStatusProperty_HelpText = Properties.Resources.LIFCalibrationStatusProperty_HelpText;
                // Among the int types here, this -1 to 2 range is the only one that admits a
                // negative value.
                ITypeInt lifCalibrationStatusType = m_cmDDK.CreateInt(-1, 2);
                foreach (var i in lifCalibrationStatusItems)
                {
                    lifCalibrationStatusType.AddNamedValue(i.Name, i.ID);
                }
                m_lifCalibrationStatusProperty = m_cmDevice.CreateProperty("LIF_Calibration_Status", lifCalibrationStatusProperty_HelpText, lifCalibrationStatusType);
                // Every detector starts at Unknown and is kept out of the audit trail. Only a LIF
                // detector is moved to Idle below.
                m_lifCalibrationStatusProperty.Update((int)Enums.LIFCalibrationStatus.Unknown);
                m_lifCalibrationStatusProperty.AuditLevel = AuditLevel.None;
                // The error and warning messages, mode, channel, target RFU, diameter and
                // correction factor properties are created only in this branch, so no other
                // detector type gets them from this method.
                if (DetectorType == Enums.DetectorType.LIF)
                {
                    m_lifCalibrationStatusProperty.Update((int)Enums.LIFCalibrationStatus.Idle);

                    string LIFCalibrationErrorMessageProperty_HelpText = Properties.Resources.LIFCalibrationErrorMessageProperty_HelpText;
                    m_lifCalibrationErrorMessageProperty = m_cmDevice.CreateProperty("LIF_Calibration_Error_Message", LIFCalibrationErrorMessageProperty_HelpText, m_cmDDK.CreateString(255));
                    m_lifCalibrationErrorMessageProperty.AuditLevel = AuditLevel.None;
                    // The error message starts empty and holds up to 255 characters, like the
                    // warning message below.
                    m_lifCalibrationErrorMessageProperty.Update(string.Empty);

                    string LIFCalibrationWarningMessageProperty_HelpText = Properties.Resources.LIFCalibrationWarningMessageProperty_HelpText;
                    m_lifCalibrationWarningMessageProperty = m_cmDevice.CreateProperty("LIF_Calibration_Warning_Message", LIFCalibrationWarningMessageProperty_HelpText, m_cmDDK.CreateString(255));
                    m_lifCalibrationWarningMessageProperty.AuditLevel = AuditLevel.None;
                    m_lifCalibrationWarningMessageProperty.Update(string.Empty);

                    var lifCalibrationModeItems = System.Enum.GetValues(typeof(Enums.LIFCalibrationMode)).Cast<Enums.LIFCalibrationMode>().Select(n => new { ID = (int)n, Name = PA800PlusResources.Enum.GetEnumDescription(n) });
                    string lifCalibrationModeProperty_HelpText = Properties.Resources.LIFCalibrationModeProperty_HelpText;
                    // The calibration mode has a 0 to 1 range with description labels and starts
                    // at Automatic.
                    ITypeInt lifCalibrationModeType = m_cmDDK.CreateInt(0, 1);
                    foreach (var i in lifCalibrationModeItems)
                    {
                        lifCalibrationModeType.AddNamedValue(i.Name, i.ID);
                    }
                    m_lifCalibrationModeProperty = m_cmDevice.CreateProperty("LIF_Calibration_Mode", lifCalibrationModeProperty_HelpText, lifCalibrationModeType);
                    m_lifCalibrationModeProperty.Writeable = true;
                    m_lifCalibrationModeProperty.AuditLevel = AuditLevel.None;
                    m_lifCalibrationModeProperty.Update((int)Enums.LIFCalibrationMode.Automatic);
                    // The mode and each LIF setting after it route writes to
                    // Property_OnSetVirtualProperty.
                    m_lifCalibrationModeProperty.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);

                    var lifCalibrationChannelItems = System.Enum.GetValues(typeof(Enums.LIFCalibrationChannel)).Cast<Enums.LIFCalibrationChannel>().Select(n => new { ID = (int)n, Name = PA800PlusResources.Enum.GetEnumDescription(n) });
                    string lifCalibrationChannelProperty_HelpText = Properties.Resources.LIFCalibrationChannelProperty_HelpText;
                    // The channel range is 1 to 2, so there is no channel 0, and the starting
                    // value is Channel1.
                    ITypeInt lifCalibrationChannelType = m_cmDDK.CreateInt(1, 2);
                    foreach (var i in lifCalibrationChannelItems)
                    {
                        lifCalibrationChannelType.AddNamedValue(i.Name, i.ID);
                    }
                    m_lifCalibrationChannelProperty = m_cmDevice.CreateProperty("LIF_Calibration_Channel", lifCalibrationChannelProperty_HelpText, lifCalibrationChannelType);
                    m_lifCalibrationChannelProperty.AuditLevel = AuditLevel.None;
                    m_lifCalibrationChannelProperty.Writeable = true;
                    m_lifCalibrationChannelProperty.Update((int)Enums.LIFCalibrationChannel.Channel1);
                    m_lifCalibrationChannelProperty.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);

                    // Target RFU, Corrected RFU and Diameter are all hardcoded here
                    string targetRFUChannel1Property_HelpText = Properties.Resources.TargetRFUChannel1Property_HelpText;
                    // Both target RFU properties use separate 1 to 100 int types and start at 1.
                    ITypeInt targetRFUChannel1Type = m_cmDDK.CreateInt(1, 100);
                    m_targetRFUChannel1Property = m_cmDevice.CreateProperty("Target_RFU_Channel_1", targetRFUChannel1Property_HelpText, targetRFUChannel1Type);
                    m_targetRFUChannel1Property.Update(1);
                    m_targetRFUChannel1Property.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);

                    string targetRFUChannel2Property_HelpText = Properties.Resources.TargetRFUChannel2Property_HelpText;
                    ITypeInt targetRFUChannel2Type = m_cmDDK.CreateInt(1, 100);
                    m_targetRFUChannel2Property = m_cmDevice.CreateProperty("Target_RFU_Channel_2", targetRFUChannel2Property_HelpText, targetRFUChannel2Type);
                    m_targetRFUChannel2Property.Update(1);
                    m_targetRFUChannel2Property.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);

                    string capillaryInternalDiameterProperty_HelpText = Properties.Resources.CapillaryInternalDiameterProperty_HelpText;
                    // The internal diameter runs from 20 to 200 in micrometers and starts at 30.
                    ITypeDouble capillaryInternalDiameterType = m_cmDDK.CreateDouble(20, 200, 1);
                    capillaryInternalDiameterType.Unit = Properties.Resources.Units_micro_meters;
                    m_capillaryInternalDiameterProperty = m_cmDevice.CreateProperty("Capillary_Internal_Diameter", capillaryInternalDiameterProperty_HelpText, capillaryInternalDiameterType);
                    m_capillaryInternalDiameterProperty.Writeable = true;
                    m_capillaryInternalDiameterProperty.Update(30);
                    m_capillaryInternalDiameterProperty.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);

                    string calibrationCorrectionFactorChannel1PropertyText = Properties.Resources.CalibrationCorrectionFactorChannelPropertyText_HelpText;
                    // The correction factors run from 0.1 to 10.0 and start at 1.0, which is
                    // inside that range. Each channel has its own type object and property.
                    ITypeDouble userManualCalibrationCorrectionFactorType1 = m_cmDDK.CreateDouble(0.1, 10.0, 1);
                    m_calibrationCorrectionFactorChannel1Property = m_cmDevice.CreateProperty("User_Manual_Calibration_Correction_Factor_Channel_1", calibrationCorrectionFactorChannel1PropertyText, userManualCalibrationCorrectionFactorType1);
                    m_calibrationCorrectionFactorChannel1Property.AuditLevel = AuditLevel.None;
                    m_calibrationCorrectionFactorChannel1Property.Writeable = true;
                    m_calibrationCorrectionFactorChannel1Property.Update(1.0);
                    m_calibrationCorrectionFactorChannel1Property.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);

                    // Channel 2 reuses the same help text resource as channel 1.
                    string calibrationCorrectionFactorChannel2PropertyText = Properties.Resources.CalibrationCorrectionFactorChannelPropertyText_HelpText;
                    ITypeDouble userManualCalibrationCorrectionFactorType2 = m_cmDDK.CreateDouble(0.1, 10.0, 1);
                    m_calibrationCorrectionFactorChannel2Property = m_cmDevice.CreateProperty("User_Manual_Calibration_Correction_Factor_Channel_2", calibrationCorrectionFactorChannel2PropertyText, userManualCalibrationCorrectionFactorType2);
                    m_calibrationCorrectionFactorChannel2Property.AuditLevel = AuditLevel.None;
                    m_calibrationCorrectionFactorChannel2Property.Writeable = true;
                    m_calibrationCorrectionFactorChannel2Property.Update(1.0);
                    m_calibrationCorrectionFactorChannel2Property.OnSetProperty += new SetPropertyEventHandler(Property_OnSetVirtualProperty);
                }

                // Audit Level
                InitializeProperties();

                // Create properties for cartridge and storage temperature which are of type double with multiple positions after the decimal point.
                // Note: By default set them to read-only.
                InitializeTemperatureStruct(117, 118, Properties.Resources.CartridgeTemperatureProperty_HelpText);
                // Both temperature structs are built by the same method and differ only in the two
                // numeric arguments and the help text passed.
                InitializeTemperatureStruct(119, 120, Properties.Resources.StorageTemperatureProperty_HelpText);

                // Create items for method of type double which are not supported via the XML file.
                InitializeMethodEditorItems();

                // Create commands.
                InitializeCommands();

                // Create a collection of properties from all device objects cumulatively.
                CollectProperties(m_cmDevice, ref m_propertyList);

                // Collection runs after every create step above, including InitializeProperties,
                // the temperature structs, method editor items and commands, so m_propertyList
                // holds what those added to the device. Each 2D channel then adds its own
                // properties in list order.
                foreach (Channel2D item in m_dataChannels.Channels2D)
                {
                    CollectProperties(item.Channel, ref m_propertyList);
                }

                // The 3D channel can be null after the data channels are created, and is then
                // skipped.
                if (m_dataChannels.Channel3D != null)
                {
                    CollectProperties(m_dataChannels.Channel3D, ref m_propertyList);
                }
                // The logged count is the total gathered from the device and all channels.
                Logger.Log(DebugLevel.Trace, string.Format("Collected {0} properties.", m_propertyList.Count));
            }
            catch (Exception err)
            {
                // Every exception is logged and passed on, so a device that could not be built
                // completely makes Init fail instead of running without its properties.
                Logger.LogError(DebugLevel.Trace, string.Format("{0}", err));
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }

            // Reached only when every step succeeded; the same object also stays in m_cmDevice for
            // the rest of the class.
            return m_cmDevice;
        }
    }
}
