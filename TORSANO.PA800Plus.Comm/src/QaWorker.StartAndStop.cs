/*
 * Starts and stops the worker's connection to the instrument, and builds the per-step
 * vial-increment records for a method. Start starts or replaces the request thread and waits until
 * it is alive. It then connects through m_comm and rebuilds the item tables. Stop kills the
 * threads, marks the device disconnected, raises StatusChanged and clears the command and item
 * lists before it disconnects. Each shared list is touched through LockedAction.ExecuteAction with
 * its own lock object, and a failed call is only logged. AddItemToIncrementDictionary reads a
 * method step's XML, resolves inlet and outlet trays through the tray-type lookups, and stores an
 * IncrementVial under a composite key; the other helpers compute a one-byte checksum, check a
 * method's version and detector, and map status bits to flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using TORSANO.PA800Plus.Comm.structs;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800Plus.Comm
{
    internal partial class QaWorker : IDisposable
    {
        /// <summary>
        /// Creates m_incrementVials when it is null and empties it otherwise, and resets
        /// m_currentMethodChecksum to empty in both cases. All of this runs inside the lambda
        /// passed to ExecuteAction with m_lockIncrementVialList. Unlike ResetIncrementDictionary,
        /// it leaves a dictionary in place whenever the lambda runs. A failed ExecuteAction or an
        /// exception is only logged.
        /// </summary>
        internal void InitializeIncrementDictionary()
        {
            Logger.Log(DebugLevel.Method);

            try
            {
                string action;
                // ExecuteAction reports failure through its return value and fills action. A false
                // result is logged and the method returns normally, so callers cannot tell that
                // the dictionary was not prepared.
                if (LockedAction.ExecuteAction(() =>
                {
                    Logger.Log(DebugLevel.Info, "listOfIncrementVials initialized", null);
                    m_currentMethodChecksum = string.Empty;
                    if (m_incrementVials == null)
                    {
                        m_incrementVials = new Dictionary<string, IncrementVial>();
                    }
                    else
                    {
                        Logger.Log(DebugLevel.Info, "listOfIncrementVials cleared", null);
                        // Clearing keeps the same dictionary object rather than replacing it.
                        m_incrementVials.Clear();
                    }
                }, m_lockIncrementVialList, out action) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Drops the loaded-method state. IsMethodLoaded is cleared before the lists are touched,
        /// then direct commands and method items are cleared, each under its own lock.
        /// Configuration items, other items and the increment dictionary are left as they are. It
        /// returns true even when an ExecuteAction call fails, because that is only logged; false
        /// comes only from an exception.
        /// </summary>
        internal bool Reset()
        {
            Logger.Log(DebugLevel.Method);

            try
            {
                IsMethodLoaded = false;

                string action;
                // The null-conditional call makes a null list a no-op instead of an exception.
                if (LockedAction.ExecuteAction(() => { m_directCommands?.Clear(); }, m_lockDirectCommandList, out action) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action);
                }

                string action2;
                // Method items use a separate lock from direct commands, so the two clears are not
                // done as one step.
                if (LockedAction.ExecuteAction(() => { m_methodItems?.Clear(); }, m_lockMethodItemList, out action2) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action2);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
                return false;
            }
        }

        /// <summary>
        /// Empties the increment dictionary and resets the stored method checksum under
        /// m_lockIncrementVialList. A null dictionary stays null here;
        /// InitializeIncrementDictionary is the path that creates it.
        /// </summary>
        internal void ResetIncrementDictionary()
        {
            Logger.Log(DebugLevel.Method);

            try
            {
                string action;
                if (LockedAction.ExecuteAction(() => {
                    m_incrementVials?.Clear();
                    m_currentMethodChecksum = string.Empty;
                }, m_lockIncrementVialList, out action) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Sets RunIndex back to -1. Any exception from the property setter is logged and
        /// swallowed.
        /// </summary>
        internal void ResetRunIndex()
        {
            Logger.Log(DebugLevel.Method);

            try
            {
                Logger.Log(DebugLevel.Method, "RunIndex = -1", null);
                RunIndex = -1;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Returns true only when this call opened the connection and rebuilt the item tables. If
        /// m_comm is null or IsConnected is already true, the request thread is still started but
        /// the method returns false with permanentFailure false. permanentFailure becomes true only
        /// for a FileNotFoundException thrown anywhere in the try block. Any other exception also
        /// returns false but leaves it false.
        /// </summary>
        internal bool Start(int primaryAddress, List<long> itemsToInitialize, out bool permanentFailure)
        {
            bool success = false;
            permanentFailure = false;

            try
            {
                // Cleared before the request thread is started or replaced, so the new run begins
                // with the flag false.
                m_shouldStop = false;

                Logger.Log(DebugLevel.Method, string.Format("RequestWorker.ThreadState : {0}", m_requestWorker.ThreadState), null);
                // Only Unstarted and Stopped threads are acted on; a thread in any other state,
                // such as Running or WaitSleepJoin, is left alone. A Thread object that has
                // stopped cannot be started again, so the Stopped case builds a new Thread on
                // SendRequests.
                switch (m_requestWorker.ThreadState)
                {
                    case ThreadState.Unstarted:
                        m_requestWorker.Start();
                        m_requestWorker.Priority = ThreadPriority.Normal;
                        break;
                    case ThreadState.Stopped:
                        m_requestWorker = new Thread(SendRequests) { Name = "requestWorker thread" };
                        m_requestWorker.Start();
                        m_requestWorker.Priority = ThreadPriority.Normal;
                        break;
                }

                // Waits until the request thread reports alive, so nothing below runs before it
                // exists. This loop yields the processor and ends if the thread has already ended.
                do
                {
                    Thread.Yield();
                } while (m_requestWorker.IsAlive == false &&
                         (m_requestWorker.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) == 0);

                if (m_comm != null && IsConnected == false)
                {
                    Logger.Log(DebugLevel.Method, ": mComm.Connect", null);

                    if (m_comm.Connect(primaryAddress))
                    {
                        // When the address changes, the cached values of the previous address are
                        // dropped. The Count check below then sees 0 and rebuilds the
                        // configuration items. With the same address, the items are kept.
                        if (PrimaryAddress != primaryAddress)
                        {
                            ItemValues.Items.Clear();
                        }

                        PrimaryAddress = primaryAddress;
                        IsMethodLoaded = false;
                        // Run and method state are reset right after connecting, before
                        // configuration and items are built.
                        StopRun();

                        // A null or empty Configuration skips InitializeConfigXML entirely.
                        if (string.IsNullOrEmpty(Configuration) == false)
                        {
                            InitializeConfigXML(Configuration);
                        }

                        // For example, with StatusItemsCount 50 and 50 or more items already
                        // present, itemsToInitialize is not used at all.
                        if (ItemValues.Items.Count < StatusItemsCount)
                        {
                            CreateConfigurationItems(itemsToInitialize);
                        }

                        CreateOtherItems();
                        // Writes the primary address as text into the banner item with ID 6000.
                        UpdateBannerItem(Convert.ToInt32(6000L), PrimaryAddress.ToString());
                        // ActualStatus, AllValues and BitsState start empty for the new
                        // connection; Stop later reports ActualStatus in its StatusChanged event.
                        ActualStatus = string.Empty;
                        AllValues = string.Empty;
                        BitsState = string.Empty;

                        success = true;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // The FileNotFoundException catch has to come before the general Exception catch,
                // because C# rejects the reverse order. It is the only path that sets
                // permanentFailure.
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
                permanentFailure = true;
                success = false;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Shuts down in a fixed order. Threads are killed first, then the state is set to
        /// Disconnected and announced. Next the direct-command, configuration, method and other
        /// item lists are cleared, each under its own lock, and only then is m_comm disconnected.
        /// ItemValues.Items, the increment dictionary and RunIndex are not touched. An exception
        /// skips the remaining steps and is logged.
        /// </summary>
        internal void Stop()
        {
            Logger.Log(DebugLevel.Method);

            try
            {
                KillThreads();
                IsMethodLoaded = false;

                Logger.Log(DebugLevel.Method, " - IsMethodLoaded = false", null);

                ItemValues.DeviceState.Description = "Disconnected.";
                ItemValues.DeviceState.Value = (long)PA800PlusResources.Enums.DeviceState.Disconnected;

                // The DeviceState property is set only inside this check, so with no subscribers
                // only ItemValues.DeviceState records Disconnected.
                if (StatusChanged != null)
                {
                    DeviceState = PA800PlusResources.Enums.DeviceState.Disconnected;
                    StatusChanged(this, new StatusChangedEventHandlerArgs
                    {
                        DeviceState = DeviceState,
                        Status = ActualStatus
                    });
                }

                string action1;
                if (LockedAction.ExecuteAction(() => { m_directCommands?.Clear(); }, m_lockDirectCommandList, out action1) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action1);
                }

                string action;
                // Configuration items are cleared here but not in Reset.
                if (LockedAction.ExecuteAction(() => { m_configurationItems?.Clear(); }, m_lockConfigurationItemList, out action) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action);
                }

                string action2;
                if (LockedAction.ExecuteAction(() => { m_methodItems?.Clear(); }, m_lockMethodItemList, out action2) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action2);
                }

                string action3;
                if (LockedAction.ExecuteAction(() => { m_otherItems?.Clear(); }, m_lockOtherItemsList, out action3) == false)
                {
                    Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action3);
                }

                // Disconnect comes last, after the lists are empty; a null m_comm skips it.
                m_comm?.Disconnect();
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Maps an index to an inlet tray code: 0 gives "BI" and 1 gives "SI". Any other index
        /// returns an empty string without a lookup. AddItemToIncrementDictionary passes either
        /// m_injectionType.TrayType or a parsed tray index.
        /// </summary>
        string ActualInletTrayType(int index)
        {
            string retVal = string.Empty;

            try
            {
                if (index == 0)
                {
                    retVal = ActualTrayType("BI");
                }
                else if (index == 1)
                {
                    retVal = ActualTrayType("SI");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }

            return retVal;
        }

        /// <summary>
        /// Same mapping for outlets: 0 gives "BO", 1 gives "SO", and anything else returns empty.
        /// </summary>
        string ActualOutletTrayType(int index)
        {
            string retVal = string.Empty;

            try
            {
                if (index == 0)
                {
                    retVal = ActualTrayType("BO");
                }
                else if (index == 1)
                {
                    retVal = ActualTrayType("SO");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }

            return retVal;
        }

        /// <summary>
        /// Reads the current value of a fixed status item for each tray code: BI reads item 155, SI
        /// 156, BO 157 and SO 158, each by a linear Find over ItemValues.Items. An unknown code or
        /// a missing item returns an empty string, which AddItemToIncrementDictionary logs as an
        /// error. The cast to List&lt;typeItem&gt; has to succeed; otherwise the exception is
        /// logged and empty is returned.
        /// </summary>
        string ActualTrayType(string tray)
        {
            string retVal = string.Empty;

            try
            {
                switch (tray)
                {
                    case "BI":
                        {
                            typeItem item = ((List<typeItem>)ItemValues.Items.ItemCollection).Find(it => { return it.ID == 155L; });
                            if (item != null)
                            {
                                retVal = item.Value;
                            }

                            // The log records whether the item was missing, so an absent item can
                            // be told apart from one whose value is empty.
                            Logger.Log(DebugLevel.Method, string.Format(" - item==null ={0} BI TrayType={1}", item == null, retVal), null);
                        } break;

                    case "SI":
                        {
                            typeItem item = ((List<typeItem>)ItemValues.Items.ItemCollection).Find(it => { return it.ID == 156L; });
                            if (item != null)
                            {
                                retVal = item.Value;
                            }

                            Logger.Log(DebugLevel.Method, string.Format(" - item==null ={0} SI TrayType={1}", item == null, retVal), null);
                        } break;

                    case "BO":
                        {
                            typeItem item = ((List<typeItem>)ItemValues.Items.ItemCollection).Find(it => { return it.ID == 157L; });
                            if (item != null)
                            {
                                retVal = item.Value;
                            }

                            Logger.Log(DebugLevel.Method, string.Format(" - item==null ={0} BO TrayType={1}", item == null, retVal), null);
                        } break;

                    case "SO":
                        {
                            typeItem item = ((List<typeItem>)ItemValues.Items.ItemCollection).Find(it => { return it.ID == 158L; });
                            if (item != null)
                            {
                                retVal = item.Value;
                            }

                            Logger.Log(DebugLevel.Method, string.Format(" - item==null ={0} SO TrayType={1}", item == null, retVal), null);
                        } break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }

            return retVal;
        }

        /// <summary>
        /// Builds one IncrementVial from a method step's XML and stores it under a composite key,
        /// returning that key or an empty string. The first child of each ID element is parsed as
        /// an item ID, matched in ItemCollection, and paired with the text of the directly
        /// following Value sibling. The item's ConventionType decides which vial field or key part
        /// it feeds. Elements are handled in document order, so a tray entry must come before its
        /// vial and increment entries for the sample-list case to override them. A null or empty
        /// methodGuid returns empty at once.
        /// </summary>
        string AddItemToIncrementDictionary(string methodGuid, int stepIndex, string xml, bool drawSample, string methodChecksum)
        {
            Logger.Log(DebugLevel.Method, string.Format("Begin - Step ({0}), drawSample :{1}", stepIndex, drawSample));

            string retVal = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(methodGuid) == false)
                {
                    // The null check is made outside m_lockIncrementVialList;
                    // InitializeIncrementDictionary then creates the dictionary under that lock.
                    if (null == m_incrementVials)
                    {
                        InitializeIncrementDictionary();
                    }

                    string key = string.Empty;
                    var incrementVial = new IncrementVial();

                    // XDocument.Parse throws on null or malformed XML; that is caught below and
                    // the method returns an empty key. Descendants finds ID elements at any depth.
                    foreach (var itemID in XDocument.Parse(xml).Descendants("ID").Select(e => e.FirstNode))
                    {
                        // An ID whose text is not an integer is skipped without logging.
                        if (int.TryParse(itemID.ToString(), out int id))
                        {
                            Item item = ItemCollection.Find(it => { return it.ID == id; });

                            if (item != null)
                            {
                                string value = string.Empty;

                                // Only the very next sibling is checked. If it is missing or has
                                // another name, value stays empty and the TryParse calls below
                                // fail, which leaves the vial fields unchanged.
                                if (null != itemID.Parent &&
                                    null != itemID.Parent.NextNode)
                                {
                                    var nextNode = ((XElement)itemID.Parent.NextNode);
                                    if (nextNode != null &&
                                        nextNode.Name == "Value")
                                    {
                                        value = nextNode.Value;
                                    }
                                }

                                switch (item.ConventionType)
                                {
                                    case ConventionType.INLET_VIAL:
                                        // If an earlier INLET_TRAY entry marked the inlet as a
                                        // sample list, the vial comes from m_injectionType instead
                                        // of the XML value.
                                        if (true == incrementVial.InletTraySampleList)
                                        {
                                            incrementVial.InletVial = m_injectionType.Vial;
                                        }
                                        else if (int.TryParse(value, out int iVial))
                                        {
                                            incrementVial.InletVial = iVial;
                                        }
                                        break;

                                    case ConventionType.INLET_TRAY:
                                        // int.TryParse sets iValue to 0 when it fails, so a tray
                                        // name that matches no list entry ends up as index 0. For
                                        // example, value "X" with List[2].Value equal to "X" gives
                                        // iValue 2, and a numeric value such as "1" is used
                                        // directly.
                                        if (false == int.TryParse(value, out int iValue) &&
                                            null != item.List)
                                        {
                                            for (int i = 0; i < item.List.Count; i++)
                                            {
                                                if (item.List[i].Value == value)
                                                {
                                                    iValue = i;
                                                    break;
                                                }
                                            }
                                        }

                                        //  Is this one of the sample list?
                                        if ((2 == iValue) &&
                                            (19 == id))
                                        {
                                            // Index 2 on item 19 takes the sample-list path. The
                                            // flag is set even when drawSample is false, so later
                                            // INLET_VIAL and INCREMENT_INLET entries ignore their
                                            // XML values.
                                            incrementVial.InletTraySampleList = true;
                                            if (drawSample)
                                            {
                                                string trayType = ActualInletTrayType(m_injectionType.TrayType);
                                                if (false == string.IsNullOrEmpty(trayType))
                                                {
                                                    incrementVial.InletTrayMaxPos = GetMaxVialValue(trayType);
                                                }
                                                else
                                                {
                                                    Logger.LogError(DebugLevel.Method, string.Format("trayType for injectionType.TrayType ={0} is empty", m_injectionType.TrayType));
                                                }

                                                // InletTrayType is stored one higher than the
                                                // injection tray type, so TrayType 0 gives 1. The
                                                // vial comes from m_injectionType and the inlet
                                                // increment is fixed at 0.
                                                incrementVial.InletTrayType = m_injectionType.TrayType + 1;
                                                incrementVial.InletVial = m_injectionType.Vial;
                                                incrementVial.IncrementInlet = 0;
                                                Logger.Log(DebugLevel.Method, string.Format("Inlet Tray is 'SampleList', injectionType.TrayType:{0},trayType:{1}, incrementVial.InletTrayType:{2} ", m_injectionType.TrayType, trayType, incrementVial.InletTrayType), null);
                                            }
                                            else
                                            {
                                                Logger.Log(DebugLevel.Method, string.Format("Inlet Tray is 'SampleList', but drawSample is {0}", drawSample));
                                            }
                                        }
                                        else
                                        {
                                            incrementVial.InletTraySampleList = false;
                                            //  Get the maximum position of the tray
                                            string trayType = ActualInletTrayType(iValue);
                                            // Only iValue 0 or 1 yields a tray code. Any other
                                            // value leaves InletTrayType and InletTrayMaxPos unset
                                            // and logs an error.
                                            if (false == string.IsNullOrEmpty(trayType))
                                            {
                                                incrementVial.InletTrayMaxPos = GetMaxVialValue(trayType);
                                                incrementVial.InletTrayType = iValue;
                                                Logger.Log(DebugLevel.Method, string.Format("Inlet Tray iValue:{0},trayType:{1}", iValue, trayType), null);
                                            }
                                            else
                                            {
                                                Logger.LogError(DebugLevel.Method, string.Format("trayType for iValue ={0} is empty", iValue));
                                            }
                                        }
                                        break;

                                    case ConventionType.OUTLET_VIAL:
                                        // Mirrors INLET_VIAL: once the outlet is a sample list,
                                        // the injection vial replaces the XML value.
                                        if (true == incrementVial.OutletTraySampleList)
                                        {
                                            incrementVial.OutletVial = m_injectionType.Vial;
                                        }
                                        else if (int.TryParse(value, out int iVial))
                                        {
                                            incrementVial.OutletVial = iVial;
                                        }
                                        break;

                                    case ConventionType.OUTLET_TRAY:
                                        // Same name-to-index fallback as INLET_TRAY, with optValue
                                        // 0 when nothing matches.
                                        if (false == int.TryParse(value, out int optValue) &&
                                            null != item.List)
                                        {
                                            for (int i = 0; i < item.List.Count; i++)
                                            {
                                                if (item.List[i].Value == value)
                                                {
                                                    optValue = i;
                                                    break;
                                                }
                                            }
                                        }

                                        //  Is this one of the sample list?
                                        if ((2 == optValue) &&
                                            (20 == id))
                                        {
                                            // Unlike the inlet branch, OutletTraySampleList is set
                                            // only when drawSample is true. With drawSample false,
                                            // the outlet fields keep their values and later
                                            // OUTLET_VIAL entries still read the XML.
                                            if (drawSample)
                                            {
                                                incrementVial.OutletTraySampleList = true;
                                                string trayType = ActualOutletTrayType(m_injectionType.TrayType);
                                                if (false == string.IsNullOrEmpty(trayType))
                                                {
                                                    incrementVial.OutletTrayMaxPos = GetMaxVialValue(trayType);
                                                }
                                                else
                                                {
                                                    Logger.LogError(DebugLevel.Method, string.Format("trayType for injectionType.TrayType ={0} is empty", m_injectionType.TrayType));
                                                }

                                                incrementVial.OutletVial = m_injectionType.Vial;
                                                // The outlet tray type is offset by 3 from the
                                                // injection tray type, so TrayType 1 gives 4.
                                                incrementVial.OutletTrayType = m_injectionType.TrayType + 3;
                                                incrementVial.IncrementOutlet = 0;
                                                Logger.Log(DebugLevel.Method, string.Format("Outlet Tray is 'SampleList', injectionType.TrayType:{0},trayType:{1}, incrementVial.InletTrayType:{2} ", m_injectionType.TrayType, trayType, incrementVial.OutletTrayType), null);
                                            }
                                            else
                                            {
                                                Logger.Log(DebugLevel.Method, string.Format("Outlet Tray is 'SampleList', but drawSample is {0}", drawSample));
                                            }
                                        }
                                        else
                                        {
                                            incrementVial.OutletTraySampleList = false;
                                            //  Get the maximum position of the tray
                                            string trayType = ActualOutletTrayType(optValue);
                                            // As for the inlet, only optValue 0 or 1 resolves;
                                            // other values only log an error.
                                            if (false == string.IsNullOrEmpty(trayType))
                                            {
                                                incrementVial.OutletTrayType = optValue;
                                                incrementVial.OutletTrayMaxPos = GetMaxVialValue(trayType);
                                                Logger.Log(DebugLevel.Method, string.Format("Outlet Tray iValue:{0},trayType:{1}", optValue, trayType), null);
                                            }
                                            else
                                            {
                                                Logger.LogError(DebugLevel.Method, string.Format("trayType for iValue ={0} is empty", optValue));
                                            }
                                        }
                                        break;

                                    case ConventionType.INCREMENT_INLET:
                                        // A sample-list inlet forces the increment to 0 whatever
                                        // the XML says. Otherwise a non-integer value leaves
                                        // IncrementInlet as it was.
                                        if (true == incrementVial.InletTraySampleList)
                                        {
                                            incrementVial.IncrementInlet = 0;
                                        }
                                        else if (int.TryParse(value, out int incInlet))
                                        {
                                            incrementVial.IncrementInlet = incInlet;
                                        }
                                        break;

                                    case ConventionType.INCREMENT_OUTLET:
                                        // Same rule as for the inlet, applied to the outlet
                                        // increment and OutletTraySampleList.
                                        if (true == incrementVial.OutletTraySampleList)
                                        {
                                            incrementVial.IncrementOutlet = 0;
                                        }
                                        else if (int.TryParse(value, out int incOutlet))
                                        {
                                            incrementVial.IncrementOutlet = incOutlet;
                                        }
                                        break;

                                    case ConventionType.INCREMENT_KEY:
                                        // item is always non-null here, so the choice depends only
                                        // on Name. A set name gives "(Name)"; otherwise the ID is
                                        // written in invariant culture, such as "inc(42)".
                                        if (null != item &&
                                            false == string.IsNullOrEmpty(item.Name))
                                        {
                                            key += "(" + item.Name + ")";
                                        }
                                        else
                                        {
                                            key += "inc(" + id.ToString(CultureInfo.InvariantCulture) + ")";
                                        }
                                        break;

                                    case ConventionType.PRESSURE:
                                        // ReplaceDecimalPoint is applied before parsing. The cast
                                        // truncates toward zero, and the key part is added only
                                        // when the result is 0. For example, 0.8 or -0.5 give
                                        // "pressure(0)", while 1.2 adds nothing. A non-numeric
                                        // value is logged and adds nothing.
                                        if (double.TryParse(Utility.ReplaceDecimalPoint(value), out double dValue))
                                        {
                                            int dValueRnd = (int)dValue;
                                            if (0 == dValueRnd)
                                            {
                                                key += "pressure(" + dValueRnd + ")";
                                            }
                                        }
                                        else
                                        {
                                            Logger.LogError(DebugLevel.Method, string.Format("Unable to parse {0} to a double. objItem.ConventionType={1}", value, item.ConventionType));
                                        }
                                        break;

                                    case ConventionType.INCREMENT_KEY_VALUE:
                                        // Appends the raw XML value, so even an empty value adds
                                        // "incKey()" and makes the key non-empty.
                                        key += "incKey(" + value + ")";
                                        break;
                                }
                            }
                        }
                    }

                    // With no key parts, the vial is not stored and an empty string is returned.
                    // Otherwise a suffix makes keys distinct per method and step. For example,
                    // parts "(A)" and "incKey(5)" with guid "g1" and step 2 give
                    // "(A)incKey(5)guid(g1)step(2)".
                    if (false == string.IsNullOrEmpty(key))
                    {
                        key += "guid(" + methodGuid + ")step(" + stepIndex + ")";
                        // The stored vial carries the same ID as its dictionary key.
                        incrementVial.ID = key;
                        retVal = key;

                        string action;
                        if (LockedAction.ExecuteAction(() =>
                        {
                            // A key already present keeps its first IncrementVial. The new one is
                            // discarded, but the same key is still returned to the caller.
                            if (m_incrementVials.ContainsKey(key) == false)
                            {
                                m_incrementVials.Add(key, incrementVial);
                                Logger.Log(DebugLevel.Method, string.Format("End - Adding ID:{0}", incrementVial.ID));
                            }
                            else
                            {
                                Logger.Log(DebugLevel.Method, string.Format("listOfIncrementVials already contains ID:{0}", incrementVial.ID));
                            }
                        }, m_lockIncrementVialList, out action) == false)
                        {
                            Logger.LogError(DebugLevel.Method, "ExecuteAction failed action=" + action);
                        }
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.Method, string.Format("key is Empty incrementVial: {0}", incrementVial));
                    }
                }
                else
                {
                    Logger.Log(DebugLevel.Method, "This method is unsuitable for vial increment");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }

            Logger.Log(DebugLevel.Method, "End: Result = " + retVal);
            return retVal;
        }

        /// <summary>
        /// Returns the position in BitCollection of the first bit whose Index, written in invariant
        /// culture, equals the given text. It returns -1 when nothing matches or an exception
        /// occurs. The match is textual, so "14" finds Index 14 while "014" or " 14" find nothing.
        /// </summary>
        int BitsStatusIndex(string index)
        {
            int returnValue = -1;

            try
            {
                for (int i = 0; i < ItemValues.BitsStatus.BitCollection.Count; i++)
                {
                    if (ItemValues.BitsStatus.BitCollection[i].Index.ToString(CultureInfo.InvariantCulture) == index)
                    {
                        returnValue = i;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }

            return returnValue;
        }

        /// <summary>
        /// Sums the ASCII bytes of the XML and keeps the low 8 bits as two upper-case hex digits.
        /// For example, "AB" is 65 + 66 = 131, which gives "83". Encoding.ASCII encodes characters
        /// outside ASCII as '?' (63). Integer addition wraps in the default unchecked context,
        /// which leaves the low byte equal to that of the true sum. A null input throws inside the
        /// try and yields an empty string.
        /// </summary>
        string CalculateMethodChecksum(string methodXml)
        {
            try
            {
                byte[] byteXml = System.Text.Encoding.ASCII.GetBytes(methodXml);
                int iCheckSum = byteXml.Aggregate(0, (current, chData) => current + chData);
                iCheckSum &= 0xff;
                return iCheckSum.ToString("X2");
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts a method only when it parses as XML, MethodVersion reports 3 or higher, and
        /// CurrentDetectorType equals SelectedDetectorType cast to int. GetXPath runs on the parsed
        /// document just before that comparison. Versions below 3 are rejected without calling
        /// GetXPath. Any parse error or exception returns false.
        /// </summary>
        bool CanAddMethod(string methodXml)
        {
            Logger.Log(DebugLevel.Method);

            bool canAddMethod = false;

            try
            {
                var iXmlDoc = new XmlDocument();
                iXmlDoc.LoadXml(methodXml);

                if (MethodVersion(iXmlDoc) >= 3)
                {
                    GetXPath(iXmlDoc);

                    if (CurrentDetectorType == (int)SelectedDetectorType)
                    {
                        canAddMethod = true;
                    }
                    else
                    {
                        Logger.Log(DebugLevel.Method, "Selected detector from method and current detector are different!!!", null);
                    }
                }
                else
                {
                    Logger.Log(DebugLevel.Method, "The method you are attempting to load contains some data that cannot be converted to the new structure!", null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
                canAddMethod = false;
            }

            return canAddMethod;
        }

        /// <summary>
        /// Maps status bit numbers to flags: 14 to ScanDataReady, 10 to XgmDataReady, 44 to
        /// ErrorPending, 6 to ServiceMessagePending, 15 to ScanDataError, 11 to XgmDataError, 7 to
        /// ItemValueChanged and 24 to XYZMoving. A flag becomes true only for the value 1; "0" or
        /// "2" set it false, and a non-integer value leaves it unchanged. Bit numbers not listed
        /// are ignored, and changes to bits 7 and 24 are not logged.
        /// </summary>
        void CheckBitsStatus(int bit, string value)
        {
            try
            {
                if (14 == bit &&
                    int.TryParse(value, out int iValue))
                {
                    ScanDataReady = (1 == iValue);
                    Logger.LogInfo(DebugLevel.Method, string.Format("ScanDataReady={0}", (1 == iValue)));
                }

                if (10 == bit &&
                    int.TryParse(value, out iValue))
                {
                    XgmDataReady = (1 == iValue);
                    Logger.LogInfo(DebugLevel.Method, string.Format("XgmDataReady={0}", (1 == iValue)));
                }

                if (44 == bit &&
                    int.TryParse(value, out iValue))
                {
                    ErrorPending = (1 == iValue);
                    Logger.LogInfo(DebugLevel.Method, string.Format("ErrorPending={0}", (1 == iValue)));
                }

                if (6 == bit &&
                    int.TryParse(value, out iValue))
                {
                    ServiceMessagePending = (1 == iValue);
                    Logger.LogInfo(DebugLevel.Method, string.Format("ServiceMessagePending={0}", (1 == iValue)));
                }

                if (15 == bit &&
                    int.TryParse(value, out iValue))
                {
                    ScanDataError = (1 == iValue);
                    Logger.LogInfo(DebugLevel.Method, string.Format("ScanDataError={0}", (1 == iValue)));
                }

                if (11 == bit &&
                    int.TryParse(value, out iValue))
                {
                    XgmDataError = (1 == iValue);
                    Logger.LogInfo(DebugLevel.Method, string.Format("XgmDataError={0}", (1 == iValue)));
                }

                if (7 == bit &&
                    int.TryParse(value, out iValue))
                {
                    ItemValueChanged = (1 == iValue);
                }

                if (24 == bit &&
                    int.TryParse(value, out iValue))
                {
                    XYZMoving = (1 == iValue);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Method, string.Format("{0}", ex));
            }
        }
    }
}
