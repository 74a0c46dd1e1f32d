using System;
using System.Globalization;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;

namespace TORSANO.PA800Plus
{
	internal partial class PA800PlusDevice : IDisposable
	{
		/// <summary>
		/// Updates a ChromeleonDDK Property that requires external information such as other properties
		/// in the property list or the currently selected trays.
		/// </summary>
		/// <param name="statusItem">A <see cref="typeItem"/> item describing the property to update.</param>
		private void UpdateSpecialFields(typeItem statusItem)
		{
			// Reacts to one status item from the instrument. Items whose ID has no case here are
			// ignored. Any exception is logged and then rethrown to the caller.
			Logger.Log(DebugLevel.ALL, $"statusItem.ID={statusItem.ID}, statusItem.Value={statusItem.Value}");

			try
			{
				switch (statusItem.ID)
				{
					#region Item Map-Indexed Fields

					case (long)Constants.InletBufferTrayTypeItemId:
					{
						// Both lookups assume the property list holds exactly these items. A
						// missing entry leaves the variable null, and the dereference below
						// throws.
						IIntProperty inletBufferTrayTypeProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.InletBufferTrayTypeItemId) as IIntProperty;
						IIntProperty inletBufferVialProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.InletVialItemId) as IIntProperty;
						InletBufferTrayType = (TrayType)Util.GetIntItemValueOrIndex(statusItem);

						// The tray type is compared with the property that still holds the
						// previous value. Descriptions are rebuilt only when the tray type really
						// changed, so a repeated status item with the same value does nothing.
						if (InletBufferTrayType != (TrayType)Convert.ToInt32(inletBufferTrayTypeProperty.Value))
						{
							// The vial description only follows this tray when the inlet tray
							// currently points at the buffer tray. Both values can be null before
							// the first status arrives, so the vial update is skipped in that
							// case. The overall tray description is still regenerated.
							if (inletBufferTrayTypeProperty.Value != null && m_inletTrayDescriptionProperty.Value != null)
							{
								Logger.LogInfo(DebugLevel.STAGE,
									$"inletBufferTrayType=" +
									$"{InletBufferTrayType}, " +
									$"inletBufferTrayTypeProperty=" +
									$"{(TrayType)inletBufferTrayTypeProperty.Value}, " +
									$"inletTrayDescriptionProperty=" +
									$"{(InletTray)m_inletTrayDescriptionProperty.Value}");

								if (m_inletTrayDescriptionProperty.Value == (int)InletTray.Buffer)
								{
									m_inletVialDescriptionProperty.Update(Util.ConvertToAlphanumericVialPosition(
										Convert.ToInt32(inletBufferVialProperty.Value), InletBufferTrayType));
								}
							}

							m_trayDescriptionProperty.Update(GenerateTrayDescription());
						}
						break;
					}
					case (long)Constants.OutletBufferTrayTypeItemId:
					{
						IIntProperty outletBufferTrayType = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.OutletBufferTrayTypeItemId) as IIntProperty;
						IIntProperty outletBufferVialProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.OutletVialItemId) as IIntProperty;
						OutletBufferTrayType = (TrayType)Util.GetIntItemValueOrIndex(statusItem);

						// The int? comparison is true when the property value is null. A first
						// status item therefore always reaches the tray description update.
						if ((int)OutletBufferTrayType != outletBufferTrayType.Value)
						{
							if (outletBufferTrayType.Value != null && m_outletTrayDescriptionProperty.Value != null)
							{
								Logger.LogInfo(DebugLevel.STAGE,
									$"outletBufferTrayType={OutletBufferTrayType}, " +
									$"outletBufferTrayTypeProperty=" +
									$"{(TrayType)outletBufferTrayType.Value}, " +
									$"outletTrayDescriptionProperty=" +
									$"{(OutletTray)m_outletTrayDescriptionProperty.Value}");

								if (m_outletTrayDescriptionProperty.Value == (int)OutletTray.Buffer)
								{
									m_outletVialDescriptionProperty.Update(Util.ConvertToAlphanumericVialPosition(
										Convert.ToInt32(outletBufferVialProperty.Value), OutletBufferTrayType));
								}
							}

							m_trayDescriptionProperty.Update(GenerateTrayDescription());
						}
						break;
					}

					case (long)Constants.InletSampleTrayTypeItemId:
					{
						IIntProperty inletSampleTrayTypeProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.InletSampleTrayTypeItemId) as IIntProperty;
						IIntProperty inletSampleVialProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.InletVialItemId) as IIntProperty;
						// Only the inlet sample tray feeds the injection handler's position type.
						// The outlet sample case below does not touch it.
						m_inletSampleTrayType = (TrayType)Util.GetIntItemValueOrIndex(statusItem);

						if ((int)m_inletSampleTrayType != inletSampleTrayTypeProperty.Value)
						{
							if (inletSampleTrayTypeProperty.Value != null && m_inletTrayDescriptionProperty.Value != null)
							{
								Logger.LogInfo(DebugLevel.STAGE,
									$"inletSampleTrayType={m_inletSampleTrayType}, " +
									$"inletSampleTrayTypeProperty=" +
									$"{(TrayType)inletSampleTrayTypeProperty.Value}, " +
									$"inletTrayDescriptionProperty=" +
									$"{(InletTray)m_inletTrayDescriptionProperty.Value}");

								if (m_inletTrayDescriptionProperty.Value == (int)InletTray.Sample)
								{
									m_inletVialDescriptionProperty.Update(Util.ConvertToAlphanumericVialPosition(
										Convert.ToInt32(inletSampleVialProperty.Value), m_inletSampleTrayType));
								}
							}

							m_trayDescriptionProperty.Update(GenerateTrayDescription());
							// The data types follow the sample tray type, so they are refreshed
							// whenever it changes. The position parameters and properties for the
							// inlet side are then re-typed to match.
							m_injectionHandler.UpdateDataTypes(m_volumeType, Util.CreatePositionType(
								m_cmDDK, Side.Inlet, m_inletSampleTrayType));
							UpdatePositionParametersValueType(Side.Inlet);
							UpdatePositionPropertiesDataType(Side.Inlet);
						}
						break;
					}

					case (long)Constants.OutletSampleTrayTypeItemId:
					{
						IIntProperty outletSampleTrayTypeProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.OutletSampleTrayTypeItemId) as IIntProperty;
						IIntProperty outletSampleVialProperty = m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.OutletVialItemId) as IIntProperty;
						m_outletSampleTrayType = (TrayType)Util.GetIntItemValueOrIndex(statusItem);

						if ((int)m_outletSampleTrayType != outletSampleTrayTypeProperty.Value)
						{
							if (outletSampleTrayTypeProperty.Value != null && m_outletTrayDescriptionProperty.Value != null)
							{
								Logger.LogInfo(DebugLevel.STAGE,
									$"outletSampleTrayType={m_outletSampleTrayType}, " +
									$"outletSampleTrayTypeProperty=" +
									$"{(TrayType)outletSampleTrayTypeProperty.Value}, " +
									$"outletTrayDescriptionProperty=" +
									$"{(OutletTray)m_outletTrayDescriptionProperty.Value}");

								if (m_outletTrayDescriptionProperty.Value == (int)OutletTray.Sample)
								{
									m_outletVialDescriptionProperty.Update(Util.ConvertToAlphanumericVialPosition(
										Convert.ToInt32(outletSampleVialProperty.Value), m_outletSampleTrayType));
								}
							}

							m_trayDescriptionProperty.Update(GenerateTrayDescription());
							UpdatePositionParametersValueType(Side.Outlet);
							UpdatePositionPropertiesDataType(Side.Outlet);
						}
						break;
					}

					#endregion

					#region Vial-Based Fields

					case (long)Constants.InletVialItemId:
					{
						// Update Inlet Vial description
						if (int.TryParse(statusItem.Value, out int vialID))
						{
							// The tray type used to format the vial depends on which tray the
							// inlet currently uses. A Buffer tray reads the buffer select item,
							// and any other value reads the sample select item. No description is
							// written while that tray type is still unknown.
							int? inletTrayType =
								(m_inletTrayDescriptionProperty.Value == (int)InletTray.Buffer) ?
								(m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.InletBufferTrayTypeItemId) as IIntProperty).Value :
								(m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.InletSampleTrayTypeItemId) as IIntProperty).Value;

							if (inletTrayType != null)
							{
								m_inletVialDescriptionProperty.Update(Util.ConvertToAlphanumericVialPosition(
									vialID, (TrayType)inletTrayType));
							}
						}
						break;
					}
					case (long)Constants.OutletVialItemId:
					{
						// Update Outlet Vial description
						if (int.TryParse(statusItem.Value, out int vialID))
						{
							// This mirrors the inlet case. A Buffer tray reads the outlet buffer
							// select item, and any other value reads the outlet sample select
							// item.
							int? outletSampleTrayType =
								(m_outletTrayDescriptionProperty.Value == (int)OutletTray.Buffer) ?
								(m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.OutletBufferTrayTypeItemId) as IIntProperty).Value :
								(m_propertyList.Find((prop) => (long)prop.CustomData == (long)Constants.OutletSampleTrayTypeItemId) as IIntProperty).Value;

							if (outletSampleTrayType != null)
							{
								m_outletVialDescriptionProperty.Update(Util.ConvertToAlphanumericVialPosition(
									vialID, (TrayType)outletSampleTrayType));
							}
						}
						break;
					}

					#endregion

					#region Map-Field Updates

					case (long)Constants.InletTrayItemId:
					{
						// A tray index that does not parse as an integer leaves the tray
						// description unchanged.
						if (int.TryParse(statusItem.Value, out int index))
						{
							m_inletTrayDescriptionProperty.Update(index);
						}
						break;
					}
					case (long)Constants.OutletTrayItemId:
					{
						if (int.TryParse(statusItem.Value, out int index))
						{
							m_outletTrayDescriptionProperty.Update(index);
						}
						break;
					}

					#endregion

					#region Spectral Scanning

					case (long)Constants.SpectralScanRateItemId:
					{
						Logger.Log(DebugLevel.ALL, "SpectralScanRate.Value=" + statusItem.Value);

						// Parsing uses the invariant culture and allows only a decimal point. A
						// sign, an exponent or thousands separators make the parse fail, for
						// example "-1" or "1e3". On failure the value is logged and the previous
						// setting is kept.
						if (!double.TryParse(statusItem.Value,
							NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double scanRate))
						{
							Logger.LogError(DebugLevel.SILENT, "Item=SpectralScanRate. Unable to parse value=" +
								statusItem.Value + " to a double.");
							break;
						}
						m_dataChannels.SpectralScanRate = scanRate;
						break;
					}
					case (long)Constants.ScanRangeFromItemId:
					{
						Logger.Log(DebugLevel.ALL, "ScanRangeFrom.Value=" + statusItem.Value);

						if (!double.TryParse(statusItem.Value,
							NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double from))
						{
							Logger.LogError(DebugLevel.SILENT, "Item=ScanRangeFrom. Unable to parse value=" +
								statusItem.Value + " to a double.");
							break;
						}
						m_dataChannels.MinWavelength = from;
						break;
					}
					case (long)Constants.ScanRangeToItemId:
					{
						Logger.Log(DebugLevel.ALL, "ScanRangeTo.Value=" + statusItem.Value);
						if (!double.TryParse(statusItem.Value,
							NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double to))
						{
							Logger.LogError(DebugLevel.SILENT, "Item=ScanRangeTo. Unable to parse value=" +
								statusItem.Value + " to a double.");
							break;
						}
						m_dataChannels.MaxWavelength = to;
						break;
					}
					case (long)Constants.ScanIntervalItemId:
					{
						Logger.Log(DebugLevel.ALL, "ScanInterval.Value=" + statusItem.Value);
						if (!double.TryParse(statusItem.Value,
							NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double interval))
						{
							Logger.LogError(DebugLevel.SILENT, "Item=ScanInterval. Unable to parse value=" +
								statusItem.Value + " to a double.");
							break;
						}
						// The scan interval is stored as the bunch width of the data channels.
						m_dataChannels.BunchWidth = interval;
						break;
					}

					#endregion

					#region Device Info Fields

					case (long)Constants.ElapsedTimeItemId:
					{
						Logger.Log(DebugLevel.ALL, "ElapsedTimeItem=" + statusItem.Value);
						break;
					}
					case (long)Constants.SerialNumberItemId:
					{
						Logger.Log(DebugLevel.ALL, "SerialNumber.Value=" + statusItem.Value);
						break;
					}
					case (long)Constants.MajorVersionNumberItemId:
					{
						Logger.Log(DebugLevel.ALL, "MajorVersionNumber.Value=" + statusItem.Value);
						break;
					}
					case (long)Constants.MinorVersionNumberItemId:
					{
						Logger.Log(DebugLevel.ALL, "MinorVersionNumber.Value=" + statusItem.Value);
						break;
					}
					case (long)Constants.DetectorTypeItemId:
					{
						// A detector type that is not an integer is ignored rather than treated as
						// a mismatch.
						if (!int.TryParse(statusItem.Value, out int detectorType))
						{
							break;
						}
						else if (DetectorType != (DetectorType)detectorType)
						{
							// Actual hardware/firmware does not match the Detector installed in Chromeleon 
							string msg = string.Format(PA800PlusResources.Properties.Resources.AuditMessage_DetectorMismatch,
								(DetectorType)detectorType, DetectorType);
							Logger.LogError(DebugLevel.SILENT, msg);

							m_cmDevice.AuditMessage(AuditLevel.Warning, msg);
							m_cmDDK.Disconnect();
							OnDisconnect(true);
						}
						break;
					}

					#endregion
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.SILENT, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Validates that the specified int property refers to a known item.
		/// </summary>
		/// <param name="intProperty">An <see cref="IIntProperty"/> whose CustomData holds the ID of the item.</param>
		/// <param name="intArgs"><see cref="SetIntPropertyEventArgs"/>
		/// An IntArg containing the user-requested value to set in Chromeleon.</param>
		/// <returns>
		/// A {true} value only when the item of the property is known. A {false} value otherwise.
		/// </returns>
		private static bool ValidateProperty(
			IIntProperty intProperty,
			SetIntPropertyEventArgs intArgs)
		{
			Logger.Log(DebugLevel.STAGE);

			try
			{
				// CustomData must hold the item ID as something Convert.ToInt32 accepts. The new
				// value is logged only and is never checked. The property is valid when its item
				// exists in ItemCollection.
				int itemId = Convert.ToInt32(intProperty.CustomData);
				Item selectedField = ItemCollection.Find((it) => it.ID == itemId);
				int? value = intArgs.NewValue;
				bool isValid = selectedField != null;
				Logger.Log(DebugLevel.STAGE,
					$"itemId={selectedField?.ID}, " +
					$"itemData={value}, " +
					$"isValid={isValid}");
				return isValid;
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.SILENT, string.Format("{0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Ensures an instrument is connected, idle and also the value passed is within the item's range 
		/// (when applicable)
		/// </summary>
		/// <param name="stringProperty">A <see cref="IStringProperty"/> containing the minimum allowed 
		/// (CustomData) and the symbol path for the specified string property. This ISymbol will be used to 
		/// correlate the ChromeleonProperty to its T-Not/C-Not change event .</param>
		/// <param name="stringArgs"><see cref="SetStringPropertyEventArgs"/>
		/// A StringArg containing the user-requested value to set in Chromeleon. If the value is acceptable, 
		/// then this method returns {true}, else {false}.</param>
		/// <returns>
		/// A {true} value only when the attempted string property is acceptable and the instrument is 
		/// connected and Idle. A {false} value otherwise.
		/// </returns>
		private bool ValidateProperty(
			IStringProperty stringProperty,
			SetStringPropertyEventArgs stringArgs)
		{
			Logger.Log(DebugLevel.STAGE);
			// The result stays false unless the instrument is both connected and idle. A property
			// that is not connected gets an error in the audit trail. One that is connected but
			// busy gets only an informational message.
			bool isValid = false;

			try
			{
				// The value is recorded only when accepted, so a rejected request logs an empty
				// value.
				string value = string.Empty;
				int itemId = Convert.ToInt32(stringProperty.CustomData);
				Item selectedField = ItemCollection.Find((it) => it.ID == itemId);

				// String values have no range check. Connection and idle state are the only
				// conditions here.
				if (m_communicationLayer.IsConnected && m_communicationLayer.DeviceState == DeviceState.Idle)
				{
					value = stringArgs.NewValue;
					isValid = true;
				}
				else if (!m_communicationLayer.IsConnected)
				{
					m_cmDevice.AuditMessage(AuditLevel.Error, PA800PlusResources.Properties.Resources.AuditMessage_InstrumentNotConnected);
				}
				else
				{
					m_cmDevice.AuditMessage(AuditLevel.Message, PA800PlusResources.Properties.Resources.AuditMessage_InstrumentNotIdle);
				}

				Logger.Log(DebugLevel.STAGE,
					$"itemId={selectedField?.ID}, " +
					$"itemData={value}, " +
					$"isValid={isValid}");
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.SILENT, string.Format("{0}", ex));
				throw;
			}

			return isValid;
		}

		/// <summary>
		/// Ensures an instrument is connected, idle and also the value passed is within the item's range 
		/// (when applicable)
		/// </summary>
		/// <param name="doubleProperty">A <see cref="IDoubleProperty"/> containing the minimum allowed 
		/// (CustomData) and the symbol path for the specified double property. This ISymbol will be used to 
		/// correlate the ChromeleonProperty to its T-Not/C-Not change event .</param>
		/// <param name="doubleArgs"><see cref="SetDoublePropertyEventArgs"/>
		/// A DoubleArg containing the user-requested value to set in Chromeleon. If the value is acceptable, 
		/// then this method returns {true}, else {false}.</param>
		/// <returns>
		/// A {true} value only when the attempted double property is acceptable and the instrument is 
		/// connected and Idle. A {false} value otherwise.
		/// </returns>
		private bool ValidateProperty(
			IDoubleProperty doubleProperty,
			SetDoublePropertyEventArgs doubleArgs)
		{
			Logger.Log(DebugLevel.STAGE);

			bool isValid = false;
			try
			{
				// A rejected request logs 0 instead of the requested value.
				double? value = 0.0d;
				int itemId = Convert.ToInt32(doubleProperty.CustomData);
				Item selectedField = ItemCollection.Find((it) => it.ID == itemId);

				if (m_communicationLayer.IsConnected && m_communicationLayer.DeviceState == DeviceState.Idle)
				{
					value = doubleArgs.NewValue;

					string restriction = string.Empty;
					// An item that is not in ItemCollection, or that is not a pressure item, is
					// accepted without a range check. Pressure items are checked against the
					// current pressure unit. The limit is looked up by the property name with
					// "_Pressure" removed, so "Rinse_Pressure" is checked as "Rinse".
					isValid =
						selectedField == null ||
						selectedField.ConventionType != ConventionType.PRESSURE ||
						Util.IsValidPressure(value, PressureUnit,
							doubleProperty.Name.Replace("_Pressure", ""), out restriction);

					// The restriction text comes from the pressure check and explains the limit
					// that was exceeded.
					if (!isValid)
					{
						// Write the below to the Chromeleon Audit Trail
						m_cmDevice.AuditMessage(AuditLevel.Warning, restriction);
					}
				}
				else if (!m_communicationLayer.IsConnected)
				{
					m_cmDevice.AuditMessage(AuditLevel.Error, PA800PlusResources.Properties.Resources.AuditMessage_InstrumentNotConnected);
				}
				else
				{
					m_cmDevice.AuditMessage(AuditLevel.Message, PA800PlusResources.Properties.Resources.AuditMessage_InstrumentNotIdle);
				}

				Logger.Log(DebugLevel.STAGE,
					$"itemId={itemId}, " +
					$"itemData={value}, " +
					$"isValid={isValid}");
			}
			catch (Exception ex)
			{
				Logger.LogError(DebugLevel.SILENT, string.Format("{0}", ex));
				throw;
			}

			return isValid;
		}
	}
}
