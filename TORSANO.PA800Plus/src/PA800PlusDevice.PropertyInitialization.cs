/*
 * Registers the device's properties with the DDK from entries in ItemCollection, and handles
 * several of its property, command and stage callbacks. InitializeMethodEditorItems and
 * InitializeProperties turn each item's metadata (name, description, bounds, digits, units,
 * default) into a typed DDK property. InitializeProperties chooses which items to register by
 * DetectorType, and InitializeTemperatureStruct pairs a setpoint item with a current-value item.
 * Each registered property stores its item ID in CustomData, and PositionProperty_OnSetProperty
 * uses that ID to find the matching property in m_propertyList after writing to the instrument.
 * ProcessMethodStageChange reacts to stage-name transitions by starting the run or delaying
 * termination. The try blocks log any exception they catch and rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;

namespace TORSANO.PA800Plus
{
    #region Device
    internal partial class PA800PlusDevice : IDisposable
    {
        //
        // Methods
        //
        #region Private Methods
        // Modified by Chromeleon device integration wizard.
        private void InitializeMethodEditorItems()
        {
            Logger.Log(DebugLevel.Level1, string.Empty);
            try
            {
                // CommunicationTimeoutAdd
                {
                    // Looks up the metadata item by its fixed ID. The same lookup, create and
                    // configure pattern repeats in each block below. Any exception from a missing
                    // or malformed item goes to the catch at the bottom and aborts the remaining
                    // registrations.
                    var controlGroup = ItemCollection.Find(it => it.ID == 2001);

                    // Creates a two-state property with resource labels, No passed before Yes. The
                    // item name goes through Util.ChromeleonizedString before becoming the
                    // property name.
                    var pCommunicationTimeoutAdd = m_cmDevice.CreateBooleanProperty(
                        Util.ChromeleonizedString(controlGroup.Name),
                        controlGroup.Description,
                        Resources.No,
                        Resources.Yes);
                    // Storing the item ID in CustomData lets the shared Property_OnSetProperty
                    // handler tell which instrument item a write targets.
                    pCommunicationTimeoutAdd.CustomData = controlGroup.ID;
                    pCommunicationTimeoutAdd.Writeable = true;
                    // The default is converted with Convert.ToInt32 on the item's string. "1"
                    // gives 1, a null string gives 0, and text such as "true" throws
                    // FormatException.
                    pCommunicationTimeoutAdd.Update(Convert.ToInt32(controlGroup.DefaultValue));
                    pCommunicationTimeoutAdd.OnSetProperty += Property_OnSetProperty;
                }

                // CoolCassetteHeatsinkFanForever
                {
                    var controlGroup = ItemCollection.Find(it => it.ID == 2002);

                    var pCoolCassetteHeatsinkFanForever =
                        m_cmDevice.CreateBooleanProperty(
                            Util.ChromeleonizedString(controlGroup.Name),
                            controlGroup.Description,
                            Resources.No,
                            Resources.Yes);
                    pCoolCassetteHeatsinkFanForever.CustomData = controlGroup.ID;
                    pCoolCassetteHeatsinkFanForever.Writeable = true;
                    pCoolCassetteHeatsinkFanForever.Update(Convert.ToInt32(controlGroup.DefaultValue));
                    pCoolCassetteHeatsinkFanForever.OnSetProperty += Property_OnSetProperty;
                }

                // EnableAutomaticValidation
                {
                    var controlGroup = ItemCollection.Find(it => it.ID == 2004);

                    var pEnableAutomaticValidation = m_cmDevice.CreateBooleanProperty(
                        Util.ChromeleonizedString(controlGroup.Name),
                        controlGroup.Description,
                        Resources.No,
                        Resources.Yes);
                    pEnableAutomaticValidation.CustomData = controlGroup.ID;
                    pEnableAutomaticValidation.Writeable = true;
                    pEnableAutomaticValidation.Update(Convert.ToInt32(controlGroup.DefaultValue));
                    pEnableAutomaticValidation.OnSetProperty += Property_OnSetProperty;
                }

                // IsFixedCapillary
                {
                    var controlGroup = ItemCollection.Find(it => it.ID == 2005);

                    var pIsFixedCapillary = m_cmDevice.CreateBooleanProperty(
                        Util.ChromeleonizedString(controlGroup.Name),
                        controlGroup.Description,
                        Resources.No,
                        Resources.Yes);
                    pIsFixedCapillary.CustomData = controlGroup.ID;
                    pIsFixedCapillary.Writeable = true;
                    pIsFixedCapillary.Update(Convert.ToInt32(controlGroup.DefaultValue));
                    pIsFixedCapillary.OnSetProperty += Property_OnSetProperty;
                }

                // CapillaryLength
                {
                    // Unlike the blocks above, this block builds an integer property restricted to
                    // a set of values, which are driven by the item's list entries.
                    var spectra = ItemCollection.Find(it => it.ID == 115);

                    // MinValue and MaxValue give the outer integer range. Empty bounds are not
                    // defaulted here as they are in InitializeProperties, so an empty string
                    // throws FormatException.
                    var typeEnum = m_cmDDK.CreateInt(
                        Convert.ToInt32(spectra.MinValue),
                        Convert.ToInt32(spectra.MaxValue));

                    // Each list entry's Value text becomes one legal integer. For example, entries
                    // "20" and "30" give LegalValues {20, 30}, and a non-numeric entry throws
                    // FormatException.
                    var list = new List<int>();
                    foreach (ListItem li in spectra.List)
                        list.Add(Convert.ToInt32(li.Value));
                    typeEnum.LegalValues = list.ToArray();
                    // Enforcement makes the legal-value list, and not only the min/max range,
                    // restrict what can be set.
                    typeEnum.EnforceLegalValues = true;

                    var pListCapillaryLength = m_cmDevice.CreateProperty(
                        Util.ChromeleonizedString(spectra.Name),
                        spectra.Description,
                        typeEnum);

                    pListCapillaryLength.CustomData = spectra.ID;
                    pListCapillaryLength.Writeable = true;
                    // The default must itself parse as an integer; this code does not check
                    // whether it is among LegalValues.
                    pListCapillaryLength.Update(Convert.ToInt32(spectra.DefaultValue));
                    pListCapillaryLength.OnSetProperty += Property_OnSetProperty;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown unchanged. This method does not remove
                // properties created before the failing block.
                Logger.LogError(DebugLevel.Level1, $"{ex}");
                throw;
            }
        }

        // Modified by Chromeleon device integration wizard.
        private void InitializeProperties()
        {
            Logger.Log(DebugLevel.Level1,
                $"detectorType={DetectorType}");
            // Declared outside the try so the catch blocks can report which item, property name
            // and named value were being processed when something threw.
            var item = new Item();
            var tempName = string.Empty;
            var tempNamedValueString = string.Empty;

            try
            {
                // Starts empty. The MS and None cases use it as it is, so for those detector types
                // the loop below skips every item and registers nothing.
                var itemOfInterestList = new List<long>();
                var numberOfItemsRegistered = 0;
                // Each other known detector type selects its own ID list and then jumps to the
                // shared MS/None body with goto case, since C# does not allow falling through from
                // one non-empty case to the next.
                switch (DetectorType)
                {
                    case DetectorType.PDA:
                        itemOfInterestList = m_pdaItemsOfInterest;
                        goto case DetectorType.MS;

                    case DetectorType.UV:
                        itemOfInterestList = m_uvItemsOfInterest;
                        goto case DetectorType.MS;

                    case DetectorType.LIF:
                        itemOfInterestList = m_lifItemsOfInterest;
                        goto case DetectorType.MS;

                    case DetectorType.Unknown:
                        itemOfInterestList = m_detectorUnknownItemsOfInterest;
                        goto case DetectorType.MS;

                    // Any other DetectorType value throws. ArgumentOutOfRangeException derives
                    // from ArgumentException, so the first catch block below logs it.
                    default:
                        throw new ArgumentOutOfRangeException("DetectorType",
                            DetectorType,
                            null);

                    case DetectorType.MS:
                    case DetectorType.None:
                        foreach (var item1 in ItemCollection)
                        {
                            // tempName and item are set before the filter, so after an exception
                            // they name the last item visited, which is the one being registered.
                            tempName = Util.ChromeleonizedString(item1.Name);
                            item = item1;
                            // Only items whose ID is in the selected list get properties; all
                            // other items are skipped without a log entry.
                            if (!itemOfInterestList.Contains(item1.ID)) continue;
                            // Picks the type that decides the property kind. A non-LIST item keeps
                            // its DataType, and a LIST item with entries becomes LISTITEM unless
                            // its Return is BOOLEAN; any other LIST item uses its Return. For
                            // example, LIST with three entries and Return INTEGER gives LISTITEM,
                            // LIST with no entries and Return FLOAT gives FLOAT, and LIST with
                            // entries and Return BOOLEAN gives BOOLEAN.
                            var dataType = item1.DataType != DataType.LIST
                                ? item1.DataType
                                : item1.List.Count > 0 && item1.Return != DataType.BOOLEAN
                                    ? DataType.LISTITEM
                                    : item1.Return;
                            switch (dataType)
                            {
                                // BOOLEAN, FLAGS, LIST and EXECUTE items are only logged and not
                                // counted. This method creates properties only for INTEGER, FLOAT,
                                // STRING and LISTITEM.
                                case DataType.BOOLEAN:

                                    Logger.Log(DebugLevel.Level1,
                                        $"Skipped ItemID={item1.ID}, Name={Util.GetItemName(item1.ID)} because it has data type={dataType}");

                                    break;
                                case DataType.FLAGS:

                                    Logger.Log(DebugLevel.Level1,
                                        $"Skipped ItemID={item1.ID}, Name={Util.GetItemName(item1.ID)} because it has data type={dataType}");

                                    break;
                                case DataType.INTEGER:
                                {
                                    // Empty or null bounds fall back to the full int range. A
                                    // non-numeric bound throws FormatException, which the
                                    // FormatException catch reports together with both bound
                                    // strings.
                                    var minValue = string.IsNullOrEmpty(item1.MinValue)
                                        ? int.MinValue
                                        : Convert.ToInt32(item1.MinValue);
                                    var maxValue = string.IsNullOrEmpty(item1.MaxValue)
                                        ? int.MaxValue
                                        : Convert.ToInt32(item1.MaxValue);
                                    var typeEnum = m_cmDDK.CreateInt(minValue, maxValue);
                                    typeEnum.Unit = item1.Units;
                                    var pInt = m_cmDevice.CreateProperty(
                                        tempName,
                                        item1.Description,
                                        typeEnum);
                                    // Writeable is judged from the item's raw DataType, not the
                                    // derived one. An item declared as LIST is read-only unless
                                    // DirectControl is set, and the setter handler is attached
                                    // only to writeable properties.
                                    pInt.Writeable = item1.DataType != DataType.LIST || item1.DirectControl;
                                    if (pInt.Writeable) pInt.OnSetProperty += Property_OnSetProperty;
                                    pInt.CustomData = item1.ID;
                                    pInt.AuditLevel = Util.ParseAuditLevel(item1.AuditLevel);
                                    // A default that fails int.TryParse (empty, decimal or out of
                                    // range) is ignored, and the property gets no initial Update.
                                    if (int.TryParse(item1.DefaultValue, out var result)) pInt.Update(result);

                                    // Counted only in the branches that create a property, for the
                                    // summary log after the loop.
                                    numberOfItemsRegistered++;
                                    break;
                                }
                                case DataType.FLOAT:
                                {
                                    // Bounds follow the same rule as the INTEGER branch, where
                                    // empty means unbounded. The invariant culture makes "1.5"
                                    // read as one and a half whatever the system locale.
                                    var minValue = string.IsNullOrEmpty(item1.MinValue)
                                        ? double.MinValue
                                        : Convert.ToDouble(item1.MinValue,
                                            CultureInfo.InvariantCulture);
                                    var maxValue = string.IsNullOrEmpty(item1.MaxValue)
                                        ? double.MaxValue
                                        : Convert.ToDouble(item1.MaxValue,
                                            CultureInfo.InvariantCulture);
                                    // Digits gives the number of decimals; an empty value means 0.
                                    var decimals = string.IsNullOrEmpty(item1.Digits)
                                        ? 0
                                        : Convert.ToInt32(item1.Digits);

                                    var typeDouble = m_cmDDK.CreateDouble(minValue,
                                        maxValue,
                                        decimals);

                                    string description;
                                    // Pressure items carry their limits and description in PSI.
                                    // Here the unit, the description text and both limits are
                                    // switched to the configured PressureUnit, and Off is added as
                                    // a named value for 0.
                                    if (item1.ConventionType == ConventionType.PRESSURE)
                                    {
                                        typeDouble.Unit = PA800PlusResources.Enum.GetEnumDescription(PressureUnit);
                                        // Every occurrence of the PSI description text in the item
                                        // description is replaced by the text for the current
                                        // unit.
                                        description = item1.Description.Replace(
                                            PA800PlusResources.Enum.GetEnumDescription(PressureUnit.PSI),
                                            PA800PlusResources.Enum.GetEnumDescription(PressureUnit));
                                        // The limits are converted from the values already stored
                                        // in typeDouble, which are the PSI bounds parsed above.
                                        typeDouble.Minimum = Util.ConvertPSIToCurrentPressureUnit(
                                            typeDouble.Minimum.Value,
                                            PressureUnit,
                                            2);
                                        typeDouble.Maximum = Util.ConvertPSIToCurrentPressureUnit(
                                            typeDouble.Maximum.Value,
                                            PressureUnit,
                                            2);
                                        typeDouble.AddNamedValue(Resources.Off, 0);
                                    }
                                    else
                                    {
                                        typeDouble.Unit = item1.Units;
                                        description = item1.Description;
                                    }

                                    var pDouble = m_cmDevice.CreateProperty(
                                        tempName,
                                        description,
                                        typeDouble);

                                    pDouble.Writeable = item1.DataType != DataType.LIST || item1.DirectControl;
                                    if (pDouble.Writeable) pDouble.OnSetProperty += Property_OnSetProperty;
                                    pDouble.AuditLevel = Util.ParseAuditLevel(item1.AuditLevel);
                                    pDouble.CustomData = item1.ID;
                                    // Only a leading sign and a decimal point are accepted, under
                                    // the invariant culture. "-2.5" parses, while "1e3", "1,000"
                                    // or " 2" fail and leave the property with no initial value.
                                    if (double.TryParse(item1.DefaultValue,
                                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                        CultureInfo.InvariantCulture,
                                        out var result))
                                        pDouble.Update(result);

                                    numberOfItemsRegistered++;
                                    break;
                                }
                                case DataType.STRING:
                                {
                                    // A string property is created with the length argument 30.
                                    // The default is passed to Update as it is, without parsing,
                                    // even when it is empty or null.
                                    var typeString = m_cmDDK.CreateString(30);

                                    var pString = m_cmDevice.CreateProperty(
                                        tempName,
                                        item1.Description,
                                        typeString);
                                    pString.Writeable = item1.DataType != DataType.LIST || item1.DirectControl;
                                    if (pString.Writeable) pString.OnSetProperty += Property_OnSetProperty;
                                    pString.AuditLevel = Util.ParseAuditLevel(item1.AuditLevel);
                                    pString.CustomData = item1.ID;
                                    pString.Update(item1.DefaultValue);

                                    numberOfItemsRegistered++;
                                    break;
                                }
                                case DataType.LIST:

                                    Logger.Log(DebugLevel.Level1,
                                        $"Skipped ItemID={item1.ID}, Name={Util.GetItemName(item1.ID)} because it has data type={dataType}");

                                    break;
                                case DataType.EXECUTE:

                                    Logger.Log(DebugLevel.Level1,
                                        $"Skipped ItemID={item1.ID}, Name={Util.GetItemName(item1.ID)} because it has data type={dataType}");

                                    break;
                                case DataType.LISTITEM:

                                {
                                    // Unlike the INTEGER branch, empty bounds are not defaulted
                                    // here. Convert.ToInt32 returns 0 for a null string and throws
                                    // FormatException for an empty or non-numeric one.
                                    var minValue = Convert.ToInt32(item1.MinValue);
                                    var maxValue = Convert.ToInt32(item1.MaxValue);
                                    var typeEnum = m_cmDDK.CreateInt(minValue, maxValue);
                                    typeEnum.Unit = item1.Units;
                                    // List entries become named values numbered one after another
                                    // from MinValue, in list order. For example, MinValue "1" with
                                    // entries A, B, C gives A=1, B=2, C=3. MaxValue only bounds
                                    // the range and is not checked against the number of entries.
                                    foreach (ListItem listItem in item1.List)
                                    {
                                        var itemName =
                                            Util.ChromeleonizedString(listItem.Value);
                                        // Recorded before AddNamedValue so that, if adding the
                                        // name throws ArgumentException, the catch block logs the
                                        // name that failed.
                                        tempNamedValueString = itemName;
                                        typeEnum.AddNamedValue(itemName, minValue++);
                                    }

                                    var pInt = m_cmDevice.CreateProperty(
                                        tempName,
                                        item1.Description,
                                        typeEnum);
                                    pInt.Writeable = item1.DataType != DataType.LIST || item1.DirectControl;
                                    if (pInt.Writeable) pInt.OnSetProperty += Property_OnSetProperty;
                                    pInt.AuditLevel = Util.ParseAuditLevel(item1.AuditLevel);
                                    pInt.CustomData = item1.ID;
                                    if (int.TryParse(item1.DefaultValue, out var result))
                                        pInt.Update(result);
                                    numberOfItemsRegistered++;
                                    break;
                                }
                                // A data type with no case here throws
                                // ArgumentOutOfRangeException, which the ArgumentException catch
                                // handles.
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        }

                        // Compares the size of the selected ID list with the number of properties
                        // created. The difference covers skipped data types and IDs absent from
                        // ItemCollection.
                        Logger.Log(DebugLevel.Level1,
                            $"DetectorType={DetectorType} has {itemOfInterestList.Count}" +
                            $" items, of which {numberOfItemsRegistered} were registered.");
                        // Each configured ID with no matching item gets its own warning; a missing
                        // ID does not stop initialization.
                        foreach (var item1 in itemOfInterestList)
                            if (ItemCollection.Find(it => it.ID == item1)
                                == null)
                                Logger.LogWarning(DebugLevel.Level1,
                                    $"Could not find item-of-interest.ID={item1} in the ItemCollection.");
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                // The catches run in order: ArgumentException (including
                // ArgumentOutOfRangeException) first, then FormatException, then anything else.
                // Each logs the item context and rethrows.
                Logger.LogError(DebugLevel.Level1,
                    $"ID={item.ID}, Name={tempName}, tempNamedValueString={tempNamedValueString}, exception={ex}");
                throw;
            }
            catch (FormatException ex)
            {
                // Reports the raw bound strings, since converting them is one source of
                // FormatException in the loop.
                Logger.LogError(DebugLevel.Level1,
                    $"ID={item.ID}, MinValue={item.MinValue}, MaxValue={item.MaxValue}, exception={ex}");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Level1,
                    $"propertyList.Count={m_propertyList.Count}, ID={item.ID}, MinValue={item.MinValue}, MaxValue={item.MaxValue}, exception={ex}");
                throw;
            }
        }


        // Modified by Chromeleon device integration wizard.
        private void InitializeTemperatureStruct(long setpointItemId, long currentValueItemId, string helpText)
        {
            Logger.Log(DebugLevel.Level1,
                $"setpointItemId={setpointItemId}, Name={Util.GetItemName(setpointItemId)}, currentValueItemId={currentValueItemId}");
            try
            {
                // Range, digits, units and default all come from the setpoint item; only the
                // struct's name comes from the current-value item.
                var item = ItemCollection.Find(it => it.ID == setpointItemId);

                var currentValueItem = ItemCollection.Find(it => it.ID == currentValueItemId);

                var tempStruct = m_cmDevice.CreateStruct(Util.ChromeleonizedString(currentValueItem.Name), helpText);

                var minValue = string.IsNullOrEmpty(item.MinValue)
                    ? double.MinValue
                    : Convert.ToDouble(item.MinValue, CultureInfo.InvariantCulture);
                var maxValue = string.IsNullOrEmpty(item.MaxValue)
                    ? double.MaxValue
                    : Convert.ToDouble(item.MaxValue, CultureInfo.InvariantCulture);
                var decimals = string.IsNullOrEmpty(item.Digits)
                    ? 0
                    : Convert.ToInt32(item.Digits);

                // One double type object is shared by both standard properties below, so the
                // reading and the setpoint share limits and units.
                var typeEnum = m_cmDDK.CreateDouble(minValue, maxValue, decimals);
                typeEnum.Unit = item.Units;

                // The reading property is not made writeable and gets no handler; its CustomData
                // holds the current-value item ID.
                var pDoubleGet = tempStruct.CreateStandardProperty(StandardPropertyID.Temperature, typeEnum);
                pDoubleGet.CustomData = currentValueItemId;

                // The setpoint is the writeable member. It routes writes to Property_OnSetProperty
                // with the setpoint item ID in CustomData.
                var pDoubleSet = tempStruct.CreateStandardProperty(StandardPropertyID.TemperatureSetpoint, typeEnum);
                pDoubleSet.Writeable = true;
                pDoubleSet.OnSetProperty += Property_OnSetProperty;
                pDoubleSet.CustomData = setpointItemId;
                // Uses the same restricted invariant parse as the FLOAT defaults; a default that
                // fails to parse leaves the setpoint without an initial value.
                if (double.TryParse(item.DefaultValue,
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var result))
                    pDoubleSet.Update(result);
                // Setting the default properties lets the struct itself be set or read as a value,
                // through the setpoint and the reading respectively.
                tempStruct.DefaultSetProperty = pDoubleSet;
                tempStruct.DefaultGetProperty = pDoubleGet;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Level1, $"{ex}");
                throw;
            }
        }


        // Modified by Chromeleon device integration wizard.
        private void InjectInletPositionProperty_OnSetProperty(SetPropertyEventArgs args)
        {
            try
            {
                // Delegates to the shared position handler with the inlet's vial and tray item
                // IDs. The outlet handler below differs only in its IDs and Side.
                PositionProperty_OnSetProperty(args, 17, 19, Side.Inlet);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Level1, $"{ex}");
                throw;
            }
        }

        // Modified by Chromeleon device integration wizard.
        private void InjectOutletPositionProperty_OnSetProperty(SetPropertyEventArgs args)
        {
            try
            {
                PositionProperty_OnSetProperty(args, 18, 20, Side.Outlet);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Level1, $"{ex}");
                throw;
            }
        }

        // Modified by Chromeleon device integration wizard.
        private void LoadCommand_OnCommand(CommandEventArgs args)
        {
            Logger.Log(DebugLevel.Level1, "Name=" + args.Command.Name);
            try
            {
                // When disconnected, only a warning is logged and the command completes without an
                // error.
                if (m_communicationLayer.IsConnected)
                {
                    // The direct command is sent only for a manual run context; a null or
                    // non-manual context does nothing. A false return from SendDirectCommand
                    // becomes an exception, which the catch logs and rethrows.
                    if (args.RunContext != null)
                        if (args.RunContext.IsManual)
                            if (!m_communicationLayer.SendDirectCommand(182))
                                throw new Exception("SendDirectCommand((int)CommandType.MoveTrayToLoadPosition) failed.");
                }
                else
                {
                    Logger.LogWarning(DebugLevel.Level1,
                        "Cannot execute " + args.Command.Name + " when not connected.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Level1, $"{ex}");
                throw;
            }
        }

        // Modified by Chromeleon device integration wizard.
        private void ProcessMethodStageChange(string oldValue, string newValue)
        {
            Logger.Log(DebugLevel.Level1, "oldValue=" + oldValue + " to newValue=" + newValue);

            try
            {
                // Stage names are compared as exact, case-sensitive strings. This check is
                // separate from the if/else chain below, but no transition can match both, because
                // their new stages differ.
                if (oldValue == "InstrumentSetup" && newValue == "InjectPreparation")

                    // This is to handle case for "ModifyAndRun" option. In which ChromeLeon discards current sequence and run from the beginning with new sequence. (ModifyAndRun: Modifies sequence based on current run method settings and the start running with new sequence)
                    OnInstrumentSetupFinished();

                // Entering StartRun from any other stage, or moving from InjectPreparation to Run,
                // sets DelayTermination on the device and calls DelayTermination with "Run". A
                // repeated StartRun, where the old and new values are equal, does nothing.
                if (oldValue != newValue && newValue == "StartRun")
                {
                    m_cmDevice.DelayTermination = true;
                    DelayTermination(true, "Run");
                }
                // This is to handle case for "ModifyCurrentMethodAndRun" option. In which ChromeLeon transit "InstrumentSetup" stage first than to InjectPreparation
                else if (oldValue == "InjectPreparation" && newValue == "Run")
                {
                    m_cmDevice.DelayTermination = true;
                    DelayTermination(true, "Run");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Level1, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Starts the run by calling RunCommand_OnCommand directly, with a null run context and a
        /// retention time of 0. The run handler therefore executes inside the stage-change call
        /// that reported the end of instrument setup.
        /// </summary>
        private void OnInstrumentSetupFinished()
        {
            Logger.LogInfo(DebugLevel.Level1, string.Empty);
            // Execute Run Command using existing RunCommand_OnCommand function.
            var args = new CommandEventArgs(m_runCommand, null, new RetentionTime(0));
            RunCommand_OnCommand(args);
        }

        // Added/Modified by Chromeleon device integration wizard.
        private void PositionProperty_OnSetProperty(SetPropertyEventArgs args,
            long vialItemId,
            long trayItemId,
            Side side)
        {
            // Acts only when the property is an int property, the arguments are int arguments and
            // a new value is present; otherwise the method returns without doing anything.
            if (args.Property is IIntProperty intProperty)
                if (args is SetIntPropertyEventArgs intArgs)
                    if (intArgs.NewValue != null)
                    {
                        Logger.Log(DebugLevel.Level1,
                            $"ValueType={args.Property.ValueType}, Name={intProperty.Name}, Owner={intProperty.Owner.Name}, Value={intArgs.NewValue}");

                        // The chosen integer is mapped back to the name of its named value. That
                        // text is what gets converted into vial and tray numbers.
                        var tempValue = intProperty.DataType.NamedValues.Find((int)intArgs.NewValue).Name;

                        TrayType sampleTrayType;
                        TrayType bufferType;
                        // Inlet and outlet keep separate sample and buffer tray types, and the
                        // conversion below depends on them.
                        if (side == Side.Inlet)
                        {
                            sampleTrayType = m_inletSampleTrayType;
                            bufferType = InletBufferTrayType;
                        }
                        else
                        {
                            sampleTrayType = m_outletSampleTrayType;
                            bufferType = OutletBufferTrayType;
                        }

                        // If the text cannot be converted, nothing is sent to the instrument.
                        if (Util.ConvertToNumericTrayAndVial(tempValue,
                            sampleTrayType,
                            bufferType,
                            out var vialValue,
                            out var trayValue,
                            out var trayType))
                        {
                            // Vial and tray are written separately, and the tray write is tried
                            // even if the vial write failed. Each mirror property in
                            // m_propertyList, matched by CustomData, is updated only when its own
                            // write succeeded, and the null-conditional skips the update when no
                            // property carries that item ID.
                            if (SetInstrumentItem(vialItemId, vialValue, args))
                                ((IIntProperty)m_propertyList.Find(prop => (long)prop.CustomData == vialItemId))?.Update(vialValue);

                            if (SetInstrumentItem(trayItemId, trayValue, args))
                                ((IIntProperty)m_propertyList.Find(prop => (long)prop.CustomData == trayItemId))?.Update(trayValue);

                        }
                    }
        }
        #endregion
    }
    #endregion
}
