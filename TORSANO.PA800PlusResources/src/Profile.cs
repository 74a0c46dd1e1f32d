using System;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800PlusResources
{
    /// <summary>
    /// Represents a class containing a pressure duration tuple.
    /// </summary>
    internal class PressureDurationTuple
    {
        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public Double Duration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the pressure.
        /// </summary>
        /// <value>
        /// The pressure.
        /// </value>
        public Double Pressure
        {
            get;
            set;
        }
    }
}

namespace TORSANO.PA800PlusResources
{
    /// <summary>
    /// Represents a class containing all of the data relating to the inject method
    /// </summary>
    internal static class Inject
    {
        /// <summary>
        /// Gets or sets the potential.
        /// </summary>
        /// <value>
        /// The voltage.
        /// </value>
        internal static double Voltage;

        /// <summary>
        /// Gets or sets the pressure.
        /// </summary>
        /// <value>
        /// The pressure.
        /// </value>
        internal static double Pressure;

        /// <summary>
        /// Gets or sets the negative pressure (vacuum)
        /// </summary>
        /// <value>
        /// The pressure or vacuum switch.
        /// </value>
        internal static PressureOrVacuum PressureOrVacuum;

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <returns>The device state.</returns>
        internal static DeviceState GetState()
        {
            // Base Inject state, returned when neither pressure nor voltage is set.
            DeviceState state = DeviceState.Inject;

            // Pressure takes precedence over voltage, so a pressure of 1 with a voltage of 10
            // gives InjectPressure, not InjectVoltage.
            if (Pressure > 0)
            {
                // Any PressureOrVacuum value other than Pressure or Vacuum leaves the base Inject
                // state even with positive pressure.
                switch (PressureOrVacuum)
                {
                    case PressureOrVacuum.Pressure:
                        state = DeviceState.InjectPressure;
                        break;
                    case PressureOrVacuum.Vacuum:
                        state = DeviceState.InjectVacuum;
                        break;
                }
            }
            else if (Voltage != 0)
            {
                state = DeviceState.InjectVoltage;
            }
            return state;
        }
    }

    /// <summary>
    /// Represents a class containing all of the data relating to the rinse method
    /// </summary>
    internal static class Rinse
    {
        /// <summary>
        /// Gets or sets the pressure.
        /// </summary>
        /// <value>
        /// The pressure.
        /// </value>
        internal static double Pressure;

        /// <summary>
        /// Gets or sets the negative pressure (vacuum)
        /// </summary>
        /// <value>
        /// The pressure or vacuum switch.
        /// </value>
        internal static PressureOrVacuum PressureOrVacuum;

        /// <summary>
        /// Rinse depends only on pressure: zero or negative pressure gives the plain Rinse state.
        /// </summary>
        internal static DeviceState GetState()
        {
            DeviceState state = DeviceState.Rinse;

            if (Pressure > 0)
            {
                switch (PressureOrVacuum)
                {
                    case PressureOrVacuum.Pressure:
                        state = DeviceState.RinsePressure;
                        break;
                    case PressureOrVacuum.Vacuum:
                        state = DeviceState.RinseVacuum;
                        break;
                }
            }
            return state;
        }
    }

    /// <summary>
    /// Represents a class containing all of the data relating to the run profile
    /// </summary>
    internal static class Separate
    {
        /// <summary>
        /// Gets or sets the potential.
        /// </summary>
        /// <value>
        /// The voltage.
        /// </value>
        internal static double Voltage;

        /// <summary>
        /// Gets or sets the current.
        /// </summary>
        /// <value>
        /// The current.
        /// </value>
        internal static double Current;

        /// <summary>
        /// Gets or sets the pressure.
        /// </summary>
        /// <value>
        /// The pressure.
        /// </value>
        internal static double Pressure;

        /// <summary>
        /// Gets or sets the power.
        /// </summary>
        /// <value>
        /// The power.
        /// </value>
        internal static double Power;

        /// <summary>
        /// Gets or sets the negative pressure (vacuum)
        /// </summary>
        /// <value>
        /// The pressure or vacuum switch.
        /// </value>
        internal static PressureOrVacuum PressureOrVacuum;

        /// <summary>
        /// Checks voltage, then current, then power, then pressure alone, so only the first nonzero
        /// electrical setting is reported; for example, voltage 5 with current 2 gives
        /// SeparateVoltage.
        /// </summary>
        internal static DeviceState GetState()
        {
            DeviceState state = DeviceState.Separate;
            if (Voltage != 0)
            {
                // Positive pressure with an unrecognized PressureOrVacuum value falls back to the
                // base Separate state instead of SeparateVoltage.
                if (Pressure > 0)
                {
                    switch (PressureOrVacuum)
                    {
                        case PressureOrVacuum.Pressure:
                            state = DeviceState.SeparateVoltageAndPressure;
                            break;
                        case PressureOrVacuum.Vacuum:
                            state = DeviceState.SeparateVoltageAndVacuum;
                            break;
                    }
                }
                else
                {
                    state = DeviceState.SeparateVoltage;
                }
            }
            else if (Current != 0)
            {
                if (Pressure > 0)
                {
                    switch (PressureOrVacuum)
                    {
                        case PressureOrVacuum.Pressure:
                            state = DeviceState.SeparateCurrentAndPressure;
                            break;
                        case PressureOrVacuum.Vacuum:
                            state = DeviceState.SeparateCurrentAndVacuum;
                            break;
                    }
                }
                else
                {
                    state = DeviceState.SeparateCurrent;
                }
            }
            else if (Power != 0)
            {
                if (Pressure > 0)
                {
                    switch (PressureOrVacuum)
                    {
                        case PressureOrVacuum.Pressure:
                            state = DeviceState.SeparatePowerAndPressure;
                            break;
                        case PressureOrVacuum.Vacuum:
                            state = DeviceState.SeparatePowerAndVacuum;
                            break;
                    }
                }
                else
                {
                    state = DeviceState.SeparatePower;
                }
            }
            else if (Pressure > 0)
            {
                switch (PressureOrVacuum)
                {
                    case PressureOrVacuum.Pressure:
                        state = DeviceState.SeparatePressure;
                        break;
                    case PressureOrVacuum.Vacuum:
                        state = DeviceState.SeparateVacuum;
                        break;
                }
            }
            return state;
        }
    }
}
