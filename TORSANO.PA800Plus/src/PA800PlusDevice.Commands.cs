/*
 * Registers the instrument's commands with the Chromeleon device object and wires each one to its
 * handler. InitializeCommands creates the fixed commands first, then calls
 * InitializeCompositeCommand four times, and then adds detector-specific commands according to
 * DetectorType, using CreateD2LampCommand for both PDA and UV. Each composite command gets its
 * parameters from device items looked up in ItemCollection by id. The items' min, max, digits,
 * units and list entries decide each parameter's value type, and list entries are numbered upward
 * from the item's minimum. The two LIF CCF handlers act only while the communication layer is
 * connected and the run context is manual. When the device is not connected, the finally block
 * writes an error audit message instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Timers;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Extensibility;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
using Properties = TORSANO.PA800PlusResources.Properties;
using Enum = TORSANO.PA800PlusResources.Enum;

namespace TORSANO.PA800Plus
{
    internal partial class PA800PlusDevice : IDisposable
    {
        #region Methods

        /// <summary>
        /// Builds every command symbol for the device in a fixed order. Any exception from a
        /// creation step is logged with its full text and rethrown, so initialization does not
        /// continue past a failed symbol.
        /// </summary>
        private void InitializeCommands()
        {
            Logger.Log(DebugLevel.Info);

            try
            {
                // Set symbols used by CM - Static commands
                m_homeCommand = m_cmDevice.CreateCommand("Home", Properties.Resources.HomeCommand_HelpText);
                // Home, Load, Run and Abort are the static commands; each one gets its handler
                // subscribed right after it is created.
                m_homeCommand.OnCommand += HomeCommand_OnCommand;

                m_loadCommand = m_cmDevice.CreateCommand("Load", Properties.Resources.LoadCommand_HelpText);
                m_loadCommand.OnCommand += LoadCommand_OnCommand;

                m_runCommand = m_cmDevice.CreateCommand("Run", "Run a method.");
                // Run and the internal commands below set AuditLevel by casting the raw value -64
                // to the Symbols AuditLevel enum, rather than by using a named member.
                m_runCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                m_runCommand.OnCommand += RunCommand_OnCommand;

                m_abortRunCommand = m_cmDevice.CreateCommand("Abort", Properties.Resources.AbortRunCommand_HelpText);
                m_abortRunCommand.OnCommand += AbortRunCommand_OnCommand;

                // Internal commands
                m_methodEndCommand = m_cmDevice.CreateCommand("End", Properties.Resources.MethodEndCommand_HelpText);
                // CustomData stores the device item id for this command; End and
                // StopDataCollection get no OnCommand handler in this method.
                m_methodEndCommand.CustomData = Constants.MethodEndItemId;
                m_methodEndCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);

                m_dataStopCommand = m_cmDevice.CreateCommand("StopDataCollection", Properties.Resources.DataStopCommand_HelpText);
                m_dataStopCommand.CustomData = Constants.StopDataCollectionItemId;
                m_dataStopCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);

                // Vial Positioning Command
                m_executeVialPositioningCommand = m_cmDevice.CreateCommand("ExecuteVialPositioning", Properties.Resources.ExecuteVialPositioningCommand_HelpText);
                // Vial positioning is both tagged with its item id and given a handler, unlike the
                // internal commands above it.
                m_executeVialPositioningCommand.CustomData = Constants.ExecuteVialPositioningItemId;
                m_executeVialPositioningCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                m_executeVialPositioningCommand.OnCommand += ExecuteVialPositioningCommand_OnCommand;

                // The symbol name comes from nameof, so it is exactly the enum member name
                // "SetChannelParams"; no handler is attached here.
                m_setChannelParamsCommand = m_cmDevice.CreateCommand(nameof(CommandType.SetChannelParams), "Commits changes of channel parameters.");
                m_setChannelParamsCommand.CustomData = Constants.SetChannelParamsItemId;
                m_setChannelParamsCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);

                m_autoZeroCommand = m_cmDevice.CreateCommand("AutoZero", Properties.Resources.AutoZeroCommand_HelpText);
                m_autoZeroCommand.CustomData = Constants.AutoZeroItemId;
                m_autoZeroCommand.OnCommand += AutoZeroCommand_OnCommand;
                // AutoZero is the only command in this method that sets ImmediateNotReady to true.
                m_autoZeroCommand.ImmediateNotReady = true;

                // Composite Commands
                InitializeCompositeCommand(CompositeCommand.Separate);
                // The composite commands are built one at a time. An exception in any of them
                // propagates out of the try block, and the commands after it are not created.
                InitializeCompositeCommand(CompositeCommand.Rinse);
                InitializeCompositeCommand(CompositeCommand.Inject);
                InitializeCompositeCommand(CompositeCommand.Pause);

                // Detector specific symbols
                switch (DetectorType)
                {
                    // PDA gets a calibration command plus the D2 lamp command. UV gets only the
                    // lamp command. MS, None and Unknown add nothing, and any other enum value
                    // throws.
                    case DetectorType.PDA:
                        m_calibratePDACommand = m_cmDevice.CreateCommand("Calibrate_PDA", Properties.Resources.CalibratePDACommand_HelpText);
                        m_calibratePDACommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                        m_calibratePDACommand.CustomData = Constants.CalibratePDAItemId;
                        m_calibratePDACommand.OnCommand += CalibratePDACommand_OnCommand;

                        CreateD2LampCommand();
                        break;
                    case DetectorType.UV:
                        CreateD2LampCommand();
                        break;
                    case DetectorType.LIF:
                        // Show calibration controls
                        m_startLIFCalibrationCommand = m_cmDevice.CreateCommand("Start_LIF_Calibration", Properties.Resources.StartLIFCalibrationCommand_HelpText);
                        m_startLIFCalibrationCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                        m_startLIFCalibrationCommand.OnCommand += StartLIFCalibrationCommand_OnCommand;

                        m_stopLIFCalibrationCommand = m_cmDevice.CreateCommand("Stop_LIF_Calibration", Properties.Resources.StopLIFCalibrationCommand_HelpText);
                        m_stopLIFCalibrationCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                        m_stopLIFCalibrationCommand.OnCommand += StopLIFCalibrationCommand_OnCommand;

                        m_acceptCCFValueCommand = m_cmDevice.CreateCommand("Accept_LIF_CCF_Value", Properties.Resources.AcceptCCFValueCommand_HelpText);
                        m_acceptCCFValueCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                        // Accept
                        var acceptValue = m_cmDDK.CreateInt(0, 1);
                        // The Accept parameter is an integer limited to 0..1, with named values so
                        // the user picks No (0) or Yes (1) instead of typing a number.
                        acceptValue.AddNamedValue(Properties.Resources.No, 0); // 0 means "No", do not accept new CCF
                        acceptValue.AddNamedValue(Properties.Resources.Yes, 1); // 1 means "Yes", do accept new CCF
                        m_acceptCCFValueCommand.AddParameter("Accept", Properties.Resources.AcceptCCF_HelpText, acceptValue);
                        m_acceptCCFValueCommand.OnCommand += AcceptCCFValueCommand_OnCommand;

                        m_setCCFValueCommand = m_cmDevice.CreateCommand("Set_LIF_CCF_Value", Properties.Resources.SetCCFValueCommand_HelpText);
                        m_setCCFValueCommand.AuditLevel = (global::Mivotor.Chromeleon.Symbols.AuditLevel)(-64);
                        // Channel
                        var channelValue = m_cmDDK.CreateInt(1, 2);
                        channelValue.AddNamedValue(Properties.Resources.Channel_1, 1);
                        channelValue.AddNamedValue(Properties.Resources.Channel_2, 2);
                        m_setCCFValueCommand.AddParameter("Channel", Properties.Resources.SetCCF_HelpText, channelValue);
                        m_setCCFValueCommand.OnCommand += SetCCFValueCommand_OnCommand;
                        break;
                    case DetectorType.MS:
                    case DetectorType.None:
                    case DetectorType.Unknown:
                        break;
                    default:
                        // Reached only for a DetectorType value not listed above, which aborts
                        // initialization through the catch below.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception e)
            {
                // Logs the exception text and rethrows it, so the caller still sees the original
                // exception.
                Logger.LogError(DebugLevel.Info, $"{e}");
                throw;
            }
        }
        private void ExecuteVialPositioningCommand_OnCommand(CommandEventArgs args)
        {
            // Delegates to ExecuteVialPositioning and passes this handler's own name as the string
            // argument.
            ExecuteVialPositioning(nameof(ExecuteVialPositioningCommand_OnCommand));
        }

        /// <summary>
        /// Builds the D2 lamp command from the device item with SetD2LampItemId. The item's integer
        /// range becomes the value type, and each list entry is given consecutive values starting
        /// at the item's minimum; for example, min 0 with entries [Off, On] gives Off=0 and On=1.
        /// </summary>
        private void CreateD2LampCommand()
        {
            Logger.LogInfo(DebugLevel.Info, string.Empty);

            try
            {
                // find item in collection that stores StateLamp control
                var lampItem = ItemCollection.Find(it => it.ID == Constants.SetD2LampItemId);

                // MinValue and MaxValue are strings on the item; Convert.ToInt32 throws
                // FormatException when they are not numeric, and that is logged and rethrown
                // below.
                var min = Convert.ToInt32(lampItem.MinValue);
                var max = Convert.ToInt32(lampItem.MaxValue);

                var valueList = m_cmDDK.CreateInt(min, max);

                foreach (ListItem item in lampItem.List)
                {
                    // Each list entry's text is passed through Util.ChromeleonizedString before it
                    // is used as a named value.
                    var name = Util.ChromeleonizedString(item.Value);

                    // Add this value to the position value list
                    valueList.AddNamedValue(name, min++);
                }

                // Now create the command
                m_setD2LampCommand = m_cmDevice.CreateCommand(Util.ChromeleonizedString(lampItem.Name), lampItem.Description);

                // The item id is stored on the command's CustomData.
                m_setD2LampCommand.CustomData = lampItem.ID;

                // The returned parameter is kept in a field, along with the command itself.
                m_setD2LampCommandParameter = m_setD2LampCommand.AddParameter("State", lampItem.Description, valueList);

                m_setD2LampCommand.OnCommand += SetD2LampCommand_OnCommand;
            }
            catch (Exception e)
            {
                // Logs and rethrows, so a lamp item that cannot be built stops InitializeCommands
                // through its own catch.
                Logger.LogError(DebugLevel.Info, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Tells the device whether to accept a new calibration correction factor: an Accept value
        /// of 1 passes true to ManageCCFValue, and 0 passes false.
        /// </summary>
        private void AcceptCCFValueCommand_OnCommand(CommandEventArgs args)
        {
            var auditMessage = string.Empty;
            // Starts at Constants.RunAuditLevel and changes only when an error message is
            // prepared.
            var auditLevel = Constants.RunAuditLevel;

            try
            {
                // Nothing is sent to the device unless the communication layer reports a
                // connection.
                if (m_communicationLayer.IsConnected)
                {
                    // Only manual invocations are acted on. With a null or non-manual run context
                    // the handler returns silently, with no audit message.
                    if (args.RunContext != null && args.RunContext.IsManual)
                    {
                        // No params has to be handled, this command will be executed whenever it is clicked.
                        // It may change the settings permanently, that also depend on system/solvent/separation kind parameters, therefore do not exclude it
                        if (args.Command.Children.ToArray().Any() && args.Command.FindParameter("Accept") != null)
                        {
                            var acceptParameterValue = (IIntParameterValue)args.ParameterValue(args.Command.FindParameter("Accept"));
                            // A value that is unset or has no integer leaves the device untouched.
                            if (acceptParameterValue != null && acceptParameterValue.Value.HasValue)
                            {
                                // Only the exact value 1 counts as accepting; any other integer in
                                // range is treated as declining.
                                var accept = acceptParameterValue.Value.Value == 1;
                                Logger.Log(DebugLevel.Info, $"Name={args.Command.Name} - accepted: {accept}");
                                m_communicationLayer.ManageCCFValue(accept);
                            }
                        }
                    }
                }
                else if (!m_communicationLayer.IsConnected)
                {
                    // The command name is formatted into the not-connected message, and the level
                    // becomes Error so the finally block reports it.
                    auditMessage = string.Format(Properties.Resources.AuditMessage_Unable_to_Execute_Command_when_not_Connected, args.Command.Name);

                    auditLevel = AuditLevel.Error;
                }
                else
                {
                    auditMessage = string.Format(Properties.Resources.AuditMessage_Cannot_Execute_Command_when_in_this_State, args.Command.Name, DeviceState);

                    auditLevel = AuditLevel.Error;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Info, $"{e}");
                throw;
            }
            finally
            {
                // The audit is written only when a message was prepared, so successful or skipped
                // calls leave no audit entry.
                if (!string.IsNullOrEmpty(auditMessage))
                {
                    m_cmDevice.AuditMessage(auditLevel, auditMessage);

                    // Default-level messages also go to the info log, and Error-level messages go
                    // to the warning log; other levels are audited but not logged.
                    if (auditLevel == AuditLevel.Default)
                    {
                        Logger.LogInfo(DebugLevel.Info, auditMessage);
                    }
                    else if (auditLevel == AuditLevel.Error)
                    {
                        Logger.LogWarning(DebugLevel.Info, auditMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the locally held CCF value for the chosen channel to the device with SetItem,
        /// using the channel's own item id.
        /// </summary>
        private void SetCCFValueCommand_OnCommand(CommandEventArgs args)
        {
            var auditMessage = string.Empty;
            var auditLevel = Constants.RunAuditLevel;

            try
            {
                if (m_communicationLayer.IsConnected)
                {
                    // As with Accept, only a manual run context leads to any device write.
                    if (args.RunContext != null && args.RunContext.IsManual)
                    {
                        // No params has to be handled, this command will be executed whenever it is clicked.
                        // It may change the settings permanently, that also depend on system/solvent/separation kind parameters, therefore do not exclude it
                        if (args.Command.Children.ToArray().Any() && args.Command.FindParameter("Channel") != null)
                        {
                            var channelParameterValue = (IIntParameterValue)args.ParameterValue(args.Command.FindParameter("Channel"));
                            if (channelParameterValue != null && channelParameterValue.Value.HasValue)
                            {
                                // The value is limited to 1..2 by the parameter type, and each
                                // channel is checked separately below.
                                var channel = channelParameterValue.Value.Value;
                                Logger.Log(DebugLevel.Info, $"Name={args.Command.Name} - Channel: {channel}");
                                // Manage CCF Value Command
                                if (channel == 1)
                                {
                                    // If the channel 1 property has no value, nothing is written
                                    // and no audit message is produced.
                                    if (m_calibrationCorrectionFactorChannel1Property.Value.HasValue)
                                    {
                                        m_communicationLayer.SetItem(Constants.LIFChannel1CCFItemId, m_calibrationCorrectionFactorChannel1Property.Value.Value);
                                    }
                                }
                                // Channel 2 mirrors channel 1, using its own property and item id.
                                if (channel == 2)
                                {
                                    if (m_calibrationCorrectionFactorChannel2Property.Value.HasValue)
                                    {
                                        m_communicationLayer.SetItem(Constants.LIFChannel2CCFItemId, m_calibrationCorrectionFactorChannel2Property.Value.Value);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // When the device is disconnected, this is the only path that produces an
                    // audit message in this handler.
                    auditMessage = string.Format(Properties.Resources.AuditMessage_Unable_to_Execute_Command_when_not_Connected, args.Command.Name);

                    auditLevel = AuditLevel.Error;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Info, $"{e}");
                throw;
            }
            finally
            {
                if (!string.IsNullOrEmpty(auditMessage))
                {
                    // Audits and logs the prepared message in the same way as
                    // AcceptCCFValueCommand_OnCommand.
                    m_cmDevice.AuditMessage(auditLevel, auditMessage);

                    if (auditLevel == AuditLevel.Default)
                    {
                        Logger.LogInfo(DebugLevel.Info, auditMessage);
                    }
                    else if (auditLevel == AuditLevel.Error)
                    {
                        Logger.LogWarning(DebugLevel.Info, auditMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one composite command. Its fixed position parameters are added first, and then
        /// one parameter for each supported item in the command's item-id list, in list order. The
        /// OnCommand handler is attached only after every parameter has been added without an
        /// exception.
        /// </summary>
        private void InitializeCompositeCommand(CompositeCommand compositeCommandId)
        {
            Logger.Log(DebugLevel.Info);

            // These three locals sit outside the try block so the catch handlers can log which
            // item and named value were being processed when a failure happened.
            var itemName = string.Empty;
            var tempNamedValueString = string.Empty;
            var item = new Item();

            try
            {
                #region Prepare Composite Command

                List<long> itemCollection;
                ICommand compositeCommand;

                // Each case chooses the item-id list from Constants and either creates a new
                // command or reuses an existing one.
                switch (compositeCommandId)
                {
                    case CompositeCommand.Separate:
                        {
                            var name = "Separate";
                            var helpText = "Execute a Separation using the specified type.";
                            itemCollection = Constants.SeparateItemCollection;
                            compositeCommand = m_cmDevice.CreateCommand(name, helpText);
                            // Separate's inlet and outlet position parameters take their value
                            // types from Util.CreatePositionType, built for each side's sample
                            // tray type.
                            compositeCommand.AddParameter("Inlet_Position", Properties.Resources.SeparateInletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Inlet, m_inletSampleTrayType));
                            compositeCommand.AddParameter("Outlet_Position", Properties.Resources.SeparateOutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType));
                            break;
                        }
                    case CompositeCommand.Rinse:
                        {
                            var name = "Rinse";
                            var helpText = "Execute a Rinse using the specified type.";
                            itemCollection = Constants.RinseItemCollection;
                            compositeCommand = m_cmDevice.CreateCommand(name, helpText);
                            compositeCommand.AddParameter("Inlet_Position", Properties.Resources.InletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Inlet, m_inletSampleTrayType));
                            compositeCommand.AddParameter("Outlet_Position", Properties.Resources.OutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType));
                            break;
                        }
                    case CompositeCommand.Inject:
                        {
                            // Inject does not create a command; it extends the injection handler's
                            // InjectCommand and adds only an outlet position, with no inlet.
                            itemCollection = Constants.InjectionItemCollection;

                            // Set meaning full values to command
                            m_injectionHandler.VolumeProperty.Update(new double?(1));
                            m_injectionHandler.VolumeProperty.Writeable = false;

                            compositeCommand = m_injectionHandler.InjectCommand;
                            compositeCommand.AddParameter("Outlet_Position", Properties.Resources.InjectOutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType));
                            break;
                        }
                    case CompositeCommand.Pause:
                        {
                            // The Pause case registers its command under the symbol name "Wait".
                            var name = "Wait";
                            var helpText = Properties.Resources.WaitCommand_HelpText;
                            itemCollection = Constants.WaitItemCollection;
                            compositeCommand = m_cmDevice.CreateCommand(name, helpText);
                            compositeCommand.AddParameter("Inlet_Position", Properties.Resources.InletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Inlet, m_inletSampleTrayType));
                            compositeCommand.AddParameter("Outlet_Position", Properties.Resources.OutletPosition_HelpText, Util.CreatePositionType(m_cmDDK, Side.Outlet, m_outletSampleTrayType));
                            break;
                        }
                    default:
                        // Any other enum value throws. It is an ArgumentException, so the first
                        // catch logs it together with the still-empty item context.
                        throw new ArgumentOutOfRangeException(nameof(compositeCommandId), compositeCommandId, null);
                }
                // The composite id enum value, cast to long, is stored as the command's
                // CustomData.
                compositeCommand.CustomData = (long)compositeCommandId;

                #endregion Prepare Composite Command

                // Each id is looked up in ItemCollection, and item and itemName are refreshed so a
                // failure logs the current item.
                foreach (var itemId in itemCollection)
                {
                    // Find item in collection
                    var itemCandidate = ItemCollection.Find(it => it.ID == itemId);

                    item = itemCandidate;

                    var name = Util.ChromeleonizedString(itemCandidate.Name);

                    itemName = name;

                    // Resolves the effective type. A LIST item that has entries and a Return other
                    // than NONE becomes LISTITEM; a LIST with no entries or a NONE Return takes
                    // its Return type; every other item keeps its DataType. For example, a LIST
                    // with no entries and Return FLOAT becomes a FLOAT parameter.
                    var dataType = itemCandidate.DataType == DataType.LIST
                                            ? itemCandidate.List.Count > 0 && itemCandidate.Return != DataType.NONE
                                                ? DataType.LISTITEM
                                                : itemCandidate.Return
                                            : itemCandidate.DataType;

                    switch (dataType)
                    {
                        // NONE, BOOLEAN, LIST and INTARRAY items are logged and skipped with
                        // continue, so they add no parameter to the command.
                        case DataType.NONE:
                            {
                                Logger.Log(DebugLevel.Info, $"Skipped ItemID={itemCandidate.ID}, Name={Util.GetItemName(itemCandidate.ID)} because it has data type={dataType}");
                                continue;
                            }
                        case DataType.BOOLEAN:
                            {
                                Logger.Log(DebugLevel.Info, $"Skipped ItemID={itemCandidate.ID}, Name={Util.GetItemName(itemCandidate.ID)} because it has data type={dataType}");
                                continue;
                            }
                        case DataType.INTEGER:
                            {
                                // An empty min or max string widens that side to the full int
                                // range; a non-numeric string throws FormatException.
                                var miv = string.IsNullOrEmpty(itemCandidate.MinValue) ? int.MinValue : Convert.ToInt32(itemCandidate.MinValue);
                                var mav = string.IsNullOrEmpty(itemCandidate.MaxValue) ? int.MaxValue : Convert.ToInt32(itemCandidate.MaxValue);

                                var valueType = m_cmDDK.CreateInt(miv, mav);
                                valueType.Unit = itemCandidate.Units;
                                // The parameter's CustomData holds the item id, and the same is
                                // done for every parameter added in this loop.
                                compositeCommand.AddParameter(name, itemCandidate.Description, valueType).CustomData = itemCandidate.ID;
                                break;
                            }
                        case DataType.FLOAT:
                            {
                                // Bounds are parsed with the invariant culture, so '.' is always
                                // the decimal separator. Empty bounds fall back to the full double
                                // range, and empty Digits gives 0 decimal places.
                                var mid = string.IsNullOrEmpty(itemCandidate.MinValue) ? double.MinValue : Convert.ToDouble(itemCandidate.MinValue, CultureInfo.InvariantCulture);
                                var mad = string.IsNullOrEmpty(itemCandidate.MaxValue) ? double.MaxValue : Convert.ToDouble(itemCandidate.MaxValue, CultureInfo.InvariantCulture);
                                var digits = string.IsNullOrEmpty(itemCandidate.Digits) ? 0 : Convert.ToInt32(itemCandidate.Digits);

                                var valueType = m_cmDDK.CreateDouble(mid, mad, digits);

                                string description = string.Empty;

                                // check if item refers to a pressure value
                                if (itemCandidate.ConventionType == ConventionType.PRESSURE)
                                {
                                    // use the pressure unit reported by the instrument
                                    valueType.Unit = Enum.GetEnumDescription(PressureUnit);

                                    // update the description by replacing the "PSI" string with the appropriate unit
                                    description = itemCandidate.Description.Replace(Enum.GetEnumDescription(PressureUnit.PSI), Enum.GetEnumDescription(PressureUnit));

                                    // value boundaries must be converted from PSI (PA800 Plus default), according to the reported pressure unit
                                    valueType.Minimum = Util.ConvertPSIToCurrentPressureUnit(valueType.Minimum.Value, PressureUnit);
                                    // Minimum and Maximum are read back from valueType after
                                    // CreateDouble, so the conversion starts from the parsed PSI
                                    // bounds.
                                    valueType.Maximum = Util.ConvertPSIToCurrentPressureUnit(valueType.Maximum.Value, PressureUnit);

                                    // add Off keyword to accept 0 as valid value
                                    valueType.AddNamedValue(Properties.Resources.Off, 0);
                                }
                                else
                                {
                                    // Non-pressure float items use the item's own units and
                                    // description unchanged.
                                    valueType.Unit = itemCandidate.Units;
                                    description = itemCandidate.Description;
                                }

                                // add parameter
                                compositeCommand.AddParameter(name, description, valueType).CustomData = itemCandidate.ID;
                                break;
                            }
                        case DataType.STRING:
                            {
                                // String items become string parameters created with
                                // CreateString(30), and the item's min and max are not used.
                                var valueType = m_cmDDK.CreateString(30);
                                compositeCommand.AddParameter(name, itemCandidate.Description, valueType).CustomData = itemCandidate.ID;
                                break;
                            }
                        case DataType.LIST:
                            {
                                Logger.Log(DebugLevel.Info, $"Skipped ItemID={itemCandidate.ID}, Name={Util.GetItemName(itemCandidate.ID)} because it has data type={dataType}");
                                continue;
                            }
                        case DataType.INTARRAY:
                            {
                                Logger.Log(DebugLevel.Info, $"Skipped ItemID={itemCandidate.ID}, Name={Util.GetItemName(itemCandidate.ID)} because it has data type={dataType}");
                                continue;
                            }
                        case DataType.LISTITEM:
                            {
                                // Unlike INTEGER, there is no fallback for empty bounds here; an
                                // empty string throws FormatException, which the FormatException
                                // catch logs with the raw MinValue and MaxValue.
                                var miv = Convert.ToInt32(itemCandidate.MinValue);
                                var mav = Convert.ToInt32(itemCandidate.MaxValue);

                                var valueType = m_cmDDK.CreateInt(miv, mav);
                                valueType.Unit = itemCandidate.Units;
                                foreach (ListItem listItem in itemCandidate.List)
                                {
                                    var namedValueString = Util.ChromeleonizedString(listItem.Value);

                                    // Keeps the converted entry name so that, if AddNamedValue
                                    // throws an ArgumentException, the log shows which named value
                                    // failed.
                                    tempNamedValueString = namedValueString;

                                    // Entries are numbered upward from MinValue; for example,
                                    // MinValue "1" with entries A, B and C gives A=1, B=2 and C=3.
                                    var namedValue = miv++;

                                    valueType.AddNamedValue(namedValueString, namedValue);
                                }
                                compositeCommand.AddParameter(name, itemCandidate.Description, valueType).CustomData = itemCandidate.ID;
                                break;
                            }
                        default:
                            // A data type not handled above throws ArgumentOutOfRangeException,
                            // which is caught as an ArgumentException and logged with the current
                            // item.
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // Subscribed last, so a command whose parameter building threw never receives this
                // handler.
                compositeCommand.OnCommand += CompositeCommand_OnCommand;
            }
            catch (ArgumentException e)
            {
                // Also catches ArgumentOutOfRangeException. It logs the last item id, its
                // converted name and the last named value string before rethrowing.
                Logger.LogError(DebugLevel.Info, $"ID={item.ID}, Name={itemName}, tempNamedValueString={tempNamedValueString}, exception={e}");
                throw;
            }
            catch (FormatException e)
            {
                // Conversion failures log the raw bound strings of the item that was being
                // processed.
                Logger.LogError(DebugLevel.Info, $"ID={item.ID}, MinValue={item.MinValue}, MaxValue={item.MaxValue}, exception={e}");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged as text and rethrown, so InitializeCommands also
                // logs it and rethrows.
                Logger.LogError(DebugLevel.Info, $"{e}");
                throw;
            }
        }

        #endregion Methods
    }
}
