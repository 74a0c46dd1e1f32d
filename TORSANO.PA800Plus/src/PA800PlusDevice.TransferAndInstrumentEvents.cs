/*
 * Turns a sequence sample's program into a time program for the instrument and mirrors the
 * instrument's run events back into the device's properties and audit trail. When a sample's
 * preflight finishes, the program steps are walked to build item id, data and time entries. The
 * list is sent through the communication layer and the ready flag is cleared. Communication-layer
 * handlers then report ready-for-injection, service messages, device state and LIF calibration
 * status. A change to Idle starts a thread that waits for end-of-data before setting the idle
 * event. A state whose name contains "Separate" releases the inject responses counted during
 * preflight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.DDK.Extensions;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;
using static TORSANO.PA800PlusResources.Util;
using static TORSANO.PA800PlusResources.Logger;
using static Mivotor.Chromeleon.Symbols.AuditLevel;
using static Mivotor.Chromeleon.Symbols.SymbolType;
using Enums = TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800Plus
{
  internal partial class PA800PlusDevice :
    IDisposable
  {
    #region Methods
    /// <summary>
    /// Builds and sends a time program only when RunContext is a non-manual sample pre-execution
    /// check; the manual pre-execution branch only logs. Any exception is logged and rethrown to
    /// the caller.
    /// </summary>
    private void CmDevice_OnTransferPreflightToRun(PreflightEventArgs args)
    {
      try
      {
        ClearServiceMessage();

        Log(DebugLevel.Produlog,
          $"RunContext: IsExecution={args.RunContext?.IsExecution}, IsManual={args.RunContext?.IsManual}, IsPreExecCheck={args.RunContext?.IsPreExecCheck}, IsSample={args.RunContext?.IsSample}, IsStandAlone={args.RunContext?.IsStandAlone}, CurrentMethodStage={args.RunContext?.CurrentMethodStage.DisplayStageName}, InstrumentMethodType={args.RunContext?.InstrumentMethodType}");

        // Startup
        if (args.RunContext != null &&
            args.RunContext.IsPreExecCheck &&
            args.RunContext.IsManual)
        {
          Log(DebugLevel.Produlog, "Preflight is done and succeeded after ePanel operation or MonitorBaseline");
        }

        // Sequence
        if (args.RunContext != null &&
            args.RunContext.IsSample &&
            !args.RunContext.IsManual &&
            args.RunContext.IsPreExecCheck)
        {
          Log(DebugLevel.Produlog, "Preflight is done and succeeded after sample has started in sequence");

          // Counts steps whose command is named "Inject"; NotifyInjectResponse later releases
          // exactly this many inject responses when a "Separate" device state arrives.
          m_numberOfInjectCommands = args.RunContext.ProgramSteps.OfType<ICommandStep>()
            .Count(command => command.Command.Name == "Inject");

          LogInfo(DebugLevel.Produlog, $"numberOfInjectCommands={m_numberOfInjectCommands}");

          // Create TimeProgram.
          var timeProgram = new List<TimeProgramStep>();
          // Position of the current step in ProgramSteps, incremented for every step, including
          // those that add nothing; it is passed to GetParameterItemListFromCommand.
          var index = 0;
          // Passed by reference to every GetCommandStepTime call in this loop, so whatever that
          // method records in it carries over from one command step to the next.
          var any = false;

          foreach (var progStep in args.RunContext.ProgramSteps)
          {
            if (progStep is IPropertyAssignmentStep propertyStep)
            {
              var deviceName = string.Empty;
              if (propertyStep.Property.Device is IChannel device)
                deviceName = device.Name + ".";

              Log(DebugLevel.Produlog,
                $"Retention={propertyStep.Retention.Minutes}, Property.Name={deviceName}{propertyStep.Property.Name}, Value={GetPropertyStringValue("0.0#####", propertyStep.Value)}");

              // CustomData carries the item id as a long; properties without it, or with an id in
              // m_excludeFromTimeProgram, are only logged.
              if (propertyStep.Property.CustomData != null &&
                  !m_excludeFromTimeProgram.Contains((long) propertyStep.Property.CustomData))
              {
                var itemId = (long) propertyStep.Property.CustomData;
                var item = ItemCollection.Find(it => it.ID == itemId);
                object itemData = null;
                // Only int, double and string values are unwrapped; any other value type leaves
                // itemData null, and the step is still added if the item exists.
                switch (propertyStep.Value)
                {
                  case IIntPropertyValue v:
                    itemData = v.Value;
                    break;
                  case IDoublePropertyValue v:
                    itemData = v.Value;
                    break;
                  case IStringPropertyValue v:
                    itemData = v.Value;
                    break;
                }

                // A property whose id has no entry in ItemCollection is dropped from the time
                // program without a log entry.
                if (item != null)
                {
                  // Prerun is executed at the same time as PropertyAssignment will be executed.
                  var steptime = GetPropertyStepTime(propertyStep);
                  var old = steptime;
                  // The conversion may change both the value and the time; the time change is
                  // logged only when it exceeds 1e-6.
                  ConvertItemDataIfNeeded(item, ref itemData, ref steptime);
                  if (Math.Abs(steptime - old) > 1e-6)
                    LogInfo(DebugLevel.Produlog, $"Time converted from {old} to {steptime}.");
                  var timeStep = new TimeProgramStep
                  {
                    ItemId = itemId,
                    ItemData =
                      itemData,
                    Time =
                      steptime
                  };
                  timeProgram.Add(timeStep);
                }
              }
            }
            else if (progStep is ICommandStep commandStep)
            {
              var instr = commandStep.Command.Device;
              if (instr is IChannel channel)
              {
                Log(DebugLevel.Produlog,
                  $"Retention={commandStep.Retention.Minutes}, Command.Name={channel.Name}.{commandStep.Command.Name}");
                // Acquisition on/off commands store their retention in minutes on the matching 2D
                // data channel. A missing channel gives an error log and a warning audit, but the
                // loop continues.
                if (commandStep.Command == channel.AcquisitionOffCommand)
                {
                  var ch = m_dataChannels.Channels2D.Find(chan => chan.Channel == channel);
                  if (ch != null)
                  {
                    ch.AcqOffRetentionTime =
                      commandStep.Retention.Minutes;
                  }
                  else
                  {
                    var message = "Unable to find channel=" + channel.Name;
                    LogError(DebugLevel.Produlog, message);
                    m_cmDevice.AuditMessage(Warning, message);
                  }
                }
                else if (commandStep.Command == channel.AcquisitionOnCommand)
                {
                  var ch = m_dataChannels.Channels2D.Find(chan => chan.Channel == channel);
                  if (ch != null)
                  {
                    ch.AcqOnRetentionTime =
                      commandStep.Retention.Minutes;
                  }
                  else
                  {
                    var message = "Unable to find channel=" + channel.Name;
                    LogError(DebugLevel.Produlog, message);
                    m_cmDevice.AuditMessage(Warning, message);
                  }
                }
              }
              else
              {
                Log(DebugLevel.Produlog,
                  $"Retention={commandStep.Retention.Minutes}, Command.Name={commandStep.Command.Device.Name}.{commandStep.Command.Name}");
              }

              // Evaluated for every command step before the item checks, so a skipped blank
              // injection adds neither the command nor its parameter items.
              var skipBlank = SkipBlankInject(commandStep, SequencePreflight?.RunningSample);

              if (commandStep.Command.CustomData != null &&
                  !m_excludeFromTimeProgram.Contains((long) commandStep.Command.CustomData) &&
                  !skipBlank)
              {
                var commandItemId = (long) commandStep.Command.CustomData;
                var cmditem = ItemCollection.Find(it => it.ID == commandItemId);
                // Parameter items are added ahead of the command's own step, so for one command
                // the list holds its parameters first, then the command, with the same kind of
                // step time.
                var parameterItems = GetParameterItemListFromCommand(commandStep.Command, commandStep, true, false, index);

                foreach (var item in parameterItems)
                {
                  // GetCommandStepTime is called once per parameter item and again for the command
                  // itself, each call with the shared any flag.
                  var parametStep = new TimeProgramStep
                  {
                    ItemId = item.Key,
                    ItemData = item.Value,
                    Time = GetCommandStepTime(commandStep, ref any)
                  };

                  timeProgram.Add(parametStep);
                }

                var steptime = GetCommandStepTime(commandStep, ref any);
                var itemData = GetCommandParameter(commandStep);
                var old = steptime;
                ConvertItemDataIfNeeded(cmditem, ref itemData, ref steptime);

                if (Math.Abs(steptime - old) > 1e-6)
                  LogInfo(DebugLevel.Produlog, $"Time converted from {old} to {steptime}.");

                var timeStep = new TimeProgramStep
                {
                  ItemId = commandItemId,
                  ItemData =
                    itemData,
                  Time =
                    steptime
                };
                timeProgram.Add(timeStep);
              }
              else if (commandStep.Command.CustomData == null)
              {
                // An id in m_excludeFromTimeProgram that is not a skipped blank falls through both
                // else branches and is not logged.
                var message = "Command=" + commandStep.Command.Name + " has no itemId";
                LogInfo(DebugLevel.Produlog, message);
              }
              else if (skipBlank)
              {
                var message = "Injection was skipped because Sample Type=Blank and Blank=Skip";
                LogInfo(DebugLevel.Produlog, message);
              }
            }
            else if (progStep is IBroadcastStep broadcastStep)
            {
              Log(DebugLevel.Produlog,
                $"Retention={broadcastStep.Retention.Minutes}, {broadcastStep.Broadcast}");

              if (broadcastStep.Broadcast == Broadcast.InitializeEnd)
              {
                var timeStep = new TimeProgramStep
                {
                  ItemId = 123,
                  ItemData =
                    1,
                  Time = -1
                }; // Letting the firmware know to treat broadcast.start as "equals minus infinity". 
                timeProgram.Add(timeStep);
              }
            }

            index++;
          }

          // While the configuration is still loading, the built program is discarded and only an
          // info audit is written; the ready flag is left unchanged.
          if (m_deviceStateProperty.Value.HasValue)
            if (m_deviceStateProperty.Value.Value == (int) DeviceState.LoadingConfig)
            {
              m_cmDevice.AuditMessage(Info, Resources.AuditMessage_StillInitializing);
              return;
            }

          // A run already in progress on the instrument is aborted before the new program is
          // considered.
          if (m_deviceStateProperty.Value.HasValue)
            if (m_deviceStateProperty.Value.Value == (int) DeviceState.Run)
              m_communicationLayer.AbortRun();

          // Cover and cartridge are checked in that order; if either reads 0, an info audit is
          // written and nothing is sent.
          if (m_sampleCoverClosedProperty.Value.Value == 0)
            m_cmDevice.AuditMessage(Info, Resources.AuditMessage_CoverOpen);
          else if (m_cartridgeLatchedProperty.Value.Value == 0)
            m_cmDevice.AuditMessage(Info, Resources.AuditMessage_NoCartridgePresent);
          else
          {
            m_communicationLayer.SetTimeProgram(timeProgram);
            // Ready drops to 0 once the program is sent;
            // CommunicationLayer_ReadyForInjectionChanged raises it again when the instrument
            // reports readiness.
            m_readyProperty.Update(0);
          }
        }
      }
      catch (Exception e)
      {
        LogError(DebugLevel.Produlog, $"{e}");
        throw;
      }
    }

    /// <summary>
    /// Returns true only for a command with item id 28 whose "Blank" int parameter is 0 while the
    /// running sample's type is Blank. Any other command or parameter shape returns false.
    /// </summary>
    private bool SkipBlankInject(ICommandStep commandStep, ISamplePreflight sample)
    {
      Log(DebugLevel.Produlog, string.Empty);
      var skipInject = false;
      try
      {
        if (commandStep.Command.CustomData != null && (long) commandStep.Command.CustomData == 28)
          if (commandStep.Command.Children["Blank"] is IIntParameter blank)
            if (commandStep.ParameterValue(blank) is IIntParameterValue v)
            {
              LogInfo(DebugLevel.Produlog, $"Blank={v.Value}");
              if (v.Value == 0 &&
                  sample.SampleType == SampleType.Blank)
                skipInject = true;
            }
      }
      catch (Exception e)
      {
        LogError(DebugLevel.Produlog, $"{e}");
        throw;
      }

      return skipInject;
    }

    /// <summary>
    /// Walks the symbol tree depth-first. Form and Page symbols are only descended into and never
    /// added. Any other symbol is appended to result when it is an IProperty with non-null
    /// CustomData.
    /// </summary>
    private static void CollectProperties(ISymbol parent, ref List<IProperty> result)
    {
      try
      {
        foreach (var symbol in parent.Children)
          switch (symbol.Type)
          {
            case Form:
            {
              CollectProperties(symbol, ref result);
              break;
            }
            case Page:
            {
              CollectProperties(symbol, ref result);
              break;
            }
            default:
            {
              if (symbol is IProperty property && symbol.CustomData != null)
                result.Add(property);
              break;
            }
          }
      }
      catch (Exception e)
      {
        LogError(DebugLevel.Produlog, $"{e}");
        throw;
      }
    }

    /// <summary>
    /// Mirrors the instrument's ready-for-injection flag as 1 or 0 on the ready property.
    /// </summary>
    private void CommunicationLayer_ReadyForInjectionChanged(object sender, ReadyForInjectionChangedEventHandlerArgs e)
    {
      Log(DebugLevel.Produlog, $"IsReadyForInjection={e.IsReadyForInjection}");
      try
      {
        m_readyProperty.Update(e.IsReadyForInjection ? 1 : 0);
      }
      catch (Exception ex)
      {
        LogError(DebugLevel.Produlog, $"{ex}");
        throw;
      }
    }

    private void CommunicationLayer_ServiceMessage(object sender, ServiceMessageEventHandlerArgs e)
    {
      Log(DebugLevel.Produlog,
          $"e.Level={e.Level}, e.ServiceId={e.ServiceId}, e.ShortDescription={e.ShortDescription}, e.LongDescription={e.LongDescription}");

      // Unknown clears the audit message, Skip warns, and TimeProgramFatal and Information give
      // info. Other levels write no audit but still update the service message property.
      switch (e.Level)
      {
        case ServiceMessageLevel.Unknown:
          m_cmDevice.AuditMessage(Clear, e.LongDescription);
          break;
        case ServiceMessageLevel.Skip:
          m_cmDevice.AuditMessage(Warning, e.LongDescription);
          break;
        case ServiceMessageLevel.TimeProgramFatal:
        case ServiceMessageLevel.Information:
          m_cmDevice.AuditMessage(Info, e.LongDescription);
          break;
      }

      m_serviceMessageProperty.Update(e.ShortDescription);
    }

    /// <summary>
    /// Handles a state only when it differs from the previous one. UpdatePropertiesAndStatus in the
    /// outer finally runs for every event, changed or not, and even after an exception.
    /// </summary>
    private void CommunicationLayer_StatusChanged(object sender, StatusChangedEventHandlerArgs e)
    {
      Log(DebugLevel.Properties, $"e.DeviceState={e.DeviceState}");
      Log(DebugLevel.APP, $"e.DeviceState={e.DeviceState}, e.Status={e.Status}");

      try
      {
        if (m_previousDeviceState != e.DeviceState)
          try
          {
            Log(DebugLevel.Produlog,
                $"e.DeviceState={e.DeviceState}, previousDeviceState={m_previousDeviceState}");

            if (e.DeviceState == DeviceState.Idle)
            {
              // Waiting for end-of-data can take up to the timeout, so it runs on its own thread
              // instead of blocking this event handler.
              var setIdleThread = new Thread(WaitForEndOfData)
              {
                Name = "setIdleThread thread"
              };
              setIdleThread.Start();
            }
            else
            {
              // Any non-Idle state resets the idle event, so waiters block until WaitForEndOfData
              // sets it again.
              m_isDeviceStateIdle.Reset();
            }

            // Post-init settings are applied only on the LoadingConfig to Idle transition, and not
            // while a configuration download is in progress.
            if (m_previousDeviceState == DeviceState.LoadingConfig && e.DeviceState == DeviceState.Idle &&
                !m_isDownloadingConfig)
              ApplyPostInitSettings();

            if (e.DeviceState == DeviceState.Disconnected)
            {
              m_cmDDK?.Disconnect();   // null on GetConfig's temporary device
              OnDisconnect(true);
            }

            if (e.DeviceState.ToString().Contains("Separate"))
              NotifyInjectResponse();
          }
          finally
          {
            // Recorded in the finally so the next event compares against this state even when
            // handling threw. The property is then set from the communication layer's current
            // state, not from the event.
            m_previousDeviceState = e.DeviceState;
            m_deviceStateProperty?.Update((int) m_communicationLayer.DeviceState);
          }
      }
      catch (Exception ex)
      {
        LogError(DebugLevel.Produlog, $"{ex}");
        throw;
      }
      finally
      {
        UpdatePropertiesAndStatus(e.Status);
      }
    }

    /// <summary>
    /// Counts m_numberOfInjectCommands down to zero with one notification per count, 500 ms apart.
    /// Two injects give two notifications over about one second, and a second call does nothing.
    /// </summary>
    private void NotifyInjectResponse()
    {
      LogInfo(DebugLevel.Produlog, $"m_numberOfInjectCommands={m_numberOfInjectCommands}");

      while (m_numberOfInjectCommands > 0)
      {
        m_numberOfInjectCommands--;
        m_injectionHandler.NotifyInjectResponse();
        LogInfo(DebugLevel.Produlog, "injectionHandler.NotifyInjectResponse()");
        Thread.Sleep(500);
      }
    }

    /// <summary>
    /// Waits only for the end-of-data handles of the data kinds actually acquired: both at once
    /// with WaitAll, or just one. With neither acquired it does not wait.
    /// </summary>
    private void WaitForEndOfData()
    {
      LogInfo(DebugLevel.Produlog, string.Empty);
      try
      {
        if (m_dataChannels.HasAcquiredXGMData &&
            m_dataChannels.HasAcquiredScanData)
        {
          if (!WaitHandle.WaitAll(new WaitHandle[]
              {
                m_dataChannels.EndOfXGMData,
                m_dataChannels.EndOfScanData
              },
              new TimeSpan(0, 0, 0, WaitForEndOfDataTimeoutSeconds)))
            LogError(DebugLevel.Produlog,
              $"Timed out after waiting for {WaitForEndOfDataTimeoutSeconds} seconds for EndOfData for Scan- and XGM Data.");
          else
            LogInfo(DebugLevel.Produlog, "EndOfData was set for Scan- and XGM Data.");
        }
        else if (m_dataChannels.HasAcquiredXGMData)
        {
          if (!m_dataChannels.EndOfXGMData.WaitOne(new TimeSpan(0, 0, 0, WaitForEndOfDataTimeoutSeconds)))
            LogError(DebugLevel.Produlog,
              $"Timed out after waiting for {WaitForEndOfDataTimeoutSeconds} seconds for EndOfData for XGM Data.");
          else
            LogInfo(DebugLevel.Produlog, "EndOfData was set for XGM Data.");
        }
        else if (m_dataChannels.HasAcquiredScanData)
        {
          if (!m_dataChannels.EndOfScanData.WaitOne(new TimeSpan(0, 0, 0, WaitForEndOfDataTimeoutSeconds)))
            LogError(DebugLevel.Produlog,
              $"Timed out after waiting for {WaitForEndOfDataTimeoutSeconds} seconds for EndOfData for Scan Data.");
          else
            LogInfo(DebugLevel.Produlog, "EndOfData was set for Scan Data.");
        }
      }
      catch (Exception e)
      {
        LogError(DebugLevel.Produlog, $"{e}");
      }

      // Reached after a timeout or a caught exception as well, so the idle event is always set and
      // termination handling always runs.
      m_isDeviceStateIdle.Set();
      DelayTermination(false, "DeviceState.Idle & EndOfData");
    }

    private void CommunicationLayer_LIFCalibrationStatusChanged(object sender, LIFCalibrationEventHandlerArgs e)
    {
      Log(DebugLevel.Properties,
          $"LIF process status={e.Status}, e.Message={e.Message}");

      try
      {
        // The status is always written. The two message properties are null-checked because they
        // are not always present.
        m_lifCalibrationStatusProperty.Update((int) e.Status);
        // The message properties exist for the LIF detector only.
        m_lifCalibrationErrorMessageProperty?.Update(e.Message);
        m_lifCalibrationWarningMessageProperty?.Update(e.Warning);
      }
      catch (Exception ex)
      {
        LogError(DebugLevel.Produlog, $"{ex}");
        throw;
      }
    }

    /// <summary>
    /// Executes a composite command directly only when it is run manually and the device is
    /// connected. During a time program the command is already part of the sent program, so it is
    /// only logged. Not being connected logs a warning without throwing.
    /// </summary>
    private void CompositeCommand_OnCommand(CommandEventArgs args)
    {
      Log(DebugLevel.Produlog,
          $"Name={args.Command.Name},  Index={args.Command.Index}, ItemId={args.Command.CustomData}, RetentionTime={args.RetentionTime.Minutes}, IsManual={args.RunContext?.IsManual}");

      try
      {
        var isManual = args.RunContext?.IsManual == true;

        if (m_communicationLayer.IsConnected)
        {
          if (args.RunContext != null &&
              args.RunContext.IsManual)
          {
            // The long item id is narrowed to int and cast to the CompositeCommand enum; it
            // selects the direct command sent below.
            var enumCommandId = (Enums.CompositeCommand) (int) (long) args.Command.CustomData;
            var instructions = GetParameterItemListFromCommand(args.Command, args, false, isManual, 0);
            foreach (var instruction in instructions)
            {
              // Every parameter item is set before the direct command. The first SetItem failure
              // throws, so no command is sent.
              if (!m_communicationLayer.SetItem(instruction.Key, instruction.Value))
                throw new Exception($"SetItem({instruction.Key}, {instruction.Value}) failed.");
              LogInfo(DebugLevel.Produlog, $"SetItem({instruction.Key}, {instruction.Value}) succeeded.");
            }
            switch (enumCommandId)
            {
              case Enums.CompositeCommand.Rinse:
                m_communicationLayer.SendDirectCommand((long) Enums.CompositeCommand.Rinse);
                break;
              case Enums.CompositeCommand.Inject:
                m_communicationLayer.SendDirectCommand((long) Enums.CompositeCommand.Inject);
                // In simulation mode the inject response is notified shortly afterwards.
                if (SimulationMode)
                {
                  // Simulation has no instrument to report the injection, so one response is
                  // queued. NotifyInjectResponse runs about 500 ms later on a pool thread.
                  m_numberOfInjectCommands = 1;
                  ThreadPool.QueueUserWorkItem(_ =>
                  {
                    Thread.CurrentThread.Name = "NotifyInjectResponseThread";
                    Thread.Sleep(500);
                    NotifyInjectResponse();
                  });
                }

                break;
              case Enums.CompositeCommand.Separate:
                m_communicationLayer.SendDirectCommand((long) Enums.CompositeCommand.Separate);
                break;
              case Enums.CompositeCommand.Pause:
                m_communicationLayer.SendDirectCommand((long) Enums.CompositeCommand.Pause);
                break;
              default:
                // Any other enum value throws, but only after its parameter items have already
                // been set on the instrument.
                throw new ArgumentOutOfRangeException();
            }
          }
          else
          {
            LogInfo(DebugLevel.Produlog, "Command is skipped because it is executed during the time program.");
          }
        }
        else
        {
          LogWarning(DebugLevel.Produlog, "Cannot execute " + args.Command.Name + " when not connected.");
        }
      }
      catch (Exception e)
      {
        LogError(DebugLevel.Produlog, $"{e}");
        throw;
      }
    }

    /// <summary>
    /// Looks the item up by id and delegates. A missing id passes a null item to the next overload.
    /// </summary>
    private void ConvertItemDataIfNeeded(long itemId, ref object itemData)
    {
      var item = ItemCollection.Find(it => it.ID == itemId);
      ConvertItemDataIfNeeded(item, ref itemData);
    }

    private void ConvertItemDataIfNeeded(Item item, ref object itemData)
    {
      // The time produced by the three-argument overload is discarded; only the converted item
      // data is kept.
      var dummy = 0.0f;
      ConvertItemDataIfNeeded(item, ref itemData, ref dummy);
    }
    #endregion
  }
}
