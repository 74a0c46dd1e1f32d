/*
 * Checks Util's rule methods for method validation. These cover pressure and injection duration
 * limits by unit and vacuum, pressure-duration bands, and vial ranges per tray type. They also
 * cover allowed inlet and outlet pairs on 6x6 trays, conversion between positions such as "SI:B2"
 * and a numeric vial and tray, and the vial a step uses after increments. Each method returns its
 * verdict, and gives a message through an out parameter where it has one.
 */
using System.Collections.Generic;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;

namespace PA800Plus.Tests.Shared
{
    public class UtilRuleTests
    {
        [Theory]
        [InlineData(0.0, (int)PressureUnit.PSI, false, true)]
        [InlineData(0.05, (int)PressureUnit.PSI, false, false)]
        [InlineData(100.0, (int)PressureUnit.PSI, false, true)]
        [InlineData(100.5, (int)PressureUnit.PSI, false, false)]
        [InlineData(6.0, (int)PressureUnit.PSI, true, false)]
        [InlineData(6895.0, (int)PressureUnit.MBAR, false, true)]
        [InlineData(6.8, (int)PressureUnit.MBAR, false, false)]
        public void PressureLimits(double pressure, int unit, bool vacuum, bool valid)
        {
            // With PSI, 0 and 100 pass, 0.05 and 100.5 fail, and 6 fails under vacuum. With MBAR,
            // 6895 passes and 6.8 fails. The message is empty exactly when the pressure is valid.
            Assert.Equal(valid, Util.IsValidPressure(pressure, (PressureUnit)unit, "Inject", out var message, vacuum));
            Assert.Equal(valid, message == string.Empty);
        }

        [Theory]
        [InlineData(0.0, false, true)]
        [InlineData(0.5, false, false)]
        [InlineData(1.5, true, false)]
        [InlineData(999.0, false, true)]
        [InlineData(1000.0, false, false)]
        public void InjectionDurationLimits(double duration, bool vacuum, bool valid)
        {
            // Durations 0 and 999 pass, 0.5 and 1000 fail, and 1.5 fails under vacuum.
            Assert.Equal(valid, Util.IsValidInjectionDuration(duration, "Inject", out var message, vacuum));
            Assert.Equal(valid, message == string.Empty);
            // Even with a null command name, a negative duration still yields a non-empty message.
            Util.IsValidInjectionDuration(-1, null, out var sequenceMessage);
            Assert.NotEmpty(sequenceMessage);
        }

        [Theory]
        [InlineData(3.0, 3.6, false, false)]  // band [3.5, 3.8) allows 2 psi
        [InlineData(2.0, 3.6, false, true)]
        [InlineData(0.5, 3.0, true, false)]   // vacuum band [3, 3.5) allows 0.3 psi
        [InlineData(50.0, 0.5, false, true)]  // shorter than every band
        public void PressureDurationCombination(double psi, double duration, bool vacuum, bool valid)
        {
            // Here success gives a null message, not an empty one as in the two checks above.
            Assert.Equal(valid, Util.IsValidPressureDurationCombination(psi, vacuum, PressureUnit.PSI, duration, 2, 1, out var message));
            Assert.Equal(valid, message == null);
        }

        [Theory]
        [InlineData(36, (int)TrayType.Tray6x6, true)]
        [InlineData(37, (int)TrayType.Tray6x6, false)]
        [InlineData(48, (int)TrayType.Tray8x6, true)]
        [InlineData(96, (int)TrayType.Tray96PositionOrNoTray, true)]
        [InlineData(0, (int)TrayType.Tray96PositionOrNoTray, false)]
        [InlineData(6, (int)TrayType.LargeReservoir, false)]
        [InlineData(26, (int)TrayType.LargeReservoir, true)]
        public void VialRange(int vial, int tray, bool valid)
        {
            // On Tray6x6, 36 passes and 37 fails. Vial 0 fails on the 96-position tray, and
            // LargeReservoir refuses 6 but accepts 26.
            Assert.Equal(valid, Util.CheckVialRange(vial, (TrayType)tray));
        }

        [Theory]
        [InlineData(6, 19, false)]   // A6 with D1: the last vial of column A is still column 1
        [InlineData(1, 19, false)]   // A1 with D1
        [InlineData(7, 25, false)]   // B1 with E1
        [InlineData(7, 24, true)]    // B1 with D6
        [InlineData(13, 36, false)]  // C1 with F6
        public void InletOutletCombinationOnSixBySixTrays(int inlet, int outlet, bool valid)
        {
            // Following the case comments, vials run down each column: 1 to 6 are A1 to A6 and 7
            // is B1. So inlet 7 with outlet 24 (D6) is allowed, but with 25 (E1) it is not.
            Assert.Equal(valid, Util.IsValidInletOutletCombination(inlet, TrayType.Tray6x6, outlet, TrayType.Tray6x6));
        }

        [Theory]
        [InlineData("SI:B2", (int)TrayType.Tray8x6, (int)TrayType.Tray6x6, 10, (int)InletTray.Sample)]
        [InlineData("BO:B1", (int)TrayType.Tray8x6, (int)TrayType.Tray6x6, 7, (int)OutletTray.Buffer)]
        [InlineData("SO:H12", (int)TrayType.Tray96PositionOrNoTray, (int)TrayType.Tray6x6, 96, (int)OutletTray.Sample)]
        public void PositionsRoundTrip(string position, int sample, int buffer, int vial, int tray)
        {
            // The first letter picks sample or buffer and the second picks inlet or outlet. B2 on
            // the Tray8x6 sample tray gives vial 10, while B1 on the Tray6x6 buffer tray gives 7.
            Assert.True(Util.ConvertToNumericTrayAndVial(position, (TrayType)sample, (TrayType)buffer, out var v, out var t, out var type));
            Assert.Equal(vial, v);
            Assert.Equal(tray, t);
            // The text is rebuilt from the vial, the returned tray type, the side and whether the
            // tray is a sample tray, and it must equal the input.
            var side = position[1] == 'I' ? Side.Inlet : Side.Outlet;
            Assert.Equal(position, Util.ConvertToAlphanumericPosition(v, type, side, position[0] == 'S'));
        }

        [Fact]
        public void UnknownPositionIsNotConverted()
        {
            // An unknown prefix returns false and leaves vial at 0.
            Assert.False(Util.ConvertToNumericTrayAndVial("XX:A1", TrayType.Tray8x6, TrayType.Tray6x6, out var vial, out _, out _));
            Assert.Equal(0, vial);
            // Vial 0 converts to "--".
            Assert.Equal("--", Util.ConvertToAlphanumericPosition(0, TrayType.Tray8x6, Side.Inlet, true));
        }

        [Fact]
        public void VialIncrementsAdvanceEveryIncrementSamples()
        {
            var increments = new List<VialIncrement>
            {
                new VialIncrement { CompositeCommand = CompositeCommand.Inject, ProgramStepIndex = 2, InletStartVial = 3, InletIncrement = 2, OutletStartVial = 9, OutletIncrement = 0 },
            };

            // For sample 5 of step 2, the inlet resolves to 5. The outlet, whose increment is 0,
            // stays at its start vial 9.
            Assert.Equal(5, Util.GetIncrementedVial(increments, 5, CompositeCommand.Inject, Side.Inlet, 2));
            Assert.Equal(9, Util.GetIncrementedVial(increments, 5, CompositeCommand.Inject, Side.Outlet, 2));
            // The list holds no Rinse entry, so the lookup must throw.
            Assert.ThrowsAny<System.Exception>(() => Util.GetIncrementedVial(increments, 5, CompositeCommand.Rinse, Side.Inlet, 2));
        }
    }
}
