/*
 * Helpers for the Chromeleon device that translate values between the data system and the
 * instrument. ConvertItemDataIfNeeded maps scan rates to list indexes and formats FLOAT values as
 * rounded invariant strings. GetCommandStepTime decides which timed command steps keep their
 * retention time. GetCommandParameter and GetDataFromCommandStep pull a parameter value out of a
 * program step or a manual command. The remaining methods read per-sample injection variables,
 * build the SI/BI tray layout description, toggle delayed termination and send the vial
 * positioning command. They share m_cmDevice, m_communicationLayer, m_injectionHandler, the
 * configured tray types and PressureUnit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

using Mivotor.Chromeleon.Symbols;
using DataType = TORSANO.PA800PlusResources.DataType;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;
using Util = TORSANO.PA800PlusResources.Util;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// This partial class implements the Chromeleon device.
    /// </summary>
    internal partial class PA800PlusDevice : IDisposable
    {
        #region internals

        // No item id of the detector's rise (response) time is known: no item has this id, so the
        // Rise_Time case below never applies.
        private const long RiseTimeItemId = -1;

        /// <summary>
        /// Rewrites itemData and itemTime in place. It runs in two stages: first a per-item switch,
        /// then FLOAT formatting. An InvalidCastException is swallowed and leaves itemData as it
        /// was before the failing cast. Any other exception is logged and rethrown.
        /// </summary>
        private void ConvertItemDataIfNeeded(Item item, ref object itemData, ref float itemTime)
        {
            Logger.Log(DebugLevel.Verbose, $"before conversion: item.ID={item.ID}, item.DataType={item.DataType}, itemData={itemData}, itemTime={itemTime}");

            try
            {
                switch (item.ID)
                {
                    // A double is formatted with "0.##", so 4.0 becomes "4" and 2.5 becomes "2.5".
                    // That text is matched against the Value of each entry in the item's list, and
                    // the matching position replaces itemData. If no entry matches, the raw double
                    // is kept. Unlike the two rate cases below, 0 is looked up like any other
                    // rate.
                    case (long)Constants.SpectralScanRateItemId:
                        if (itemData != null)
                        {
                            string spectralScanRate = ((double)itemData).ToString("0.##", CultureInfo.InvariantCulture);
                            int index = item.List.ListItemCollection.FindIndex(rate => rate.Value == spectralScanRate);
                            if (index > -1)
                            {
                                itemData = index;
                                Logger.Log(DebugLevel.Verbose, $"SpectralRate was converted from {spectralScanRate} [Hz] to index={itemData}");
                            }
                            else
                            {
                                Logger.LogWarning(DebugLevel.Errors, $"Could not convert SpectralRate={spectralScanRate} [Hz] to index.");
                            }
                        }
                        break;
                    // Same lookup as the spectral rate, but a formatted value of "0" is not
                    // searched for. It maps directly to index 0, the "Off" entry. A boxed int
                    // instead of a double fails the cast and lands in the InvalidCastException
                    // handler.
                    case (long)Constants.ChannelScanRateItemId:
                        if (itemData != null)
                        {
                            string channelScanRate = ((double)itemData).ToString("0.##", CultureInfo.InvariantCulture);

                            if (channelScanRate != "0")
                            {
                                int index = item.List.ListItemCollection.FindIndex(rate => rate.Value == channelScanRate);
                                if (index > -1)
                                {
                                    itemData = index;
                                    Logger.Log(DebugLevel.Verbose, $"ChannelRate was converted from {channelScanRate} [Hz] to index={itemData}");
                                }
                                else
                                {
                                    Logger.LogWarning(DebugLevel.Errors, $"Could not convert ChannelRate={channelScanRate} to index.");
                                }
                            }
                            else
                            {
                                itemData = 0;// "Off"
                            }
                        }
                        break;
                    // Here itemData must be a boxed int. A boxed double fails the cast, is caught
                    // below and left unchanged. For example, 20 becomes "20" and is looked up in
                    // the list, while 0 maps to index 0.
                    case (long)Constants.ArrayScanRateItemId:
                        if (itemData != null)
                        {
                            string arrayScanRate = ((int)itemData).ToString(CultureInfo.InvariantCulture);

                            if (arrayScanRate != "0")
                            {
                                int index = item.List.ListItemCollection.FindIndex(rate => rate.Value == arrayScanRate);
                                if (index > -1)
                                {
                                    itemData = index;
                                    Logger.Log(DebugLevel.Verbose, $"ArrayScanRate was converted from {arrayScanRate} [Hz] to index={itemData}");
                                }
                                else
                                {
                                    Logger.LogWarning(DebugLevel.Errors, $"Could not convert ArrayScanRate={arrayScanRate} to index.");
                                }
                            }
                            else
                            {
                                itemData = 0;// "Off"
                            }
                        }
                        break;
                    case RiseTimeItemId:
                        // Workaround for Rise_Time or "response time" configured at Parameters > Detector tab
                        itemTime += 0.33f;
                        break;
                }

                // Runs for every FLOAT item after the switch. Only a boxed double is formatted; a
                // float, an int or a string is logged as an error and left as it is.
                if ((item.DataType == DataType.FLOAT) && (itemData != null))
                {
                    double value;
                    // verify if itemData is a double value
                    if (itemData is double)
                    {
                        value = (double)itemData;
                        if (item.ConventionType == ConventionType.PRESSURE)
                        {
                            // Only PRESSURE items are passed through the unit conversion, using
                            // the current PressureUnit setting, before rounding.
                            value = Util.ConvertCurrentPressureUnitToPSI(value, PressureUnit);
                        }

                        // Math.Round accepts only 0 to 15 digits. A Digits value outside that
                        // range throws, and the general handler below logs and rethrows it.
                        int digits = Convert.ToInt32(item.Digits);

                        value = Math.Round(value, digits);

                        // The format always shows at least one decimal. With digits 3 it is
                        // "0.0##", so 1.23456 rounds to 1.235 and prints "1.235". With digits 0 it
                        // is "0.0", so 2.6 rounds to 3 and prints "3.0".
                        string format = "0.0" + new String('#', digits > 0 ? digits - 1 : 0);
                        itemData = value.ToString(format, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.Errors, $"Unable to parse itemId={item.ID}, itemData={itemData} itemData.Type={itemData.GetType()} to double");
                    }
                }

            }
            catch (InvalidCastException)
            {
                // The failed value is only logged; itemData keeps its pre-cast content and the
                // method still reaches the final log line.
                if (itemData != null)
                {
                    Logger.LogError(DebugLevel.Errors, $"Invalid cast: itemId={item.ID}, itemData={itemData}, itemData.Type={itemData.GetType()}");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception}");
                throw;
            }

            Logger.Log(DebugLevel.Verbose, $"after  conversion: item.ID={item.ID}, item.DataType={item.DataType}, itemData={itemData}, itemTime={itemTime}");
        }

        /// <summary>
        /// Delaying sets TerminationTimeout to Int32.MaxValue before raising DelayTermination;
        /// releasing sets it to 0. The call does nothing when m_cmDevice is null.
        /// </summary>
        private void DelayTermination(bool delayTermination, string reason)
        {
            if (m_cmDevice != null)
            {
                Logger.LogInfo(DebugLevel.Errors, $"reason={reason}, delayTermination={delayTermination}");
                m_cmDevice.TerminationTimeout = delayTermination ? Int32.MaxValue : 0;
                m_cmDevice.DelayTermination = delayTermination;
            }
        }

        /// <summary>
        /// A false return from SendDirectCommand is turned into an exception. That exception, and
        /// any thrown by the communication layer, is logged and rethrown, so callers see every
        /// failure as an exception.
        /// </summary>
        private void ExecuteVialPositioning([Localizable(false)] string reason)
        {
            Logger.Log(DebugLevel.Errors, reason ?? "");
            try
            {
                if (!m_communicationLayer.SendDirectCommand((int)CommandType.ExecuteVialPositioning))
                {
                    throw new Exception("communicationLayer.SendDirectCommand((int)CommandType.ExecuteVialPositioning) failed.");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception}");
                throw;
            }
        }

        /// <summary>
        /// Returns an empty string when the injection handler supplies no builder. Otherwise it
        /// adds tray "SI" at the origin with a 110 by 140 rectangle, then tray "BI" at offset 150
        /// with a 110 by 110 rectangle. Sample locations start at index 1, and the helper reports
        /// the next free index so buffer locations continue the numbering. An unsupported tray type
        /// throws ArgumentException, which is logged and rethrown, so no description is returned.
        /// </summary>
        private string GenerateTrayDescription()
        {
            Logger.LogInfo(DebugLevel.Errors, string.Empty);

            IRackLayoutDescriptionBuilder builder = m_injectionHandler.CreateRackLayoutDescriptionBuilder();
            if (builder == null)
            {
                return string.Empty;
            }

            try
            {
                const int FirstUsableLocationIndexInPlateA = 1;
                int firstUsableLocationIndexInPlateB;

                ITray tray = builder.AddTray("SI", 0, 0);
                tray.SetRectangularForm(0, 0, 110, 140);
                switch (m_inletSampleTrayType)
                {
                    case TrayType.Tray8x6:
                        // firstUsableLocationIndexInPlateB is assigned only through these out
                        // parameters. The default branch throws, so the value is always set before
                        // the buffer tray uses it.
                        AddSampleTray(ref tray, FirstUsableLocationIndexInPlateA, out firstUsableLocationIndexInPlateB);
                        break;

                    case TrayType.Tray96PositionOrNoTray:
                        Add96WellPlate(ref tray, FirstUsableLocationIndexInPlateA, out firstUsableLocationIndexInPlateB);
                        break;

                    default:
                        throw new ArgumentException($"TrayType={m_inletSampleTrayType} is invalid for this position.", nameof(m_inletSampleTrayType));
                }

                tray = builder.AddTray("BI", 0, 150);
                tray.SetRectangularForm(0, 0, 110, 110);
                // Only TrayType.Tray6x6 is accepted for the buffer position; any other configured
                // type throws.
                if (InletBufferTrayType == TrayType.Tray6x6)
                {
                    AddBufferTray(ref tray, firstUsableLocationIndexInPlateB);
                }
                else
                {
                    throw new ArgumentException($"TrayType={InletBufferTrayType} is invalid for this position.", nameof(InletBufferTrayType));
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception}");
                throw;
            }

            return builder.Description;
        }

        /// <summary>
        /// Extracts a value only when the command has exactly one child symbol. With zero or
        /// several children it returns the default "1". When extraction fails, the exception is
        /// logged and raised as an error audit message rather than rethrown. In that case the
        /// result is whatever GetDataFromCommandStep left in itemData.
        /// </summary>
        private object GetCommandParameter(ICommandStep commandStep)
        {
            Logger.LogInfo(DebugLevel.Errors, "Command=" + commandStep.Command.Name);

            object itemData = "1";
            try
            {
                if (commandStep.Command.Children.Count() == 1)
                {
                    ISymbol symbol = commandStep.Command.Children.First();
                    long? itemId = null;
                    if (!GetDataFromCommandStep(commandStep, symbol, out itemId, out itemData))
                    {
                        throw new Exception("Failed to extract values from Command=" + commandStep.Command.Name);
                    }
                }
                else
                {
                    Logger.LogInfo(DebugLevel.Verbose, $"Command {commandStep.Command.Name} has {commandStep.Command.Children.Count()} children");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception}");
                m_cmDevice.AuditMessage(AuditLevel.Error, exception.Message);
            }

            return itemData;
        }

        /// <summary>
        /// Starts from the step's retention minutes converted to float. A result of -1 marks a step
        /// whose time is not used. CustomData must be a boxed long; anything else throws
        /// InvalidCastException, which is logged and rethrown.
        /// </summary>
        private float GetCommandStepTime(ICommandStep commandStep, ref bool timeProgramTimeZeroPassed)
        {
            float itemTime = Convert.ToSingle(commandStep.Retention.Minutes);

            try
            {
                long commandId = (long)commandStep.Command.CustomData;

                switch (commandId)
                {
                    case (long)Constants.SeparateItemId:            // 42
                        // the command has to be executed at time zero
                        timeProgramTimeZeroPassed = true;
                        itemTime = Convert.ToSingle(commandStep.Retention.Minutes);
                        break;
                    case (long)Constants.AutoZeroItemId:   // 1
                    case (long)Constants.RinseItemId:        // 16
                    case (long)Constants.TimeProgramPauseItemId:  // 139
                        // For example, a Rinse step at 0.5 min before the Separate step yields -1,
                        // while the same step after Separate yields 0.5.
                        if (timeProgramTimeZeroPassed)
                        {
                            itemTime = Convert.ToSingle(commandStep.Retention.Minutes);
                        }
                        else
                        {
                            itemTime = -1;
                        }
                        break;
                    // Values not handled correctly by the CE: Assign to -1. Ignore the settings.
                    case (long)Constants.InjectItemId:   // 28    
                    case (long)Constants.SetChannelParamsItemId:     // 123
                        itemTime = -1;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception}");
                throw;
            }
            Logger.LogInfo(DebugLevel.Errors, $"commandName={commandStep.Command.Name}, commandId={commandStep.Command.CustomData}, commandStep.Retention.Minutes={commandStep.Retention.Minutes}, returnValue={itemTime}");
            return itemTime;
        }

        /// <summary>
        /// All three out values are reset to null first. The method returns true whenever
        /// samplePreflight is non-null, even if neither custom variable is found. A null preflight
        /// is logged, sent as an audit message and returns false. A NotSupportedException also
        /// returns false, possibly with some out values already filled. Other exceptions are
        /// rethrown.
        /// </summary>
        private bool GetCurrentSampleInjectInfo(ISamplePreflight samplePreflight, out string inletPosition, out string outletPosition, out double? duration)
        {
            bool returnValue = false;
            inletPosition = null;
            outletPosition = null;
            duration = null;
            try
            {
                if (samplePreflight != null)
                {
                    // The variable is matched by exact name. It is used only when its type is
                    // Symbol; otherwise outletPosition stays null. A null variable collection also
                    // leaves it null.
                    ICustomVariable outletPositionProperty = samplePreflight.CustomInjectionVariables?.Find(var => var.Name == "Outlet_Position");
                    if (outletPositionProperty != null && outletPositionProperty.Type == CustomVariableType.Symbol)
                    {
                        outletPosition = outletPositionProperty.Text;
                        Logger.LogInfo(DebugLevel.Errors, "outletPosition.Text=" + outletPositionProperty.Text);
                    }
                    else
                    {
                        Logger.LogWarning(DebugLevel.Verbose, $"outletPositionProperty == null?:{outletPositionProperty == null}, outletPositionProperty.Type={outletPositionProperty?.Type}");
                    }

                    inletPosition = samplePreflight.Position;
                    Logger.LogInfo(DebugLevel.Errors, "inletPosition=" + inletPosition);

                    ICustomVariable durationProperty = samplePreflight.CustomInjectionVariables?.Find(var => var.Name == "Inject_Duration");
                    // All three conditions must hold: the variable exists, has a number and is of
                    // Number type. Otherwise duration stays null.
                    if (durationProperty != null && durationProperty.Number.HasValue && (durationProperty.Type == CustomVariableType.Number))
                    {
                        duration = Convert.ToDouble(durationProperty.Number.Value);
                        Logger.LogInfo(DebugLevel.Errors, $"durationProperty.Number={durationProperty.Number}");
                    }
                    else
                    {
                        Logger.LogWarning(DebugLevel.Verbose, $"durationProperty?.Number == null?:{(durationProperty?.Number == null)}, durationProperty.Type={durationProperty?.Type}");
                    }
                    returnValue = true;
                }
                else
                {
                    string errorMessage = Resources.AuditMessage_No_Sequence_Sample_Info_available;
                    Logger.LogError(DebugLevel.Errors, errorMessage);
                    m_cmDevice.AuditMessage((AuditLevel)(-16), errorMessage);
                }
            }
            catch (NotSupportedException exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception.ToString()}");
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception.ToString()}");
                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// Accepts either an ICommandStep or a CommandEventArgs. Any other object returns false
        /// with itemId 0 and itemValue "1". The item id comes from the parameter's CustomData cast
        /// to Int64?. If that cast, or a null symbol, throws, the exception is caught and false is
        /// returned, so no exception ever leaves this method.
        /// </summary>
        private static bool GetDataFromCommandStep(object commandValues, ISymbol symbol, out Int64? itemId, out object itemValue)
        {
            bool returnValue = false;
            itemId = 0;
            itemValue = "1";

            try
            {
                ICommandStep commandStep = commandValues as ICommandStep;
                CommandEventArgs commandEventArgs;

                if (commandStep != null)
                {
                    switch (symbol)
                    {
                        // The int case copies the value without a null check. A null value
                        // therefore makes itemValue null and the result false. The double and
                        // string cases instead keep the default "1" in that situation.
                        case IIntParameter p:
                            IIntParameterValue iv = commandStep.ParameterValue(p) as IIntParameterValue;
                            if (iv == null)
                            {
                                break;
                            }
                            itemId = (Int64?)p.CustomData;
                            itemValue = iv.Value;
                            returnValue = itemValue != null;
                            break;
                        case IDoubleParameter p:
                            IDoubleParameterValue dv = commandStep.ParameterValue(p) as IDoubleParameterValue;
                            if (dv == null)
                            {
                                break;
                            }
                            // itemId is set before the value check, so a step with no value
                            // returns false with a real id and itemValue "1".
                            itemId = (Int64?)p.CustomData;
                            if (dv.Value != null)
                            {
                                itemValue = dv.Value;
                                returnValue = itemValue != null;
                            }
                            break;
                        case IStringParameter p:
                            IStringParameterValue sv = commandStep.ParameterValue(p) as IStringParameterValue;
                            if (sv == null)
                            {
                                break;
                            }
                            itemId = (Int64?)p.CustomData;
                            if (sv.Value != null)
                            {
                                itemValue = sv.Value;
                                returnValue = itemValue != null;
                            }
                            break;
                        default:
                            Logger.LogWarning(DebugLevel.Errors, $"Unexpected symbol type: {symbol.Type}");
                            break;
                    }
                }
                else if ((commandEventArgs = commandValues as CommandEventArgs) != null) // used for manual control 
                {
                    // This switch mirrors the one above for manual control. A change to how one
                    // kind of parameter is read must be made in both branches.
                    switch (symbol)
                    {
                        case IIntParameter p:
                            IIntParameterValue iv = commandEventArgs.ParameterValue(p) as IIntParameterValue;
                            if (iv == null)
                            {
                                break;
                            }
                            itemId = (Int64?)p.CustomData;
                            itemValue = iv.Value;
                            returnValue = itemValue != null;
                            break;
                        case IDoubleParameter p:
                            IDoubleParameterValue dv = commandEventArgs.ParameterValue(p) as IDoubleParameterValue;
                            if (dv == null)
                            {
                                break;
                            }
                            itemId = (Int64?)p.CustomData;
                            if (dv.Value != null)
                            {
                                itemValue = dv.Value;
                                returnValue = itemValue != null;
                            }
                            break;
                        case IStringParameter p:
                            IStringParameterValue sv = commandEventArgs.ParameterValue(p) as IStringParameterValue;
                            if (sv == null)
                            {
                                break;
                            }
                            itemId = (Int64?)p.CustomData;
                            if (sv.Value != null)
                            {
                                itemValue = sv.Value;
                                returnValue = itemValue != null;
                            }
                            break;
                        default:
                            // Any symbol that is not an int, double or string parameter is logged
                            // and leaves the result false.
                            Logger.LogWarning(DebugLevel.Errors, $"Unexpected symbol type: {symbol.Type}");
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.Errors, $"{exception}");
                returnValue = false;
            }

            return returnValue;
        }
        #endregion
    }
}
