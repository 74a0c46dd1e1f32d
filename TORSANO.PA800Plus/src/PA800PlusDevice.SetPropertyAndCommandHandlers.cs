/*
 * Handles Chromeleon property sets and commands for the PA800Plus device by passing values and
 * commands to the instrument through m_communicationLayer. For instrument properties,
 * Property_OnSetProperty validates the value and calls SetInstrumentItem. That method sends the
 * value only in a manual run context and may then send SetChannelParams. The property keeps its
 * new value only when that chain returns true. Virtual properties change only locally, apart from
 * a calibration-factor warning check. Command handlers first check the connection; the LIF
 * calibration handlers also check DeviceState and report through audit messages written in a
 * finally block.
 */
using System;
using System.Globalization;
using System.Linq;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources;
using System.Threading;
using TORSANO.PA800PlusResources.Properties;
using System.ComponentModel;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;

namespace TORSANO.PA800Plus
{
	/// <summary>
	/// Represents a PA800Plus device instance.
	/// </summary>
	// ReSharper disable once InconsistentNaming
	internal partial class PA800PlusDevice : IDisposable
	{
		/// <summary>
		/// Starting level for the audit in both LIF calibration handlers. Because it is a const, it
		/// can serve as a case label in their finally switch, where messages at this level are
		/// logged as info.
		/// </summary>
		private const AuditLevel DiagnosticAuditLevel = (AuditLevel)(-16);

		/// <summary>
		/// Stops the property update thread.
		/// </summary>
		private void StopPropertyUpdateThread()
		{
			Logger.Log(DebugLevel.Low, "");

			// Thread.Join on a thread that was never started throws ThreadStateException, so an
			// unstarted thread is skipped.
			if (m_propertyUpdateThread != null && m_propertyUpdateThread.ThreadState != ThreadState.Unstarted)
			{
				// Both events are set: m_shouldStop marks the stop request, and setting
				// m_waitForStatusChange releases any wait on it, so the thread does not block
				// until the next status change.
				m_shouldStop.Set();
				m_waitForStatusChange.Set();

				if (!m_propertyUpdateThread.Join(PropertyUpdateThreadTimeout))
				{
					Logger.LogError(DebugLevel.Low, string.Format("PropertyUpdateThread did not stop within {0} ms", PropertyUpdateThreadTimeout));
					// Interrupt only takes effect when the thread is blocked in a wait, sleep or
					// join, where it raises ThreadInterruptedException; a thread that is busy
					// elsewhere keeps running.
					m_propertyUpdateThread.Interrupt();
				}
				else
				{
					Logger.Log(DebugLevel.Low, "Successfully stopped PropertyUpdateThread");
				}
			}
		}

		/// <summary>
		/// Set the channel parameters from the Chromeleon property grid.
		/// </summary>
		/// <param name="reason">
		/// Identifies the reason for setting 
		/// </param>
		private void SetChannelParams([Localizable(false)] string reason)
		{
			// The reason is only logged; callers may pass null, which is logged as an empty
			// string.
			Logger.Log(DebugLevel.Low, reason ?? "");

			try
			{
				// A false result is turned into an exception so the catch below logs it and the
				// caller sees the failure through the rethrow.
				if (!m_communicationLayer.SendDirectCommand((int) CommandType.SetChannelParams))
					throw new Exception("communicationLayer.SendDirectCommand((int)CommandType.SetChannelParams) failed.");
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Sends an item value to the instrument when the command is a direct/manual one.
		/// </summary>
		/// <returns>bool</returns>
		private bool SetInstrumentItem(long itemId, object itemData, SetPropertyEventArgs args)
		{
			bool ret = false;

			try
			{
				// Only manual (direct) contexts reach the instrument. A null or non-manual context
				// skips sending but still returns true, so the caller still updates the property.
				if (args.RunContext != null && args.RunContext.IsManual)
				{
					Item item = ItemCollection.Find(it => it.ID == itemId);
					// An ID missing from ItemCollection returns false, so the caller leaves the
					// property at its old value.
					if (item != null)
					{
						// itemData is passed by ref and may be replaced by a converted value
						// before it is sent.
						ConvertItemDataIfNeeded(item, ref itemData);

						if (!m_communicationLayer.SetItem(itemId, itemData))
							throw new Exception(string.Format("SetItem({0}, {1}) failed.", itemId, itemData));

						// SetItem has already been sent for every ID. IDs below 1000 may then also
						// need SetChannelParams. Any other ID, such as 1000, is only logged
						// through SetVirtualItem.
						if (itemId < 1000)
						{
							if (Util.NeedsSetChannelParamsCommand(itemId))
							{
								// The stage name serves only as the logged reason; a
								// SetChannelParams failure throws and is rethrown by the catch
								// below.
								SetChannelParams(args.RunContext?.CurrentMethodStage.InternalStageName);
							}
						}
						else
						{
							SetVirtualItem(args);
						}

						// true is reached only after a successful SetItem and any follow-up
						// command.
						ret = true;
					}
					else
					{
						Logger.LogError(DebugLevel.Low, string.Format("Could not find itemId={0} in ItemCollection.", itemId));
					}
				}
				else
				{
					Logger.LogInfo(DebugLevel.Low, string.Format("Skipped itemId={0} because it's not a direct/manual command.", itemId));
					ret = true;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}

			return ret;
		}

		/// <summary>
		/// Logs the virtual item that has been set.
		/// </summary>
		private static void SetVirtualItem(SetPropertyEventArgs args)
		{
			// CustomData is unboxed straight to long, so it must hold a boxed long, or the cast
			// throws InvalidCastException.
			Logger.Log(DebugLevel.Low, string.Format("itemId={0}, Name={1}", args.Property.CustomData, Util.GetItemName((long)args.Property.CustomData)));
		}

		/// <summary>
		/// Handles a position property set. The new value goes to
		/// m_injectionHandler.PositionProperty instead of args.Property. A missing or non-int value
		/// raises an Error audit instead of an exception.
		/// </summary>
		private void PositionProperty_OnSetProperty(SetPropertyEventArgs args)
		{
			Logger.Log(DebugLevel.Low, string.Format("RunContext: IsExecution={0}, IsManual={1}, IsSample={2}, IsStandAlone={3}, CurrentMethodStage={4}, InstrumentMethodType={5}, RetentionTime={6} min",
				args.RunContext?.IsExecution, args.RunContext?.IsManual, args.RunContext?.IsSample, args.RunContext?.IsStandAlone, args.RunContext?.CurrentMethodStage.DisplayStageName, args.RunContext?.InstrumentMethodType, args.RetentionTime.Minutes));

			try
			{
				if (args is SetIntPropertyEventArgs e && e.NewValue.HasValue)
				{
					int newValue = e.NewValue.Value;
					// The named value is looked up only to log it next to the sample number.
					string positionNamedValue = m_injectionHandler.PositionProperty.DataType.NamedValues.Find(newValue).Name;
					m_injectionHandler.PositionProperty.Update(newValue);
					Logger.LogInfo(DebugLevel.Low, string.Format("injectionHandler.PositionProperty.Update({0}), SampleNumber={1}, positionNamedValue={2}", newValue, SequencePreflight?.RunningSample.Number, positionNamedValue));
				}
				else
				{
					m_cmDevice.AuditMessage(AuditLevel.Error, Resources.AuditMessage_InvalidPosition);
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Each case matches only when the value type, the property interface and the event-args
		/// type all agree; any other mix falls through the switch and nothing happens. CustomData
		/// carries the instrument item ID.
		/// </summary>
		private void Property_OnSetProperty(SetPropertyEventArgs args)
		{
			Logger.Log(DebugLevel.Low, string.Format("RunContext: IsExecution={0}, IsManual={1}, IsSample={2}, IsStandAlone={3}, CurrentMethodStage={4}, InstrumentMethodType={5}",
				args.RunContext?.IsExecution, args.RunContext?.IsManual, args.RunContext?.IsSample, args.RunContext?.IsStandAlone, args.RunContext?.CurrentMethodStage.DisplayStageName, args.RunContext?.InstrumentMethodType));

			try
			{
				switch (args.Property.ValueType)
				{
					case ITypeDouble _ when args.Property is IDoubleProperty property && args is SetDoublePropertyEventArgs arg:
						Logger.Log(DebugLevel.Low, string.Format("ValueType={0}, ID={1}, Name={2}, Owner={3}, Value={4}", args.Property.ValueType, (long)property.CustomData, property.Name, property.Owner.Name, arg.NewValue));
						// Update runs only when validation passes and SetInstrumentItem returns
						// true; a false result from either leaves the property unchanged.
						if (ValidateProperty(property, arg))
							if (SetInstrumentItem((long)property.CustomData, arg.NewValue, args))
								property.Update(arg.NewValue);
						break;
					case ITypeInt _ when args.Property is IIntProperty property && args is SetIntPropertyEventArgs arg:
						Logger.Log(DebugLevel.Low, string.Format("ValueType={0}, ID={1}, Name={2}, Owner={3}, Value={4}", args.Property.ValueType, (long)property.CustomData, property.Name, property.Owner.Name, arg.NewValue));
						if (ValidateProperty(property, arg))
							if (SetInstrumentItem((long)property.CustomData, arg.NewValue, args))
								property.Update(arg.NewValue);
						break;
					case ITypeString _ when args.Property is IStringProperty property && args is SetStringPropertyEventArgs arg:
						Logger.Log(DebugLevel.Low, string.Format("ValueType={0}, ID={1}, Name={2}, Owner={3}, Value={4}", args.Property.ValueType, (long)property.CustomData, property.Name, property.Owner.Name, arg.NewValue));
						if (ValidateProperty(property, arg))
							if (SetInstrumentItem((long)property.CustomData, arg.NewValue, args))
								property.Update(arg.NewValue);
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Handles virtual properties, which are stored only locally and never sent with SetItem.
		/// </summary>
		private void Property_OnSetVirtualProperty(SetPropertyEventArgs args)
		{
			Logger.Log(DebugLevel.Low, string.Format("RunContext: IsExecution={0}, IsManual={1}, IsSample={2}, IsStandAlone={3}, CurrentMethodStage={4}, InstrumentMethodType={5}",
				args.RunContext?.IsExecution, args.RunContext?.IsManual, args.RunContext?.IsSample, args.RunContext?.IsStandAlone, args.RunContext?.CurrentMethodStage.DisplayStageName, args.RunContext?.InstrumentMethodType));

			try
			{
				switch (args.Property.ValueType)
				{
					case ITypeDouble _ when args.Property is IDoubleProperty property && args is SetDoublePropertyEventArgs arg:
						Logger.Log(DebugLevel.Low, string.Format("ValueType={0}, Name={1}, Owner={2}, Value={3}", args.Property.ValueType, property.Name, property.Owner.Name, arg.NewValue));
						if (property.Name == "User_Manual_Calibration_Correction_Factor_Channel_1")
						{
							if (arg.NewValue != null)
							{
								// Compares the new correction factor with instrument item 255,
								// parsed with the invariant culture, as a percentage. For example,
								// item 1.00 and new value 1.25 give abs(1.00 - 1.25) * 100 = 25,
								// which is over 20, so the warning is set; a new value of 1.10
								// gives 10 and clears it.
								double offsetPercentage = Math.Abs(float.Parse(m_communicationLayer.GetItem(255).ToString(), CultureInfo.InvariantCulture) - arg.NewValue.Value) * 100;
								m_lifCalibrationWarningMessageProperty.Update((offsetPercentage > 20) ? Resources.LIF_Calibration_CCF_Warning : string.Empty);
							}
						}

						if (property.Name == "User_Manual_Calibration_Correction_Factor_Channel_2")
						{
							if (arg.NewValue != null)
							{
								// Same check for channel 2 against item 256. Both channels update
								// the same warning property, so the most recent set decides what
								// it shows.
								double offsetPercentage = Math.Abs(float.Parse(m_communicationLayer.GetItem(256).ToString(), CultureInfo.InvariantCulture) - arg.NewValue.Value) * 100;
								m_lifCalibrationWarningMessageProperty.Update((offsetPercentage > 20) ? Resources.LIF_Calibration_CCF_Warning : string.Empty);
							}
						}
						// Reached even when NewValue is null; only the warning check is skipped
						// then.
						property.Update(arg.NewValue);
						break;
					case ITypeInt _ when args.Property is IIntProperty property && args is SetIntPropertyEventArgs arg:
						Logger.Log(DebugLevel.Low, string.Format("ValueType={0}, Name={1}, Owner={2}, Value={3}", args.Property.ValueType, property.Name, property.Owner.Name, arg.NewValue));
						property.Update(arg.NewValue);
						break;
					case ITypeString _ when args.Property is IStringProperty property && args is SetStringPropertyEventArgs arg:
						Logger.Log(DebugLevel.Low, string.Format("ValueType={0}, Name={1}, Owner={2}, Value={3}", args.Property.ValueType, property.Name, property.Owner.Name, arg.NewValue));
						property.Update(arg.NewValue);
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		private void RunCommand_OnCommand(CommandEventArgs args)
		{
			Logger.Log(DebugLevel.Low, "Name=" + args.Command.Name);

			try
			{
				if (m_communicationLayer.IsConnected)
				{
					// Acquisition state is reset before StartRun is sent.
					m_dataChannels.ResetDataAcquisition();
					if (!m_communicationLayer.StartRun())
					{
						string auditMessage = string.Format("Failed to execute {0}.", args.Command.Name);
						Logger.LogError(DebugLevel.Low, auditMessage);
						// A failed start is reported as an Abort-level audit message and not
						// thrown; the catch handles only exceptions.
						m_cmDevice.AuditMessage(AuditLevel.Abort, auditMessage);
					}
				}
				else
				{
					// Without a connection the command is only logged as a warning and nothing is
					// sent.
					Logger.LogWarning(DebugLevel.Low, string.Format("Cannot execute {0} when not connected.", args.Command.Name));
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		private void SetD2LampCommand_OnCommand(CommandEventArgs args)
		{
			Logger.Log(DebugLevel.Low, "Name=" + args.Command.Name);
			try
			{
				if (m_communicationLayer.IsConnected)
				{
					// Non-manual contexts, and parameter values that are not integers, end the
					// command silently with nothing sent.
					if (args.RunContext != null && args.RunContext.IsManual)
					{
						if (args.ParameterValue(m_setD2LampCommandParameter) is IIntParameterValue parameterValue)
						{
							// Item 4 receives the integer parameter as a string.
							if (!m_communicationLayer.SetItem(4L, parameterValue.Value.ToString()))
							{
								throw new Exception(string.Format("SetItem({0}, {1}) failed.", 4L, parameterValue.Value));
							}
						}
					}
				}
				else
				{
					Logger.LogWarning(DebugLevel.Low, string.Format("Cannot execute {0} when not connected.", args.Command.Name));
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		private void StartLIFCalibrationCommand_OnCommand(CommandEventArgs args)
		{
			Logger.Log(DebugLevel.Low, "Name=" + args.Command.Name);

			string auditMessage = string.Empty;
			AuditLevel auditLevel = DiagnosticAuditLevel;

			try
			{
				// Starting requires a connection and DeviceState Idle. The other branches below
				// pick the audit message for the case that failed.
				if (m_communicationLayer.IsConnected && DeviceState == DeviceState.Idle)
				{
					// Early returns leave auditMessage empty, so the finally block writes no
					// audit.
					if (args.RunContext == null || args.RunContext.IsManual == false)
					{
						return;
					}

					// All four values must be set, even the target of the channel that is not
					// being calibrated.
					if (!(m_capillaryInternalDiameterProperty.Value.HasValue && m_lifCalibrationChannelProperty.Value.HasValue && m_targetRFUChannel1Property.Value.HasValue && m_targetRFUChannel2Property.Value.HasValue))
					{
						return;
					}

					double capillaryInternalDiameter = m_capillaryInternalDiameterProperty.Value.Value;
					int lifCalibrationChannel = m_lifCalibrationChannelProperty.Value.Value;
					double capillaryTotalLength = GetCapillaryTotalLength();
					// Channel 1 uses the channel 1 target; any other channel number uses the
					// channel 2 target.
					int targetRFU = lifCalibrationChannel == 1 ? m_targetRFUChannel1Property.Value.Value : m_targetRFUChannel2Property.Value.Value;

					LIFCalibrationMethod lifCalibrationMethod = new LIFCalibrationMethod(PressureUnit == PressureUnit.PSI, capillaryTotalLength, capillaryInternalDiameter, lifCalibrationChannel, targetRFU);
					Logger.LogInfo(DebugLevel.Low, lifCalibrationMethod.GetLIFCalibrationMethodReport());
					if (!m_communicationLayer.SendDirectCommand((long)CommandType.StartLifCalibration, lifCalibrationMethod))
					{
						// The message and level are set before throwing. The catch logs and
						// rethrows, and the finally block then writes this Error audit.
						auditMessage = string.Format(Resources.AuditMessage_Failed_to_Execute_Command, args.Command.Name);
						auditLevel = AuditLevel.Error;
						throw new Exception("SendDirectCommand((long)CommandType.StartLifCalibration) failed.");
					}

					// SingleOrDefault returns null when no channel has the matching ChannelType in
					// CustomData and throws when more than one does.
					Channel2D channel2D = lifCalibrationChannel == 1 ? m_dataChannels.Channels2D.SingleOrDefault(ch => ch.Channel.CustomData is ChannelType channelType && channelType == ChannelType.Channel1) : m_dataChannels.Channels2D.SingleOrDefault(ch => ch.Channel.CustomData is ChannelType channelType && channelType == ChannelType.Channel2);
					
					if (channel2D != null)
					{
						// Acquisition on that channel runs from 0 to the calibration method's
						// TotalRunTime.
						channel2D.AcqOnRetentionTime = 0;
						channel2D.AcqOffRetentionTime = lifCalibrationMethod.TotalRunTime;
					}
				}
				else if (!m_communicationLayer.IsConnected)
				{
					auditMessage = string.Format(Resources.AuditMessage_Unable_to_Execute_Command_when_not_Connected, args.Command.Name);
					auditLevel = AuditLevel.Warning;
				}
				else
				{
					auditMessage = string.Format(Resources.AuditMessage_Cannot_Execute_Command_when_in_this_State, args.Command.Name, DeviceState);
					auditLevel = AuditLevel.Warning;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
			finally
			{
				// Runs after the catch and rethrow too, so failures are audited as well as logged.
				if (!string.IsNullOrEmpty(auditMessage))
				{
					m_cmDevice.AuditMessage(auditLevel, auditMessage);
					switch (auditLevel)
					{
						case DiagnosticAuditLevel:
							Logger.LogInfo(DebugLevel.Low, auditMessage);
							break;
						case AuditLevel.Warning:
							Logger.LogWarning(DebugLevel.Low, auditMessage);
							break;
						case AuditLevel.Error:
							Logger.LogError(DebugLevel.Low, auditMessage);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Stopping requires the opposite state from starting: DeviceState must not be Idle.
		/// Guards, audits and error handling mirror StartLIFCalibrationCommand_OnCommand.
		/// </summary>
		private void StopLIFCalibrationCommand_OnCommand(CommandEventArgs args)
		{
			Logger.Log(DebugLevel.Low, "Name=" + args.Command.Name);

			string auditMessage = string.Empty;
			AuditLevel auditLevel = DiagnosticAuditLevel;

			try
			{
				if (m_communicationLayer.IsConnected && DeviceState != DeviceState.Idle)
				{
					if (args.RunContext == null || args.RunContext.IsManual == false)
					{
						return;
					}

					// Unlike the start command, no method object goes with the stop command.
					if (!m_communicationLayer.SendDirectCommand((long)CommandType.StopLifCalibration))
					{
						auditMessage = string.Format(Resources.AuditMessage_Failed_to_Execute_Command, args.Command.Name);
						auditLevel = AuditLevel.Error;
						throw new Exception("SendDirectCommand((long)CommandType.StopLifCalibration) failed.");
					}
				}
				else if (!m_communicationLayer.IsConnected)
				{
					auditMessage = string.Format(Resources.AuditMessage_Unable_to_Execute_Command_when_not_Connected, args.Command.Name);
					auditLevel = AuditLevel.Warning;
				}
				else
				{
					auditMessage = string.Format(Resources.AuditMessage_Cannot_Execute_Command_when_in_this_State, args.Command.Name, DeviceState);
					auditLevel = AuditLevel.Warning;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
			finally
			{
				if (!string.IsNullOrEmpty(auditMessage))
				{
					m_cmDevice.AuditMessage(auditLevel, auditMessage);
					switch (auditLevel)
					{
						case DiagnosticAuditLevel:
							Logger.LogInfo(DebugLevel.Low, auditMessage);
							break;
						case AuditLevel.Warning:
							Logger.LogWarning(DebugLevel.Low, auditMessage);
							break;
						case AuditLevel.Error:
							Logger.LogError(DebugLevel.Low, auditMessage);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Each of the four position handlers passes a fixed pair of numbers and a Side to the
		/// four-argument PositionProperty_OnSetProperty; separate inlet uses 29 and 31.
		/// </summary>
		private void SeparateInletPositionProperty_OnSetProperty(SetPropertyEventArgs args)
		{
			try
			{
				PositionProperty_OnSetProperty(args, 29, 31, Side.Inlet);
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Separate outlet uses 30 and 32 with Side.Outlet.
		/// </summary>
		private void SeparateOutletPositionProperty_OnSetProperty(SetPropertyEventArgs args)
		{
			try
			{
				PositionProperty_OnSetProperty(args, 30, 32, Side.Outlet);
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Set inlet uses 65 and 67 with Side.Inlet.
		/// </summary>
		private void SetInletPositionProperty_OnSetProperty(SetPropertyEventArgs args)
		{
			try
			{
				PositionProperty_OnSetProperty(args, 65, 67, Side.Inlet);
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Set outlet uses 66 and 68 with Side.Outlet.
		/// </summary>
		private void SetOutletPositionProperty_OnSetProperty(SetPropertyEventArgs args)
		{
			try
			{
				PositionProperty_OnSetProperty(args, 66, 68, Side.Outlet);
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.Low, string.Format("{0}", ex));
				throw;
			}
		}
	}
}
