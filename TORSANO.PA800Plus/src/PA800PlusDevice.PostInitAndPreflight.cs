/*
 * Handles device work after initialization and the data system's run events. ApplyPostInitSettings
 * pushes detector-specific settings, and property values whose CustomData is 1000 or more, to the
 * hardware through m_communicationLayer.SetItem. It throws on the first write that SetItem reports
 * as failed. The auto zero and PDA calibration command handlers act only while connected and
 * report failures through the audit trail. Sequence start stores SequencePreflight, and an abort
 * broadcast clears it before issuing the abort command. Several methods log any exception in full
 * and rethrow it with its stack intact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
using Enums = TORSANO.PA800PlusResources.Enums;
using Properties = TORSANO.PA800PlusResources.Properties;

namespace TORSANO.PA800Plus
{
    partial class PA800PlusDevice : IDisposable
    {
        /// <summary> 
        /// Called after the device is fully initialized. 
        /// </summary>
        void ApplyPostInitSettings()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            try
            {
                // Update the Tray Description
                m_trayDescriptionProperty.Update(GenerateTrayDescription());
                // Only the branch for the current DetectorType runs. Because each failed SetItem
                // throws, settings after a failed write are not sent.
                if (DetectorType == Enums.DetectorType.UV)
                {
                    // Get Filter Positions
                    List<int> list = ConfigurationParser.GetUVFilters();
                    // The first seven entries of the UV filter list go to items 98 through 104 in
                    // order. A list with fewer than seven entries throws
                    // ArgumentOutOfRangeException, which the catch logs and rethrows.
                    if (!m_communicationLayer.SetItem(98, list[0].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition2ItemId) failed.");
                    }

                    if (!m_communicationLayer.SetItem(99, list[1].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition3ItemId) failed.");
                    }

                    if (!m_communicationLayer.SetItem(100, list[2].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition4ItemId) failed.");
                    }

                    if (!m_communicationLayer.SetItem(101, list[3].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition5ItemId) failed.");
                    }

                    if (!m_communicationLayer.SetItem(102, list[4].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition6ItemId) failed.");
                    }

                    if (!m_communicationLayer.SetItem(103, list[5].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition7ItemId) failed.");
                    }

                    if (!m_communicationLayer.SetItem(104, list[6].ToString()))
                    {
                        throw new Exception("SetItem(FilterPosition8ItemId) failed.");
                    }
                }
                else if (DetectorType == Enums.DetectorType.LIF)
                {
                    //Get Manual CCF
                    if (m_calibrationCorrectionFactorChannel1Property != null)
                    {
                        // float.Parse uses InvariantCulture, so a reply written with '.' as
                        // decimal separator reads the same on any locale; a FormatException
                        // is rethrown by the catch below.
                        float ccf1 = float.Parse(m_communicationLayer.GetItem(255).ToString(), CultureInfo.InvariantCulture);
                        float ccf2 = float.Parse(m_communicationLayer.GetItem(256).ToString(), CultureInfo.InvariantCulture);
                        Logger.Log(DebugLevel.Debug, string.Format("Intialize Manual CCF1={0},Manual CCF2={1}", ccf1, ccf2));

                        // The values read from items 255 and 256 are pushed into the two
                        // calibration factor properties, so the data system shows what the
                        // hardware holds.
                        m_calibrationCorrectionFactorChannel1Property.Update(ccf1);
                        m_calibrationCorrectionFactorChannel2Property.Update(ccf2);
                    }
                }
                else if (DetectorType == Enums.DetectorType.PDA)
                {
                    // PDA detectors always get item 131 set to the text "2", written with the
                    // default ToString of the integer.
                    if (!m_communicationLayer.SetItem(131, 2.ToString()))
                    {
                        throw new Exception("SetItem(ScanIntervalItemId) failed.");
                    }
                }
                //Iterate through the properties having a CustomData & Not default i.e. ItemId >= 1000
                foreach (IProperty prop in m_propertyList
                                .FindAll(prop => prop.CustomData != null)
                                .FindAll(prop => (long)prop.CustomData >= 1000))
                {
                    //get ItemId from the CustomData of the property
                    var itemId = Convert.ToInt32(prop.CustomData);
                    // If it is a valid Item,then only process further.
                    if (ItemCollection.Exists(item => item.ID == itemId))
                    {
                        //Based on the Value type, retrieve the Property Value
                        string value = null;
                        // This point is reached only for properties whose CustomData id exists in
                        // ItemCollection; other ids are skipped without any message. Only double,
                        // int and string types produce a value. For any other ValueType, value
                        // stays null and is still passed to SetItem. A double with no value is
                        // sent as an empty string. Doubles use the invariant culture, so 1.5 is
                        // sent as "1.5" on any locale.
                        switch (prop.ValueType)
                        {
                            case ITypeDouble _:
                                value = ((IDoubleProperty)prop).Value.HasValue ? (((IDoubleProperty)prop).Value.Value.ToString(CultureInfo.InvariantCulture)) : (string.Empty);
                                break;
                            case ITypeInt _:
                                value = ((IIntProperty)prop).Value.ToString();
                                break;
                            case ITypeString _:
                                value = ((IStringProperty)prop).Value;
                                break;
                        }
                        //Set the value to the Hardware
                        if (!m_communicationLayer.SetItem(itemId, value))
                        {
                            // The message carries both the item id and the value sent, so the log
                            // shows which write the hardware rejected.
                            throw new Exception(string.Format("SetItem({0}, {1}) failed.", itemId, value));
                        }

                    }
                }


                // Log Audit message that Instrument is Initialized!
                if (m_isConnected)
                {
                    // This is audited only when m_isConnected is set; the settings above are
                    // written either way.
                    m_cmDevice.AuditMessage(AuditLevel.Message, Properties.Resources.AuditMessage_instrument_is_finished_initializing_and_ready_for_operation);
                }
            }
            catch (Exception x)
            {
                // Logs the full exception text. The bare throw then rethrows with the original
                // stack, so initialization still fails for the caller.
                Logger.LogError(DebugLevel.Debug, string.Format("{0}", x));
                throw;
            }
        }

        /// <summary>
        /// Runs an auto zero only for a manual run while connected and Idle. The &amp;&amp; order
        /// means AutoZero() is never called for a null or non-manual RunContext. When connected but
        /// not Idle, nothing is sent and nothing is reported.
        /// </summary>
        void AutoZeroCommand_OnCommand(CommandEventArgs args)
        {
            Logger.Log(DebugLevel.Debug, "Name=" + args.Command.Name);

            string message = string.Empty;
            AuditLevel auditLevel = AuditLevel.Message;
            try
            {
                if (m_communicationLayer.IsConnected && DeviceState == Enums.DeviceState.Idle)
                {
                    if (args.RunContext != null && args.RunContext.IsManual && !m_communicationLayer.AutoZero())
                    {
                        message = string.Format(Properties.Resources.AuditMessage_Failed_to_Execute_Command, args.Command.Name);
                        auditLevel = AuditLevel.Error;
                    }
                }
                else if (!m_communicationLayer.IsConnected)
                {
                    message = string.Format(Properties.Resources.AuditMessage_Unable_to_Execute_Command_when_not_Connected, args.Command.Name);
                    auditLevel = AuditLevel.Warning;
                }

                // An empty message means success or a silent skip. Otherwise the text goes to the
                // audit trail and to the log at the matching severity.
                if (!String.IsNullOrEmpty(message))
                {
                    m_cmDevice.AuditMessage(auditLevel, message);
                    switch (auditLevel)
                    {
                        case AuditLevel.Message:
                            Logger.LogInfo(DebugLevel.Debug, message);
                            break;
                        case AuditLevel.Warning:
                            Logger.LogWarning(DebugLevel.Debug, message);
                            break;
                        case AuditLevel.Error:
                            Logger.LogError(DebugLevel.Debug, message);
                            break;
                    }
                }

            }
            catch (Exception x)
            {
                Logger.LogError(DebugLevel.Debug, string.Format("{0}", x));
                throw;
            }
        }


        /// <summary>
        /// Sends direct command 172 only when connected and the RunContext is manual. With a null
        /// or non-manual context it does nothing and reports nothing.
        /// </summary>
        void CalibratePDACommand_OnCommand(CommandEventArgs args)
        {
            Logger.Log(DebugLevel.Debug, "Name=" + args.Command.Name);

            try
            {
                // If connected, issue commnd to the serial device.
                if (m_communicationLayer.IsConnected)
                {
                    if (args.RunContext != null)
                    {
                        if (args.RunContext.IsManual)
                        {
                            if (!m_communicationLayer.SendDirectCommand(172))
                            {
                                // A failed send is reported at Error level but does not throw, so
                                // the command itself completes.
                                string auditMsg = "Failed to perform PDA calibration.";
                                Logger.LogError(DebugLevel.Debug, auditMsg);

                                m_cmDevice.AuditMessage(AuditLevel.Error, auditMsg);
                            }

                        }
                    }
                }
                // If not connected, display a Warning message.
                else
                {
                    string auditMsg = "Cannot execute " + args.Command.Name + " when not connected.";
                    Logger.LogWarning(DebugLevel.Debug, auditMsg);

                    m_cmDevice.AuditMessage(AuditLevel.Warning, auditMsg);
                }
            }
            catch (Exception x)
            {
                Logger.LogError(DebugLevel.Debug, string.Format("{0}", x));
                throw;
            }
        }

        /// <summary>
        /// Clean up returned strings from unexpected returns like '0.00 Idle'
        /// </summary>
        /// <param name="statusItemValue">Any strings that might contain unexpected returns</param>
        static string CleanupReturnString(string statusItemValue)
        {
            // Example: "0.00 Idle" contains "Idle", so "0.00" is removed, giving " Idle", and the
            // trim returns "Idle". A null input throws at Contains, and the catch logs it and
            // rethrows.
            var returnString = statusItemValue;
            try
            {
                if (statusItemValue.Contains("Idle"))
                {
                    // Every "0.00" is removed, not only a leading one: "10.00 Idle" becomes "1
                    // Idle". Strings without "Idle" keep their digits and are only trimmed.
                    returnString = returnString.Replace("0.00", "");
                }
                // Only space characters are trimmed; tabs and line breaks stay.
                returnString = returnString.Trim(' ');
            }
            catch (Exception x)
            {
                Logger.LogError(DebugLevel.Debug, string.Format("{0}", x));
                throw;
            }
            return returnString;
        }


        void ClearServiceMessage()
        {
            // Clear the ServiceMessage
            m_serviceMessageProperty.Update(string.Empty);
        }

        /// <summary>
        /// Only logs the inlet position and two custom injection variables; it never rejects a
        /// sample. A missing variable list, a missing variable or a wrong type each lead to a
        /// verbose warning rather than an error.
        /// </summary>
        void CmDevice_OnBatchPreflightSample(SamplePreflightEventArgs args)
        {
            // Checking Vial & Tray parameter valid
            Logger.LogInfo(DebugLevel.Debug, "Sequence.Inlet_Position=" + args.SamplePreflight.Position);
            // The ?. makes a null CustomInjectionVariables list yield null here, which falls into
            // the warning branch below.
            ICustomVariable var = args.SamplePreflight.CustomInjectionVariables?.Find(o => o.Name == "Outlet_Position");
            if (var != null && var.Type == CustomVariableType.Text)
            {
                Logger.LogInfo(DebugLevel.Debug, "Sequence.Outlet_Position=" + var.Text);
            }
            else
            {
                Logger.LogWarning(DebugLevel.Verbose, "Custom variable Outlet_Position is empty or not available");
            }

            var = args.SamplePreflight.CustomInjectionVariables?.Find(o => o.Name == "Inject_Duration");
            // Inject_Duration counts only when Number has a value and the type is Number.
            if (var != null && var.Number.HasValue && var.Type == CustomVariableType.Number)
            {
                Logger.LogInfo(DebugLevel.Debug, string.Format("durationProperty.Number={0}", var.Number));
            }
            else
            {
                Logger.LogWarning(DebugLevel.Verbose, "Custom variable Inject_Duration is empty or not available");
            }
        }

        void CmDevice_OnBroadcast(BroadcastEventArgs args)
        {
            // The RunContext branch logs the display stage name, while the SetMethodStage case
            // below stores the internal one.
            Logger.Log(DebugLevel.Debug, args.RunContext == null
                    ? string.Format("InstrumentID={0}, Broadcast={1}", args.InstrumentID, args.Broadcast)
                    : string.Format("InstrumentID={0}, Broadcast={1}, RunContext: IsExecution={2}, IsManual={3}, IsSample={4}, IsStandAlone={5}, CurrentMethodStage={6}, InstrumentMethodType={7}",
                        args.InstrumentID, args.Broadcast, args.RunContext?.IsExecution
                , args.RunContext?.IsManual, args.RunContext?.IsSample, args.RunContext?.IsStandAlone, args.RunContext?.CurrentMethodStage.DisplayStageName, args.RunContext?.InstrumentMethodType)
            );

            try
            {
                // The three abort and cancel broadcasts take the same abort path, with the
                // broadcast name as the reason. RunEnd resets the stage to "Idle". SetMethodStage
                // stores the stage only when a RunContext is present. All other broadcasts are
                // ignored.
                switch (args.Broadcast)
                {
                    case Broadcast.RunAbort:
                        AbortDuringSequence(args.Broadcast.ToString());
                        break;
                    case Broadcast.RunCancelled:
                        AbortDuringSequence(args.Broadcast.ToString());
                        break;

                    case Broadcast.WaitCancelled:
                        AbortDuringSequence(args.Broadcast.ToString());
                        break;

                    case Broadcast.RunEnd:
                        CurrentMethodStage = "Idle";
                        break;

                    case Broadcast.SetMethodStage:
                        if (args.RunContext != null)
                        {
                            CurrentMethodStage = args.RunContext.CurrentMethodStage.InternalStageName;
                        }
                        break;
                }
            }
            catch (Exception x)
            {
                Logger.LogError(DebugLevel.Debug, string.Format("{0}", x));
                throw;
            }
        }

        /// <summary>
        /// Clears SequencePreflight and calls DelayTermination(false, reason) before the abort
        /// command runs. Then it calls the abort handler directly rather than through the data
        /// system.
        /// </summary>
        void AbortDuringSequence(string reason)
        {
            Logger.LogInfo(DebugLevel.Debug, "reason=" + reason);
            try
            {
                // The command carries no run context and a retention time of zero, since it is
                // raised by the driver rather than by a run step.
                CommandEventArgs cmd = new CommandEventArgs(m_abortRunCommand, null, new RetentionTime(0));
                SequencePreflight = null;
                DelayTermination(false, reason);

                // Issue the Abort command
                AbortRunCommand_OnCommand(cmd);
            }
            catch (Exception x)
            {
                Logger.LogError(DebugLevel.Debug, string.Format("{0}", x));
                throw;
            }
        }

        /// <summary>
        /// Checks run only during a pre-execution check. The connection check returns early; every
        /// later check only reports at Abort level and returns normally without setting the result.
        /// </summary>
        void CmDevice_OnPreflightEnd(PreflightEventArgs args)
        {
            Logger.LogInfo(DebugLevel.Debug, string.Empty);

            if (args.RunContext.IsPreExecCheck)
            {
                // Have we been added to a Direct Control hardware config?
                bool connectOnActivate = false;
                // A Connect command step in the program counts as a connection, so a method that
                // connects on activation passes while currently disconnected.
                foreach (ICommandStep step in args.RunContext.ProgramSteps.OfType<ICommandStep>())
                {
                    if (step.Command.Name == "Connect")
                    {
                        connectOnActivate = true;
                    }
                }

                // Preflight check for the status / connection, and make sure we are not faulted
                if (!(m_communicationLayer.IsConnected || connectOnActivate) || m_deviceStateProperty.Value == 35)
                {
                    // Reached when the device is neither connected nor connecting through a
                    // program step, or when the device state property holds 35. Returning here
                    // skips all later checks.
                    m_cmDevice.AuditMessage(AuditLevel.Abort, Properties.Resources.AuditMessage_InstrumentNotConnected);
                    return;
                }

                Logger.LogInfo(DebugLevel.Debug, string.Format("args.RunContext.IsPreExecCheck={0}", args.RunContext.IsPreExecCheck));

                bool DetectorTypeStepExists = false;
                // Make sure the required step exists.
                foreach (IPropertyAssignmentStep step in args.RunContext.ProgramSteps.OfType<IPropertyAssignmentStep>())
                {
                    if (step.Property.Name == "Detector_Type")
                    {
                        DetectorTypeStepExists = true;
                    }
                }

                // Manual runs skip the detector type requirement; automated methods without a
                // Detector_Type assignment step are reported but still allowed to run.
                if (!args.RunContext.IsManual && !DetectorTypeStepExists)
                {
                    Logger.LogError(DebugLevel.Debug, Properties.Resources.AuditMessage_MethodLacksDetectorType);
                    m_cmDevice.AuditMessage(AuditLevel.Abort, Properties.Resources.AuditMessage_MethodLacksDetectorType);
                    // Do not set "args.Result.Successful=false" here as we do not want to absolutely prevent this method from running
                    // it is a parameter that has been missed that we are reporting.
                }


                // Make sure state is Idle
                if (!args.RunContext.IsManual && m_deviceStateProperty.Value.HasValue && m_deviceStateProperty.Value != (int)Enums.DeviceState.Idle)
                {
                    // A null device state passes this check, because HasValue is tested before the
                    // comparison with Idle.
                    Logger.LogError(DebugLevel.Debug, Properties.Resources.AuditMessage_InstrumentNotIdle);
                    m_cmDevice.AuditMessage(AuditLevel.Abort, Properties.Resources.AuditMessage_InstrumentNotIdle);
                    // Do not set "args.Result.Successful=false" here as we do not want to absolutely prevent this method from running, we want to allow setting up the system to proceed.
                }


                // Check the cartridge status
                if (!args.RunContext.IsManual && (int?)m_cartridgeLatchedProperty.Value == 0)
                {
                    // The cast makes a null latch value compare unequal to 0, so an unknown
                    // cartridge state does not raise this message.
                    Logger.LogError(DebugLevel.Debug, Properties.Resources.AuditMessage_NoCartridgePresent);
                    m_cmDevice.AuditMessage(AuditLevel.Abort, Properties.Resources.AuditMessage_NoCartridgePresent);
                    // Do not set "args.Result.Successful=false" here.
                }

                // Make sure the cover is latched:
                if ((int?)m_sampleCoverClosedProperty.Value == 0)
                {
                    // Unlike the checks above, the cover check applies to manual runs too. A null
                    // value again does not trigger it.
                    Logger.LogError(DebugLevel.Debug, Properties.Resources.AuditMessage_CoverOpen);
                    m_cmDevice.AuditMessage(AuditLevel.Abort, Properties.Resources.AuditMessage_CoverOpen);
                    // Do not set "args.Result.Successful=false" here.
                }
            }
        }

        void CmDevice_OnSequenceStart(SequencePreflightEventArgs args)
        {
            Logger.LogInfo(DebugLevel.Debug, string.Empty);

            // The stored value stays until the next sequence start or until AbortDuringSequence
            // sets it to null.
            SequencePreflight = args.SequencePreflight;
        }

        void CmDevice_OnSetTimeTable(SetTimeTableEventArgs args)
        {
            Logger.LogInfo(DebugLevel.Debug, string.Empty);

            // Only logs each entry's property name, time in minutes and value; the table is not
            // applied to the hardware here.
            for (int index = 0; index < args.TimeTable.Size; index++)
            {
                Logger.LogInfo(DebugLevel.Debug, string.Format("name={0}, Time={1}, Value={2} ",
                                                                            args.TimeTable.Entry(index).Property.Name,
                                                                            args.TimeTable.Entry(index).Time.Minutes,
                                                                            args.TimeTable.Entry(index).Value));
            }
        }
    }
}
