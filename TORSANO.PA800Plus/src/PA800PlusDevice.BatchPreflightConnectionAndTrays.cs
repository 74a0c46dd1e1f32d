/*
 * Runs the batch preflight check, connects to and disconnects from the instrument, and builds the
 * tray layouts. When a batch preflight ends, its entries are merged into m_currentSequence by
 * sample number. Each sample's program steps are then walked in number order to work out inlet and
 * outlet vials per command. Each step is checked against the tray types, injection limits and
 * detector type, with warnings and errors raised as audit messages. Valid vial pairs are written
 * to m_sequenceVialPositions, which is always touched under m_sequenceVialPositionsLock.
 */
using System;
using Mivotor.Chromeleon.Symbols;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;
using TORSANO.PA800Plus;
using TORSANO.PA800Plus.Comm;
using System.Collections;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
using Enum = System.Enum;

namespace TORSANO.PA800Plus
{
  internal partial class PA800PlusDevice : IDisposable
  {
    #region CHECKING DATA
    /// <summary>
    /// Merges the batch entries into m_currentSequence and rebuilds m_sequenceVialPositions from
    /// scratch. A bad tray returns early and leaves the list only partly rebuilt.
    /// </summary>
    private void cmDevice_OnBatchPreflightEnd(BatchPreflightEventArgs args)
    {
      Logger.LogInfo(DebugLevel.Entry, $"args.BatchPreflight.UpdatesWanted={args.BatchPreflight.UpdatesWanted}");
      try
      {

        // Holds one start vial and increment per composite command, taken from the first sample
        // after each method change. Util.GetIncrementedVial uses them to work out vials for the
        // later samples that share that method.
        List<VialIncrement> prevIncrements = new List<VialIncrement>();

        // The increments and outlet start values are declared outside the sample loop, so a
        // command without those keys keeps the value from an earlier command or sample. The inlet
        // start vial and tray are reset for each sample.
        int inletIncrement = 0;
        int outletIncrement = 0;
        int outletStartVial = 0;
        OutletTray outletStartTray = 0;
        // Counts samples since the last method change and is reset to 0 on each change, so the
        // sample that sets a new method has index 0.
        int indexOfSampleInSeq = 0;

        IProgramSteps previousProgramSteps = null;

        if (args.BatchPreflight.Entries.Count > 0)
        {
          foreach (ISamplePreflight sample in args.BatchPreflight.Entries)
          {
            // Adds or replaces the entry for this sample number, so entries sent again overwrite
            // the earlier ones.
            if (m_currentSequence.ContainsKey(sample.Number))
            {
              m_currentSequence[sample.Number] = sample;
            }
            else
            {
              m_currentSequence.Add(sample.Number, sample);
            }
          }

          // Treats the last entry as the highest-numbered sample in the batch.
          ISamplePreflight highestNumberSampleInSeq = (ISamplePreflight)args.BatchPreflight.Entries[args.BatchPreflight.Entries.Count - 1];
          int sampleIndexAfterLast = highestNumberSampleInSeq.Number;
          // Removes only numbers that run on without a gap after the last sample. If the last is 5
          // and the dictionary holds 6, 7 and 9, then 6 and 7 go and 9 stays, because the loop
          // stops at 8.
          while (m_currentSequence.ContainsKey(++sampleIndexAfterLast)) //clean up possible stale entries: remove all samples after last sample.
          {
            m_currentSequence.Remove(sampleIndexAfterLast);
          }

          lock (m_sequenceVialPositionsLock)
          {
            // Cleared under the lock because the positions list is shared with code outside this
            // handler.
            m_sequenceVialPositions.Clear();
          }
          Logger.LogInfo(DebugLevel.BatchStartEnd, "ID;Number;Position;RunContext");
          // Dictionary enumeration order is not sample order, so sorting is needed for the log and
          // for the increment logic below.
          foreach (ISamplePreflight sample in m_currentSequence.Values.OrderBy(sam => sam.Number)) //use OrderBy!   
          {
            Logger.LogInfo(DebugLevel.BatchStartEnd, $"{sample.ID};{sample.Number};{sample.Position};{sample.RunContext.GetHashCode()}");
          }

          foreach (ISamplePreflight sample in m_currentSequence.Values.OrderBy(sam => sam.Number)) //use OrderBy!
          {
            bool methodChanged = false;
            // A sample starts a new method run when it is the first sample or its program steps
            // differ from the previous sample's. Only that sample records increments, and the
            // per-method index restarts at 0.
            if (previousProgramSteps == null || Util.AreMethodsEqual(previousProgramSteps, sample.RunContext.ProgramSteps) == false)
            {
              //new method
              if (previousProgramSteps != null)
              {
                Logger.LogInfo(DebugLevel.Entry, "Method changed.");
              }

              methodChanged = true;
              previousProgramSteps = sample.RunContext.ProgramSteps;
              prevIncrements.Clear();
              indexOfSampleInSeq = 0;
            }

            Logger.LogInfo(DebugLevel.Entry, $"sample.Name={sample.Name}, sample.Position={sample.Position}, sample.Number={sample.Number}, sample.ID={sample.ID}");
            IProgramSteps methodCpk = sample.RunContext.ProgramSteps;
            int rinseCommandCounter = 0;
            int separateCommandCounter = 0;
            int waitCommandCounter = 0;
            int programStepCounter = 0;
            int injectCommandCounter = 0;
            int inletStartVial = 0;
            InletTray inletStartTray = 0;


            // A manual enumerator disposed in finally, which gives the same cleanup as foreach.
            IEnumerator enumerator = ((IEnumerable)methodCpk).GetEnumerator();
            try
            {
              while (enumerator.MoveNext())
              {
                object current = enumerator.Current;
                ICommandStep cmdStep = current as ICommandStep;
                if (cmdStep != null)
                {
                  // Only command steps whose CustomData names a CompositeCommand member are
                  // checked. CustomData is unboxed as a long and then narrowed to int.
                  if (cmdStep.Command.CustomData != null && Enum.GetName(typeof(CompositeCommand), cmdStep.Command.CustomData) != null)
                  {
                    CompositeCommand compositeCommand = (CompositeCommand)(int)(long)cmdStep.Command.CustomData;
                    bool zerovialcommand = false;
                    double pressureGradient = 0;
                    double injectionDuration = 0;
                    bool flushInjection = false;

                    // Increments the counter for this command type, so commandIndex is its
                    // zero-based occurrence in the sample's method. It also returns the item ids
                    // under which this command type keeps its vial and tray parameters.
                    int commandIndex = GetCommandIndex(compositeCommand, ref rinseCommandCounter, ref separateCommandCounter, ref waitCommandCounter, out long inletVialItemId, out long inletTrayItemId, out long outletVialItemId, out long outletTrayItemId, ref injectCommandCounter);

                    Dictionary<long, object> parametersCmd = new Dictionary<long, object>();
                    // Gathers each child symbol that has CustomData, keyed by item id. A later
                    // symbol with the same id overwrites an earlier one.
                    foreach (ISymbol symbol in from sym in cmdStep.Command.Children where sym.CustomData != null select sym)
                    {
                      if (GetDataFromCommandStep(cmdStep, symbol, out long? itemId, out object data))
                      {
                        if (itemId != null)
                        {
                          parametersCmd[itemId.Value] = data;
                        }
                      }
                    }

                    // Passes the parameter dictionary by ref and gets back flags that say whether
                    // the inlet or outlet vial is taken from the start vial rather than from the
                    // increment logic.
                    GetPositionParameters(sample, ref parametersCmd, cmdStep.Command, cmdStep, out bool inletRelativeToStart, out bool outletRelativeToStart, false);

                    if (parametersCmd.ContainsKey(21L))
                    {
                      // The value under key 21 must be a string, parsed with the invariant
                      // culture, or a boxed double. Any other boxed type makes the cast throw, and
                      // the outer catch rethrows it.
                      if (parametersCmd[21L] is string)
                      {
                        injectionDuration = Convert.ToDouble((string)parametersCmd[21L], CultureInfo.InvariantCulture);

                      }
                      else
                      {
                        injectionDuration = (double)parametersCmd[21L];
                      }
                    }

                    if (parametersCmd.ContainsKey(25L))
                    {
                      pressureGradient = (double)parametersCmd[25L];
                    }

                    if (parametersCmd.ContainsKey(23L))
                    {
                      // The flush flag is set only when the value is exactly 1. The value under
                      // key 22 sets zerovialcommand only when it is 0.
                      flushInjection = ((int)parametersCmd[23L]) == 1;
                    }

                    if (parametersCmd.ContainsKey(22L))
                    {
                      zerovialcommand = ((int)parametersCmd[22L]) == 0;
                    }

                    if (parametersCmd.ContainsKey(inletVialItemId))
                    {
                      inletStartVial = (int)parametersCmd[inletVialItemId];
                    }
                    if (parametersCmd.ContainsKey(outletVialItemId))
                    {
                      outletStartVial = (int)parametersCmd[outletVialItemId];
                    }
                    if (parametersCmd.ContainsKey(inletTrayItemId))
                    {
                      inletStartTray = (InletTray)(int)parametersCmd[inletTrayItemId];
                    }
                    if (parametersCmd.ContainsKey(outletTrayItemId))
                    {
                      outletStartTray = (OutletTray)(int)parametersCmd[outletTrayItemId];
                    }
                    // Keys 10000 and 10001 hold the inlet and outlet increments.
                    if (parametersCmd.ContainsKey(10000L))
                    {
                      inletIncrement = (int)parametersCmd[10000L];
                    }
                    if (parametersCmd.ContainsKey(10001L))
                    {
                      outletIncrement = (int)parametersCmd[10001L];
                    }

                    TrayType inletTrayType;
                    TrayType outletTrayType;

                    // Only the first sample of a method run records increments, tagged with the
                    // step index so each command in the method has its own entry.
                    if (methodChanged)
                    {
                      VialIncrement vialIncrement = new VialIncrement
                      {
                        CompositeCommand = compositeCommand,
                        ProgramStepIndex = programStepCounter,
                        InletStartVial = inletStartVial,
                        InletIncrement = inletIncrement,
                        OutletStartVial = outletStartVial,
                        OutletIncrement = outletIncrement
                      };
                      prevIncrements.Add(vialIncrement);
                      Logger.LogInfo(DebugLevel.Entry, $"Added Increment: Command={compositeCommand}#{commandIndex}, programStepCounter={programStepCounter}, InletStart={inletStartTray}.{inletStartVial}, outletStart={outletStartTray}.{outletStartVial}, Inlet_Increment={vialIncrement.InletIncrement}, Outlet_Increment={vialIncrement.OutletIncrement}");
                    }

                    // A relative-to-start vial uses the start vial as it is. Otherwise the vial is
                    // worked out from the recorded increments and the sample's place in the method
                    // run.
                    int inletVial = inletRelativeToStart ? inletStartVial : Util.GetIncrementedVial(prevIncrements, indexOfSampleInSeq, compositeCommand, Side.Inlet, programStepCounter);
                    int outletVial = outletRelativeToStart ? outletStartVial : Util.GetIncrementedVial(prevIncrements, indexOfSampleInSeq, compositeCommand, Side.Outlet, programStepCounter);

                    // An unknown tray has already raised a warning inside the helper. Returning
                    // here stops the whole preflight, including the remaining samples.
                    if (!GetInletTrayType(inletStartTray, out inletTrayType))
                    {
                      return;
                    }
                    if (!GetOutletTrayType(outletStartTray, out outletTrayType))
                    {
                      return;
                    }

                    // An out-of-range vial only raises a warning. The vial still goes on to the
                    // combination check below. commandIndex + 1 makes the message one-based.
                    if (!Util.CheckVialRange(inletVial, inletTrayType))
                    {
                      string humanReadableVialPos = Util.ConvertToAlphanumericPosition(inletVial, inletTrayType, inletStartTray);
                      m_cmDevice.AuditMessage(AuditLevel.Warning, string.Format(Resources.AuditMessage_Invalid_inlet_vial_for_sample_x_command_y, humanReadableVialPos, sample.Number, compositeCommand, (commandIndex + 1)));
                    }

                    if (!Util.CheckVialRange(outletVial, outletTrayType))
                    {
                      string humanReadableVialPos = Util.ConvertToAlphanumericPosition(outletVial, outletTrayType, outletStartTray);
                      m_cmDevice.AuditMessage(AuditLevel.Warning, string.Format(Resources.AuditMessage_Invalid_outlet_vial_for_sample_x_command_y, humanReadableVialPos, sample.Number, compositeCommand, (commandIndex + 1)));
                    }


                    // The pressure checks run only for Inject commands whose key 22 value was 0
                    // and whose pressure gradient is positive. injectCommandCounter was already
                    // incremented, so the first inject passes 1.
                    if (zerovialcommand && compositeCommand == CompositeCommand.Inject && pressureGradient > 0)
                    {
                      if (!Util.IsValidPressureDurationCombination(pressureGradient, flushInjection, PressureUnit, injectionDuration, sample.Number, injectCommandCounter, out string error))
                      {
                        m_cmDevice.AuditMessage(AuditLevel.Error, error);
                      }
                      if (!Util.IsValidInjectionDuration(injectionDuration, null, out error, flushInjection))
                      {
                        m_cmDevice.AuditMessage(AuditLevel.Error, error);
                      }
                    }

                    // Only pairs accepted by the combination check are recorded. Rejected pairs
                    // are reported and left out of the positions list.
                    if (Util.IsValidInletOutletCombination(inletVial, inletTrayType, outletVial, outletTrayType))
                    {
                      SequenceVialPosition vialPosNext = new SequenceVialPosition
                      {
                        CompositeCommand = compositeCommand,
                        InletVial = inletVial,
                        InletTray = inletStartTray,
                        OutletVial = outletVial,
                        OutletTray = outletStartTray,
                        ProgramStepIndex = programStepCounter,
                        RunningSampleNumber = sample.Number
                      };
                      lock (m_sequenceVialPositionsLock)
                      {
                        m_sequenceVialPositions.Add(vialPosNext);
                      }
                    }
                    else
                    {
                      string humanReadableInletVialPos = Util.ConvertToAlphanumericPosition(inletVial, inletTrayType, inletStartTray);
                      string humanReadableOutletVialPos = Util.ConvertToAlphanumericPosition(outletVial, outletTrayType, outletStartTray);
                      m_cmDevice.AuditMessage(AuditLevel.Warning, string.Format(Resources.AuditMessage_Invalid_inlet_outlet_combination_for_sample_x_command_y, humanReadableInletVialPos, humanReadableOutletVialPos, sample.Number, compositeCommand, (commandIndex + 1)));
                    }
                  }
                }
                else
                {
                  IPropertyAssignmentStep propertyAsmntStep = current as IPropertyAssignmentStep;
                  // Only the Detector_Type property step is checked. Its int value is compared
                  // with the DetectorType enum cast to int, and a mismatch gives a warning naming
                  // the sample.
                  if (propertyAsmntStep != null && propertyAsmntStep.Property.Name == "Detector_Type")
                  {
                    Logger.LogInfo(DebugLevel.Entry, propertyAsmntStep.Property.Name + "=" + Util.GetPropertyStringValue("0.0#####", propertyAsmntStep));
                    if (((IIntPropertyValue)propertyAsmntStep.Value).Value != ((int)DetectorType))
                    {
                      m_cmDevice.AuditMessage(AuditLevel.Warning, string.Format(Resources.AuditMessage_Method_of_sample_x_is_not_suitable_for_current_detector_type_y, sample.Number, DetectorType));
                    }
                  }
                }
                // Counts every step, including non-command steps, so ProgramStepIndex matches the
                // step's position in the method.
                programStepCounter++;
              }
            }
            finally
            {
              IDisposable disposable = enumerator as IDisposable;
              if (disposable != null)
              {
                disposable.Dispose();
              }
            }
            indexOfSampleInSeq++;
          }

          Logger.LogInfo(DebugLevel.BatchStartEnd, "RunningSampleNumber;ProgramStepIndex;CompositeCommand;InletTray;InletVial;OutletTray;OutletVial;");
          lock (m_sequenceVialPositionsLock)
          {
            foreach (SequenceVialPosition pos in m_sequenceVialPositions)
            {
              Logger.LogInfo(DebugLevel.BatchStartEnd, $"{pos.RunningSampleNumber};{pos.ProgramStepIndex};{pos.CompositeCommand};{pos.InletTray};{pos.InletVial};{pos.OutletTray};{pos.OutletVial};");

            }
          }

        }
        else
        {
          // With no entries, m_currentSequence and the positions list are left as they were.
          Logger.LogWarning(DebugLevel.Entry, $"args.BatchPreflight.Entries.Count == {args.BatchPreflight.Entries.Count}");
        }

      }
      catch (Exception e)
      {
        Logger.LogError(DebugLevel.Entry, $"{e}");
        // Rethrows after logging, so the caller still sees the original exception and stack trace.
        throw;
      }
    }

    /// <summary>
    /// Maps a composite command to its zero-based occurrence index and to the item ids of its vial
    /// and tray parameters. Only the counter for that command type is incremented. Any value other
    /// than Rinse, Inject, Separate or Pause throws ArgumentOutOfRangeException.
    /// </summary>
    private static int GetCommandIndex(CompositeCommand compositeCommand, ref int rinseCommandCounter, ref int separateCommandCounter, ref int waitCommandCounter, out long inletVialItemId, out long inletTrayItemId, out long outletVialItemId, out long outletTrayItemId, ref int injectCommandCounter)
    {
      int commandIndex;  //0-based index
      switch (compositeCommand)
      {
        case CompositeCommand.Rinse:
          commandIndex = rinseCommandCounter++;
          inletVialItemId = 8L;
          inletTrayItemId = 10L;
          outletVialItemId = 9L;
          outletTrayItemId = 11L;
          break;
        case CompositeCommand.Inject:
          commandIndex = injectCommandCounter++;
          inletTrayItemId = 19L;
          inletVialItemId = 17L;
          outletTrayItemId = 20L;
          outletVialItemId = 18L;
          break;
        case CompositeCommand.Separate:
          commandIndex = separateCommandCounter++;
          inletVialItemId = 29L;
          inletTrayItemId = 31L;
          outletVialItemId = 30L;
          outletTrayItemId = 32L;
          break;
        case CompositeCommand.Pause:
          commandIndex = waitCommandCounter++;
          inletVialItemId = 220L;
          inletTrayItemId = 219L;
          outletVialItemId = 222L;
          outletTrayItemId = 221L;
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      return commandIndex;
    }

    /// <summary>
    /// Returns false after an audit warning, with TrayType.Invalid, for any tray other than Buffer
    /// or Sample. Buffer uses the InletBufferTrayType property and Sample uses the stored inlet
    /// sample tray type.
    /// </summary>
    private bool GetInletTrayType(InletTray inletTray, out TrayType inletTrayType)
    {
      switch (inletTray)
      {
        case InletTray.Buffer:
          inletTrayType = InletBufferTrayType;
          break;
        case InletTray.Sample:
          inletTrayType = m_inletSampleTrayType;
          break;
        default:
          m_cmDevice.AuditMessage(AuditLevel.Warning, string.Format(Resources.AuditMessage_Invalid_Inlet_Tray_Type, inletTray));
          inletTrayType = TrayType.Invalid;
          return false;
      }

      return true;
    }

    /// <summary>
    /// Works the same way as the inlet version, using the outlet buffer property and the outlet
    /// sample tray field.
    /// </summary>
    private bool GetOutletTrayType(OutletTray outletTray, out TrayType outletTrayType)
    {
      switch (outletTray)
      {
        case OutletTray.Buffer:
          outletTrayType = OutletBufferTrayType;
          break;
        case OutletTray.Sample:
          outletTrayType = m_outletSampleTrayType; ;
          break;
        default:
          m_cmDevice.AuditMessage(AuditLevel.Warning, string.Format(Resources.AuditMessage_Invalid_Outlet_Tray_Type, outletTray));
          outletTrayType = TrayType.Invalid;
          return false;
      }

      return true;
    }

    private void CmDevice_OnSequenceEnd(SequencePreflightEventArgs args)
    {
      Logger.LogInfo(DebugLevel.Entry, string.Empty);
      // Drops the sequence context when the sequence ends.
      SequencePreflight = null;
    }

    private void CmDevice_OnSequenceChange(SequencePreflightEventArgs oldSequenceArgs, SequencePreflightEventArgs newSequenceArgs)
    {
      Logger.LogInfo(DebugLevel.Entry, string.Empty);
      // Takes the new sequence context. The old arguments are not used.
      SequencePreflight = newSequenceArgs.SequencePreflight;
    }
    #endregion
    #region COMM
    /// <summary>
    /// Does nothing but warn when the layer is already connected, so handlers are not attached
    /// twice while a connection is up. Any failure is logged and rethrown.
    /// </summary>
    internal void OnConnect(bool loadConfig = true)
    {
      Logger.Log(DebugLevel.Entry, $"{nameof(loadConfig)}={loadConfig}");
      try
      {
        if (m_communicationLayer.IsConnected == false)
        {
          List<long> itemIds;
          if (loadConfig)
          {
            // A full connect requests the item ids of every entry in the property list. A
            // configuration-only connect requests the fixed list below.
            itemIds = Util.GetItemIdsFromPropertyList(m_propertyList);
          }
          else
          {
            itemIds = new List<long> { 90L, 98L, 99L, 100L, 101L, 102L, 103L, 104L };
          }
          // Handlers are attached before Connect so that events raised while connecting are
          // handled.
          m_communicationLayer.ServiceMessage += CommunicationLayer_ServiceMessage;
          m_communicationLayer.ErrorRaised += CommunicationLayer_ErrorRaised;
          m_communicationLayer.DataErrorRaised += CommunicationLayer_DataErrorRaised;
          m_communicationLayer.StatusChanged += CommunicationLayer_StatusChanged;
          m_communicationLayer.ReadyForInjectionChanged += CommunicationLayer_ReadyForInjectionChanged;
          m_communicationLayer.LIFCalibrationStatusChanged += CommunicationLayer_LIFCalibrationStatusChanged;

          // On failure, permanentFailure only selects which exception message is thrown. Both
          // cases throw.
          if (m_communicationLayer.Connect(Address, itemIds, out bool permanentFailure))
          {
            Logger.Log(DebugLevel.Entry, "Connection succeeded.");

            // start thread to update properties
            if (loadConfig)
            {
              // The property update thread is started only for a full connect. OnDisconnect stops
              // it only when called with loadConfig set.
              m_propertyUpdateThread = new Thread(UpdateProperties)
              {
                Name = "propertyUpdateThread"
              };
              m_propertyUpdateThread.Start();
            }

            // A configuration download (no loadConfig) polls no data: its device may have no channels.
            if (loadConfig) m_dataChannels.Connect();
            // Set only after everything above has succeeded.
            m_isConnected = true;

          }
          else
          {
            Logger.LogError(DebugLevel.Entry, $"Failed to connect. {nameof(permanentFailure)}={permanentFailure}");

            // Both branches throw, so the caller can tell a permanent failure from a retryable one
            // only by the message.
            if (permanentFailure)
            {
              throw new Exception("Failed to connect to module " + m_cmDevice?.Name + ". The failure is permanent.");
            }
            else
            {
              throw new Exception("Failed to connect to module " + m_cmDevice?.Name + ". Please retry.");
            }
          }
        }
        else
        {
          Logger.LogWarning(DebugLevel.Entry, "Skipping Connect because Device is already connected");
        }
      }
      catch (Exception e)
      {
        Logger.LogError(DebugLevel.Entry, $"{e}");
        throw;
      }
    }

    /// <summary>
    /// Any data error reported by the layer becomes an error-level audit message. The event
    /// arguments are not used.
    /// </summary>
    private void CommunicationLayer_DataErrorRaised(object sender, DataErrorRaisedEventHandlerArgs e)
    {
      Logger.Log(DebugLevel.Entry, string.Empty);
      m_cmDevice.AuditMessage(AuditLevel.Error, Resources.AuditMessage_Instrument_Detected_a_Data_Error);
    }

    private void CommunicationLayer_ErrorRaised(object sender, ErrorRaisedEventHandlerArgs e)
    {
      Logger.Log(DebugLevel.Entry, string.Empty);
      m_cmDevice.AuditMessage(AuditLevel.Error, Resources.AuditMessage_Instrument_Detected_an_Error);

    }

    /// <summary>
    /// Unlike OnConnect, this does not check IsConnected first, and it disconnects the data
    /// channels whatever loadConfig is.
    /// </summary>
    internal void OnDisconnect(bool loadConfig = true)
    {
      Logger.Log(DebugLevel.Entry, string.Empty);
      try
      {
        if (loadConfig)
        {
          // Stopping the update thread runs on its own thread. Start returns at once, so the
          // disconnect below goes ahead without waiting for it.
          m_stopPropertyUpdateThread = new Thread(StopPropertyUpdateThread)
          {
            Name = "stopPropertyUpdateThread"
          };
          m_stopPropertyUpdateThread.Start();
        }

        // Detaches the same six handlers that OnConnect attaches, before the layer disconnects.
        m_communicationLayer.ServiceMessage -= CommunicationLayer_ServiceMessage;
        m_communicationLayer.ErrorRaised -= CommunicationLayer_ErrorRaised;
        m_communicationLayer.DataErrorRaised -= CommunicationLayer_DataErrorRaised;
        m_communicationLayer.StatusChanged -= CommunicationLayer_StatusChanged;
        m_communicationLayer.ReadyForInjectionChanged -= CommunicationLayer_ReadyForInjectionChanged;
        m_communicationLayer.LIFCalibrationStatusChanged -= CommunicationLayer_LIFCalibrationStatusChanged;

        m_dataChannels.Disconnect();
        m_communicationLayer.Disconnect();
        m_isConnected = false;

      }
      catch (Exception e)
      {
        Logger.LogError(DebugLevel.Entry, $"{e}");
        throw;
      }
    }

    /// <summary>
    /// Sends AbortRun only while connected. Otherwise it logs a warning and does not throw.
    /// </summary>
    private void AbortRunCommand_OnCommand(CommandEventArgs args)
    {
      Logger.Log(DebugLevel.Entry, "Name=" + args.Command.Name);
      try
      {
        if (m_communicationLayer.IsConnected)
        {
          m_communicationLayer.AbortRun();
        }
        else
        {
          Logger.LogWarning(DebugLevel.Entry, "Cannot execute " + args.Command.Name + " when not connected.");
        }
      }
      catch (Exception e)
      {
        Logger.LogError(DebugLevel.Entry, $"{e}");
        throw;
      }
    }
    #endregion
    #region SCRIPT SERVER
    #region TRAYS
    /// <summary>
    /// Adds a tube group of 96 positions numbered from firstVial. lastVial is firstVial + 95, for
    /// example 1 gives 96. The count 96 matches 8 × 12, the first two AddRectangle arguments.
    /// </summary>
    private static void Add96WellPlate(ref ITray tray, int firstVial, out int lastVial)
    {
      ITubesGroup tubesGroup = tray.AddTubesGroup();
      tubesGroup.SetEllipsoidForm(7, 7);
      IRectangular rectangleGroup =
        tubesGroup.AddRectangle(8, 12, 23, 111, 8, -8);
      rectangleGroup.AddEnumeration(EnumerationScheme.AlphaHorizontal, "%Cx%%y%", 1, firstVial);
      lastVial = firstVial + 96 - 1;
    }

    /// <summary>
    /// Builds the buffer tray layout the same way but reports no last vial, so callers must track
    /// its range themselves.
    /// </summary>
    private static void AddBufferTray(ref ITray tray, int firstVial)
    {
      ITubesGroup tubesGroup = tray.AddTubesGroup();
      tubesGroup.SetEllipsoidForm(12, 12);
      IRectangular rectangleGroup =
        tubesGroup.AddRectangle(6, 6, 17, 82, 13, -13);
      rectangleGroup.AddEnumeration(EnumerationScheme.AlphaHorizontal, "%Cx%%y%", 1, firstVial);
    }

    /// <summary>
    /// Adds a sample tray of 48 positions numbered from firstVial, so firstVial 1 gives lastVial
    /// 48. The count 48 matches 6 × 8, the first two AddRectangle arguments.
    /// </summary>
    private static void AddSampleTray(ref ITray tray, int firstVial, out int lastVial)
    {
      ITubesGroup tubesGroupSampleTray = tray.AddTubesGroup();
      tubesGroupSampleTray.SetEllipsoidForm(12, 12);
      IRectangular rectangleGroup =
        tubesGroupSampleTray.AddRectangle(6, 8, 17, 110, 13, -13);
      rectangleGroup.AddEnumeration(EnumerationScheme.AlphaHorizontal, "%Cx%%y%", 1, firstVial);
      lastVial = firstVial + 48 - 1;
    }

    #endregion
    #endregion
  }
}
