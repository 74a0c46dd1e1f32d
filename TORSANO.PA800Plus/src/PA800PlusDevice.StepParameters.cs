/*
 * Turns a Chromeleon command step into a dictionary of device item ids and values, and works out
 * the inlet and outlet vial positions for the instrument. GetParameterItemListFromCommand collects
 * each child symbol's value and passes the Inject, Separate, Rinse and Pause position items to
 * GetPositionParameters. For non-manual runs it then overwrites the vial items with the
 * m_sequenceVialPositions entry matched by running sample number and program step index.
 * GetPositionNamedValueIndex and GetCapillaryTotalLength read values back from m_propertyList by
 * item id. GetPropertyStepTime turns a step's retention into a float time, and
 * HomeCommand_OnCommand sends the two homing commands. Every method that catches an exception logs
 * it and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDKApi;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.Trees;
using Mivotor.XmlApi;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using PA800PlusProps = TORSANO.PA800PlusResources.Properties;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
using Enums = TORSANO.PA800PlusResources.Enums;
using Enum = System.Enum;

namespace TORSANO.PA800Plus
{
    internal partial class PA800PlusDevice : IDisposable
    {
        /// <summary>
        /// Returns a map from item id to value for one command. performPositionUpdate decides
        /// whether the injector position property is also updated from the sequence entry.
        /// programStepCounter, together with the running sample number, selects that sequence
        /// entry.
        /// </summary>
        private Dictionary<long, object> GetParameterItemListFromCommand(ICommand command, object parameter, bool performPositionUpdate, bool isManual = false, int programStepCounter = 0)
        {
            Logger.LogInfo(DebugLevel.Information, string.Format("command={0}, isManual={1}, programStepCounter={2}", command.Name, isManual, programStepCounter));

            var parameterItemList = new Dictionary<long, object>();

            try
            {
                // Starts positive. It turns negative only when item 1002 is seen with value 1
                // earlier in the same loop.
                int inletPositionSign = 1;
                // Only children that carry CustomData can map to a device item, so all others are
                // skipped.
                foreach (var child in command.Children.Where(sym =>  sym.CustomData != null))
                {
                    long? itemId;
                    object valueObject;
                    // The return value decides only whether the value goes into the dictionary.
                    // Even when it is false, the value still feeds the 1002/38 sign handling
                    // below.
                    var useCommandValue = GetDataFromCommandStep(parameter, child, out itemId, out valueObject);
                    // Children whose item id has no entry in ItemCollection are ignored
                    // completely, including for the sign handling.
                    var item = ItemCollection.Find(it => it.ID == itemId);
                    if (item != null)
                    {
                        ConvertItemDataIfNeeded(item, ref valueObject);
                        if (itemId != null)
                        {
                            switch (itemId)
                            {
                                // The sign is read when item 38 is processed, so item 1002 must be
                                // enumerated before item 38. If 38 comes first, it keeps its plain
                                // value.
                                case 1002:
                                    if ((int?)valueObject == 1)
                                    {
                                        inletPositionSign = -1;
                                    }
                                    break;
                                case 38:
                                    if (inletPositionSign == -1)
                                    {
                                        // For example, a value of 12 becomes the string "-12", so
                                        // item 38 is then stored as a string rather than a number.
                                        valueObject = string.Format("-{0}", valueObject);
                                    }
                                    break;
                            }
                        }

                        // If two children map to the same item id, the later one overwrites the
                        // earlier one.
                        if (useCommandValue && itemId != null)
                        {
                            parameterItemList[itemId.Value] = valueObject;
                        }
                    }
                }

                // The command's CustomData must hold a boxed long, which is then read as a
                // CompositeCommand.
                var compositeCommand = (Enums.CompositeCommand)(long)command.CustomData;
                if (compositeCommand == Enums.CompositeCommand.Inject
                    || compositeCommand == Enums.CompositeCommand.Separate
                    || compositeCommand == Enums.CompositeCommand.Rinse
                    || compositeCommand == Enums.CompositeCommand.Pause)
                {
                    bool isSequenceInletPosition, isSequenceOutletPosition;
                    // GetPositionParameters adds the numeric inlet and outlet entries to the same
                    // dictionary before the sequence override below can replace them.
                    GetPositionParameters(SequencePreflight?.RunningSample, ref parameterItemList, command, parameter, out isSequenceInletPosition, out isSequenceOutletPosition, isManual);
                }

                // True only when CustomData equals a defined CompositeCommand member. Any other
                // number skips the sequence override.
                var isSequenceCommand = Enum.GetName(typeof(Enums.CompositeCommand), compositeCommand) != null;
                if (!isManual && isSequenceCommand) // Exclude manual commands 
                {
                    // Instead of using sequence-preflight-data, search programStepCounter+runningSampleNumber in m_sequenceVialPositions
                    SequenceVialPosition sequencePosition;
                    // The shared position list is guarded by m_sequenceVialPositionsLock, so the
                    // search runs under that lock.
                    lock (m_sequenceVialPositionsLock)
                    {
                        sequencePosition = m_sequenceVialPositions.Find(
                            pos => pos.RunningSampleNumber == SequencePreflight.RunningSample.Number
                                   && pos.ProgramStepIndex == programStepCounter);
                    }

                    if (sequencePosition != null)
                    {
                        // A sample tray uses m_inletSampleTrayType, and any other tray uses
                        // InletBufferTrayType. The outlet choice below follows the same rule.
                        var inletBufferTrayType = sequencePosition.InletTray == Enums.InletTray.Sample
                            ? m_inletSampleTrayType
                            : InletBufferTrayType;

                        var outletBufferTrayType = sequencePosition.OutletTray == Enums.OutletTray.Sample
                            ? m_outletSampleTrayType 
                            : OutletBufferTrayType; 

                        // Convert numeric vial positions to alphanumeric positions
                        string inletVialPosition = Util.ConvertToAlphanumericPosition(sequencePosition.InletVial, inletBufferTrayType, sequencePosition.InletTray);
                        string outletVialPosition = Util.ConvertToAlphanumericPosition(sequencePosition.OutletVial, outletBufferTrayType, sequencePosition.OutletTray);
                        
                        // Audit messages are written only when SequencePreflight is set. An Inject
                        // command adds a second, resource-based message about the overruled inject
                        // position.
                        if (SequencePreflight != null)
                        {
                            string auditMessage =
                                $"Sample #{SequencePreflight.RunningSample.Number}, Command {sequencePosition.CompositeCommand} using Inlet Position {inletVialPosition} and Outlet Position {outletVialPosition}.";

                            Logger.LogInfo(DebugLevel.Information, string.Format("Command={0}, RunningSampleNumber={1}, InletVial={2}, OutletVial={3}, programStepCounter={4}", sequencePosition.CompositeCommand, SequencePreflight.RunningSample.Number, sequencePosition.InletVial, sequencePosition.OutletVial, programStepCounter));

                            m_cmDevice.AuditMessage(AuditLevel.Command, auditMessage);
                            if (sequencePosition.CompositeCommand == Enums.CompositeCommand.Inject)
                            {
                                auditMessage =
                                    string.Format(PA800PlusProps.Resources.AuditMessage_SequenceInjectPositionOverruled,
                                        SequencePreflight.RunningSample.Number, inletVialPosition);
                                m_cmDevice.AuditMessage(AuditLevel.Command, auditMessage);
                            }
                        }

                        // Only keys already in the dictionary are overwritten, so the sequence
                        // vial replaces existing values without adding new items. The pairs are
                        // 17/18 for Inject, 8/9 for Rinse, 29/30 for Separate and 220/222 for
                        // Pause, matching the ids that GetPositionParameters writes.
                        if (parameterItemList.ContainsKey(17))
                        {
                            parameterItemList[17] = sequencePosition.InletVial;
                            // The alphanumeric inlet position is looked up in the injector's named
                            // values. This lookup runs even when performPositionUpdate is false.
                            var injectorPositionNamedValue = m_injectionHandler.PositionProperty.DataType.NamedValues[inletVialPosition];
                            // Pushes the index to the injector position property, then records and
                            // logs the alphanumeric position in the calculated inject position
                            // property.
                            if (performPositionUpdate)
                            {
                                m_injectionHandler.PositionProperty.Update(injectorPositionNamedValue.Value);
                                m_calculatedInjectPositionProperty.Update(inletVialPosition);
                                m_calculatedInjectPositionProperty.LogValue();
                                Logger.LogInfo(DebugLevel.Information, string.Format("injectionHandler.PositionProperty.Update({0}), SampleNumber={1}", injectorPositionNamedValue.Value, SequencePreflight?.RunningSample.Number));
                            }
                        }

                        if (parameterItemList.ContainsKey(18))
                        {
                            parameterItemList[18] = sequencePosition.OutletVial;
                        }

                        if (parameterItemList.ContainsKey(8))
                        {
                            parameterItemList[8] = sequencePosition.InletVial;
                        }

                        if (parameterItemList.ContainsKey(9))
                        {
                            parameterItemList[9] = sequencePosition.OutletVial;
                        }

                        if (parameterItemList.ContainsKey(29))
                        {
                            parameterItemList[29] = sequencePosition.InletVial;
                        }

                        if (parameterItemList.ContainsKey(30))
                        {
                            parameterItemList[30] = sequencePosition.OutletVial;
                        }

                        if (parameterItemList.ContainsKey(220))
                        {
                            parameterItemList[220] = sequencePosition.InletVial;
                        }

                        if (parameterItemList.ContainsKey(222))
                        {
                            parameterItemList[222] = sequencePosition.OutletVial;
                        }
                    }
                    else
                    {
                        // When no entry matches, nothing is overridden and the dictionary keeps
                        // the values from the command and from GetPositionParameters.
                        Logger.LogError(DebugLevel.Information, string.Format("Unable to find sequencePositions using RunningSampleNumber={0} and ProgramStepIndex={1}. Command={2}",
                            SequencePreflight?.RunningSample.Number,
                            programStepCounter,
                            command.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown unchanged, so the caller still sees it.
                Logger.LogError(DebugLevel.Information, string.Format("{0}", ex));
                throw;
            }

            return parameterItemList;
        }

        /// <summary>
        /// Reads the capillary total length from the property whose item id is 87. Returns 0 when
        /// that property has no value.
        /// </summary>
        private double GetCapillaryTotalLength()
        {
            var totalLength = 0d;

            try
            {
                var calcProp = (IDoubleProperty)m_propertyList.Find(prop => (long)prop.CustomData == 87);
                if (calcProp.Value.HasValue)
                {
                    totalLength = calcProp.Value.Value;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Information, string.Format("{0}", ex));
                throw;
            }

            return totalLength;
        }

        /// <summary>
        /// Vial positions are num-alphanumeric.
        /// Here we convert num-alphanumeric positions to namedValueIndex, which device needs.
        /// </summary>
        private int GetPositionNamedValueIndex(IIntProperty positionProperty, long vialItemId, long trayItemId, Enums.Side side)
        {
            // Stays 0 when either the vial property or the tray property has no value.
            var namedValueIndex = 0; // positionNamedValue's Index
            try
            {
                // Both properties are found by matching their CustomData to the given item id.
                var vialProp = (IIntProperty)m_propertyList.Find(prop => (long)prop.CustomData == vialItemId);
                var trayProp = (IIntProperty)m_propertyList.Find(prop => (long)prop.CustomData == trayItemId);
                if (vialProp.Value.HasValue)
                {
                    if (trayProp.Value.HasValue)
                    {
                        string alphaNumericPosition; 
                        if (side == Side.Inlet)
                        {
                            // The tray's int value is parsed back into the enum through its string
                            // form. For example, value 1 becomes "1", and Enum.Parse returns the
                            // InletTray member with underlying value 1.
                            var inletTray =
                                (InletTray) Enum.Parse(typeof(InletTray), trayProp.Value.Value.ToString());
                            alphaNumericPosition = Util.ConvertToAlphanumericPosition(vialProp.Value.Value,
                                inletTray == InletTray.Sample ? m_inletSampleTrayType : InletBufferTrayType,
                                inletTray);
                        }
                        else
                        {
                            var outletTray = (OutletTray) Enum.Parse(typeof(OutletTray), trayProp.Value.Value.ToString());
                            alphaNumericPosition = Util.ConvertToAlphanumericPosition(vialProp.Value.Value,
                                outletTray == OutletTray.Sample ? m_outletSampleTrayType : OutletBufferTrayType,
                                outletTray);
                        }

                        // The alphanumeric name is looked up in the position property's named
                        // values, and that entry's Value is returned as the index.
                        namedValueIndex = positionProperty.DataType.NamedValues.Find(alphaNumericPosition).Value;
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(DebugLevel.Information, string.Format("{0}", ex));
                throw;
            }

            return namedValueIndex;
        }

        /// <summary>
        /// Writes numeric inlet and outlet entries into parameterItemList, using item ids chosen
        /// per composite command. The out flags become true only when an Inject took its inlet or
        /// outlet position from the sequence. Problems are raised as audit warnings only for
        /// non-manual runs and are otherwise just logged.
        /// </summary>
        private void GetPositionParameters(ISamplePreflight samplePreflight, ref Dictionary<long, object> parameterItemList, ICommand command, object parameter, out bool isSequenceInletPosition, out bool isSequenceOutletPosition, bool isManual = false)
        {
            Logger.LogInfo(DebugLevel.Information, string.Empty);

            isSequenceInletPosition = false;
            isSequenceOutletPosition = false;

            try
            {
                var compositeCommand = (Enums.CompositeCommand)(long)command.CustomData;
                // These ids stay 0 unless the switch sets them. Any other composite command leaves
                // inletPosition null and ends in the missing-parameter branch at the bottom.
                long positionParameterItemId = 0;
                long positionToUpdateItemId = 0;
                long bufferParameterItemId = 0;
                long bufferToUpdateItemId = 0;
                int injectPositionNum = 0;
                int injectArrayNum = 0;
                int injectBufferPositionNum = 0;
                string injectInletPositionFromSequence = null;
                string injectBufferPositionStr = null;
                ISymbol inletPosition = null;
                switch (compositeCommand)
                {
                    case Enums.CompositeCommand.Inject:
                        inletPosition = command.Children["Position"];
                        // Sequence inject info is read only for non-manual runs. In manual runs
                        // both sequence position strings stay null.
                        if (!isManual && GetCurrentSampleInjectInfo(samplePreflight, out injectInletPositionFromSequence, out injectBufferPositionStr, out double? injectionVolume))
                        {
                            if (injectionVolume.HasValue)
                            {
                                // A volume given in the command wins. The sequence volume fills
                                // item 21 only when the entry is missing or null.
                                if (!parameterItemList.ContainsKey(21) || parameterItemList[21] == null)
                                {
                                    object item = (double)injectionVolume.Value;
                                    // Converted by item id 21, in the same way the main loop
                                    // converts command values through their item.
                                    ConvertItemDataIfNeeded(21L, ref item);
                                    parameterItemList[21] = item;
                                }
                            }
                        }
                        positionParameterItemId = 19;
                        positionToUpdateItemId = 17;
                        bufferParameterItemId = 20;
                        bufferToUpdateItemId = 18;
                        break;

                    case Enums.CompositeCommand.Separate:
                        inletPosition = command.Children["Inlet_Position"];
                        positionParameterItemId = 31;
                        positionToUpdateItemId = 29;
                        bufferParameterItemId = 32;
                        bufferToUpdateItemId = 30;
                        break;

                    case Enums.CompositeCommand.Rinse:
                        inletPosition = command.Children["Inlet_Position"];
                        positionParameterItemId = 10;
                        positionToUpdateItemId = 8;
                        bufferParameterItemId = 11;
                        bufferToUpdateItemId = 9;
                        break;

                    case Enums.CompositeCommand.Pause:
                        inletPosition = command.Children["Inlet_Position"];
                        positionParameterItemId = 219;
                        positionToUpdateItemId = 220;
                        bufferParameterItemId = 221;
                        bufferToUpdateItemId = 222;
                        break;
                }

                if (inletPosition != null)
                {

                    object value;
                    long? itemId;
                    // The command's own parameter value is preferred. Its named value index is
                    // turned into the position name, and that name into numbers.
                    if (GetDataFromCommandStep(parameter, inletPosition, out itemId, out value))
                    {
                        // Extract Inlet
                        var stringValue =
                            ((IIntParameter)inletPosition).DataType.NamedValues.Find((int)value).Name;
                        // The first numeric output goes to injectArrayNum and the second to
                        // injectPositionNum. A failed conversion is only logged, and both stay 0.
                        if (!Util.ConvertToNumericTrayAndVial(stringValue,
                                m_inletSampleTrayType, InletBufferTrayType,
                                out injectArrayNum, out injectPositionNum, out var _))
                        {
                            string errorMsg= $"Invalid inletPositionNamedValue={stringValue} for command={compositeCommand}. inletPositionValueFromCommand={value}";
                            Logger.LogError(DebugLevel.Information, errorMsg);
                        }
                    }
                    else if (compositeCommand == Enums.CompositeCommand.Inject)
                    {
                        // Only Inject falls back to the sequence inlet position when the command
                        // gives no value.
                        if (!Util.ConvertToNumericTrayAndVial(injectInletPositionFromSequence
                                , m_inletSampleTrayType, InletBufferTrayType,
                                out injectArrayNum, out injectPositionNum, out var _))
                        {
                            string errorMsg= $"Invalid injectInletPositionFromSequence={injectInletPositionFromSequence} for command={compositeCommand}";
                            Logger.LogError(DebugLevel.Information, errorMsg);
                        }
                        else
                        {
                            isSequenceInletPosition = true;
                        }
                    }
                    else
                    {
                        string errorMsg = $"Unable to extract {inletPosition.Name}-info from Command-parameters";
                        Logger.LogError(DebugLevel.Information, errorMsg);
                    }

                    // Both numbers must be positive. A failed or missing conversion writes
                    // nothing, so any existing entries are left untouched.
                    if (injectPositionNum > 0 && injectArrayNum > 0)
                    {
                        parameterItemList[positionParameterItemId] = injectPositionNum;
                        parameterItemList[positionToUpdateItemId] = injectArrayNum;
                    }
                    else
                    {
                        string errorMsg = string.Format(PA800PlusProps.Resources.AuditMessage_Unknown_Inlet_Position, compositeCommand);
                        // For non-manual runs the problem becomes an audit warning plus an error
                        // log. For manual runs it is only a log warning. The outlet branches below
                        // follow the same pattern.
                        if (!isManual)
                        {
                            m_cmDevice.AuditMessage(AuditLevel.Warning, errorMsg);
                            Logger.LogError(DebugLevel.Information, errorMsg);
                        }
                        else
                        {
                            Logger.LogWarning(DebugLevel.Information, errorMsg);
                        }
                    }

                    // Reset because the outlet conversion reuses injectArrayNum. Without this, a
                    // failed outlet conversion could pass the inlet value on to the check at 413.
                    injectArrayNum = 0;
                    injectBufferPositionNum = 0;
                    var outletPosition = command.Children["Outlet_Position"];
                    if (outletPosition != null)
                    {
                        object outletValue;
                        if (GetDataFromCommandStep(parameter, outletPosition, out itemId, out outletValue))
                        {
                            // Extract Outlet
                            var stringValue =
                                ((IIntParameter)outletPosition).DataType.NamedValues.Find((int)outletValue).Name;
                            // The output order here is the reverse of the inlet case: the first
                            // output goes to injectBufferPositionNum and the second to
                            // injectArrayNum.
                            if (!Util.ConvertToNumericTrayAndVial(stringValue,
                                    m_outletSampleTrayType, OutletBufferTrayType,
                                    out injectBufferPositionNum, out injectArrayNum, out var _))
                            {
                                string errorMsg= $"Invalid outletPositionNamedValue={stringValue} for command={compositeCommand}. outletPositionValueFromCommand={outletValue}";
                                Logger.LogError(DebugLevel.Information, errorMsg);
                            }
                        }

                        else if (compositeCommand == Enums.CompositeCommand.Inject)
                        {
                            if (!Util.ConvertToNumericTrayAndVial(injectBufferPositionStr, m_outletSampleTrayType,
                                    OutletBufferTrayType, out injectBufferPositionNum, out injectArrayNum, out var _))
                            {
                                string errorMsg= $"Invalid injectOutletPositionFromSequence={injectBufferPositionStr} for command={compositeCommand}";
                                Logger.LogError(DebugLevel.Information, errorMsg);
                            }
                            else
                            {
                                isSequenceOutletPosition = true;
                            }
                        }
                        else
                        {
                            string errorMsg = $"Unable to extract {outletPosition.Name}-info from Command-parameters";
                            Logger.LogError(DebugLevel.Information, errorMsg);
                        }


                        if (injectArrayNum > 0 && injectBufferPositionNum > 0)
                        {
                            // As for the inlet, the second conversion output goes to the parameter
                            // id and the first to the update id. For Inject that means 20 and 18.
                            parameterItemList[bufferParameterItemId] = injectArrayNum;
                            parameterItemList[bufferToUpdateItemId] = injectBufferPositionNum;
                        }
                        else
                        {
                            string errorMsg = string.Format(PA800PlusProps.Resources.AuditMessage_Unknown_Outlet_Position, compositeCommand);
                            if (!isManual)
                            {
                                m_cmDevice.AuditMessage(AuditLevel.Warning, errorMsg);
                                Logger.LogError(DebugLevel.Information, errorMsg);
                            }
                            else
                            {
                                Logger.LogWarning(DebugLevel.Information, errorMsg);
                            }
                        }
                    }
                    else
                    {
                        // The command has no Outlet_Position child at all, so no outlet entries
                        // are written.
                        string errorMsg = string.Format(PA800PlusProps.Resources.AuditMessage_Unable_to_Find_CommandParameter_Outlet_Position, "Outlet_Position");
                        if (!isManual)
                        {
                            m_cmDevice.AuditMessage(AuditLevel.Warning, errorMsg);
                            Logger.LogError(DebugLevel.Information, errorMsg);
                        }
                        else
                        {
                            Logger.LogWarning(DebugLevel.Information, errorMsg);
                        }
                    }
                }
                else
                {
                    // The missing child is named "Position" for Inject and "Inlet_Position" for
                    // the other commands, matching the lookups in the switch.
                    var paramName = compositeCommand == Enums.CompositeCommand.Inject ? "Position" : "Inlet_Position";
                    var errorMsg = string.Format(PA800PlusProps.Resources.AuditMessage_Unable_to_Find_CommandParameter_x, paramName);
                    if (!isManual)
                    {
                        m_cmDevice.AuditMessage(AuditLevel.Warning, errorMsg);
                        Logger.LogError(DebugLevel.Information, errorMsg);
                    }
                    else
                    {
                        Logger.LogWarning(DebugLevel.Information, errorMsg);
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(DebugLevel.Information, string.Format("{0}", ex));
                throw;
            }
        }

        /// <summary>
        /// A retention of 0 minutes gives -1, and any other retention gives its minutes as a float.
        /// For example, 1.25 minutes gives 1.25f.
        /// </summary>
        private float GetPropertyStepTime(IPropertyAssignmentStep step)
        {
            Logger.LogInfo(DebugLevel.Information, string.Format("ItemId={0}, Retention={1}", step.Property.CustomData, step.Retention.Minutes));
            float time;
            if (step.Retention.Minutes == 0.0)
            {
                time = -1;
            }
            else
            {
                time = Convert.ToSingle(step.Retention.Minutes);
            }

            return time;
        }

        /// <summary>
        /// Homes the XYZ axes, but only for a manual run while the communication layer is
        /// connected.
        /// </summary>
        private void HomeCommand_OnCommand(CommandEventArgs args)
        {
            Logger.Log(DebugLevel.Information, "Name=" + args.Command.Name);
            try
            {
                if (m_communicationLayer.IsConnected)
                {
                    // When connected but the run context is null or not manual, nothing is sent
                    // and no message is written.
                    if ((args.RunContext != null) && args.RunContext.IsManual)
                    {
                        // LogicalHomeXYZ is sent only after HomeXYZ succeeds. Either failure
                        // throws, and the catch below logs the exception and rethrows it.
                        if (m_communicationLayer.SendDirectCommand((int)Enums.CommandType.HomeXYZ))
                        {
                            if (!m_communicationLayer.SendDirectCommand((int)Enums.CommandType.LogicalHomeXYZ))
                            {
                                throw new Exception("SendDirectCommand((int)CommandType.LogicalHomeXYZ) failed.");
                            }
                        }
                        else
                        {
                            throw new Exception("SendDirectCommand((int)CommandType.HomeXYZ) failed.");
                        }
                    }
                }
                else
                {
                    // When not connected, the command is only reported, as a log warning and a
                    // Condition audit, without throwing.
                    var auditMessage = "Cannot execute " + args.Command.Name + " when not connected.";
                    Logger.LogWarning(DebugLevel.Information, auditMessage);
                    m_cmDevice.AuditMessage(AuditLevel.Condition, auditMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Information, string.Format("{0}", ex));
                throw;
            }
        }

    }
}
