/*
 * Defines small internal types for the communication layer: a record of inlet and outlet vial
 * positions and increments with a two-line text dump, event arguments for LIF calibration
 * progress, a helper that runs a delegate under a monitor lock, an immutable pair of calibration
 * run times, and one timed step of a time program. LockedAction carries the main logic: it waits
 * at most one second for the lock, logs a reflection-built description of the delegate, and
 * reports failure instead of blocking.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    /// A fresh instance has both tray types at -1, every other counter at 0, both sample-list flags
    /// false and an empty ID.
    /// </summary>
    internal class IncrementVial
    {
        #region Public Members
        public string ID { get; set; }
        public Int32 IncrementInlet { get; set; }
        public Int32 IncrementOutlet { get; set; }
        public Int32 InletTrayMaxPos { get; set; }
        public bool InletTraySampleList { get; set; }
        public Int32 InletTrayType { get; set; }
        public Int32 InletVial { get; set; }
        public Int32 OutletTrayMaxPos { get; set; }
        public Int32 OutletVial { get; set; }
        public bool OutletTraySampleList { get; set; }
        public Int32 OutletTrayType { get; set; }
        public Int32 RunInletIndex { get; set; }
        public Int32 RunOutletIndex { get; set; }
        #endregion

        #region Constructors
        public IncrementVial()
        {
            ID = string.Empty;
            IncrementInlet = 0;
            IncrementOutlet = 0;
            InletTrayMaxPos = 0;
            InletTraySampleList = false;
            InletTrayType = -1;
            InletVial = 0;
            OutletTrayMaxPos = 0;
            OutletTraySampleList = false;
            OutletTrayType = -1;
            OutletVial = 0;
            RunInletIndex = 0;
            RunOutletIndex = 0;

        }
        #endregion
        #region String Utilities
        public override string ToString()
        {
            StringBuilder aSB = new StringBuilder();
            // The leading empty line starts the dump on a fresh line. One line follows for the
            // inlet and one for the outlet, with "[SampleList]" added after the side name when
            // that side's flag is set.
            aSB.AppendLine();
            aSB.AppendLine((InletTraySampleList) ? String.Format("Inlet [SampleList], type ({0}) vial {1}, increment ({2}), Run index ({3})",
              InletTrayType, InletVial, IncrementInlet, RunInletIndex) :
              String.Format("Inlet type ({0}) vial {1}, increment ({2}), Run index ({3})",
              InletTrayType, InletVial, IncrementInlet, RunInletIndex));
            aSB.AppendLine((OutletTraySampleList) ? String.Format("Outlet [SampleList], type ({0}) vial {1}, increment ({2}), Run index ({3})",
              OutletTrayType, OutletVial, IncrementOutlet, RunOutletIndex) :
              String.Format("Outlet type ({0}) vial {1}, increment ({2}), Run index ({3})",
              OutletTrayType, OutletVial, IncrementOutlet, RunOutletIndex));
            return aSB.ToString();
        }
        #endregion
    }

    #region Event Args
    internal class LIFCalibrationEventHandlerArgs : EventArgs
    {
        /// <summary>
        /// Warning is not set here, so it stays null, while Message starts empty and Status starts
        /// at Idle.
        /// </summary>
        public LIFCalibrationEventHandlerArgs()
        {
            Message = string.Empty;
            Status = LIFCalibrationStatus.Idle;
        }

        public string Message { get; set; }
        public string Warning { get; set; }
        public LIFCalibrationStatus Status { get; set; }
    }
    #endregion

    internal static class LockedAction
    {
        /// <summary>
        /// Returns true only when the lock was taken within the timeout and the action returned
        /// without throwing. An exception from the action reaches the caller after the finally
        /// block has released the lock. The description is produced before the lock attempt, so the
        /// caller gets it even on timeout.
        /// </summary>
        internal static bool ExecuteAction(Action action, object lockObject, out string actionDescription)
        {
            bool success = false;
            //timeout period for aquiring lock
            var timeoutPeriod = TimeSpan.FromSeconds(1);
            bool locktaken = false;
            actionDescription = GetActionDescription(action);
            try
            {
                locktaken = Monitor.TryEnter(lockObject, timeoutPeriod);
                if (locktaken)
                {
                    Logger.Log(DebugLevel.Informational, "action " + GetActionDescription(action) + " is executed");
                    action();
                    success = true;
                }
                else
                {
                    // locked with timeout
                    Logger.LogError(DebugLevel.General,String.Format("action {0} could not acquire lock with {1} seconds." , GetActionDescription(action), timeoutPeriod.Seconds));
                }
            }
            finally
            {
                // Exit is called only when TryEnter succeeded, because exiting a monitor that is
                // not held throws.
                if (locktaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
            return success;
        }

        /// <summary>
        /// Builds "Name field=value," from the target's public fields, skipping names containing
        /// "this". For example, method Run with one field count=3 gives "Run count=3,". Any
        /// exception, including one from a null Target, becomes the returned text.
        /// </summary>
        private static string GetActionDescription(Action action)
        {
            string description;
            try
            {
                description = action.Method.Name + " ";
                description = action.Target.GetType().GetFields().Where(field => !field.Name.Contains("this")).Aggregate(description, (current, field) => current + (field.Name + "=" + field.GetValue(action.Target) + ","));
            }
            catch (Exception ex)
            {
                description = ex.ToString();
            }


            return description;
        }
    }

    internal struct LIFCalibrationRunTimes
    {
        /// <summary>
        /// Parameter order differs from the declaration order of the properties: time1 becomes the
        /// first-rinse time and time2 the separate time.
        /// </summary>
        public LIFCalibrationRunTimes(double time1, double time2)
        {
            FirstRinseRunTimeInSec = time1;
            SeparateRunTimeInSec = time2;
        }
        public double SeparateRunTimeInSec { get; }
        public double FirstRinseRunTimeInSec { get; }
    }

    internal class TimeProgramStep
    {
        public float Time { get; set; }
        public Int64 ItemId { get; set; }
        public object ItemData { get; set; }
    }
}
