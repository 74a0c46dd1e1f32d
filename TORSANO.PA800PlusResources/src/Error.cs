/*
 * Turns a numeric code reported by the instrument into a severity level plus a short and a long
 * text, using one static switch that keeps no state. The caller passes the integer and gets all
 * three values back through out parameters. Nothing is stored between calls, so calls may come in
 * any order, repeat, or overlap. Each code from 1 through 100 has its own case, as does 1000.
 * Every other integer keeps the unknown defaults set before the switch. Long texts begin with the
 * code and a colon, so the number stays visible wherever that text is shown on its own.
 */
using System.ComponentModel;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800PlusResources
{
    /// <summary>
    /// This class is responsible for providing the definition of all errors returned by the Generic
    /// and PA 800Plus adapters.
    /// Methods may be added or removed as necessary for errors returned by the device
    /// </summary>
    internal static class Error
    {
        /// <summary>
        /// It returns long and short description for any of the error code returned
        /// by the device.  Warning, error, and other codes are defined here.
        ///
        /// Codes that are not defined here keep the unknown service message level.
        /// </summary>
        /// <param name="errorCode">The error code returned by the instrument</param>
        /// <param name="level">The service message level.</param>
        /// <param name="longDescription">The long description for the error code</param>
        /// <param name="shortDescription">The short descirption for the error code</param>
        [Localizable(false)]
        public static void GetErrorDescription(int errorCode, out ServiceMessageLevel level, out string longDescription, out string shortDescription)
        {
            // All three out parameters get values before the switch. This meets C#
            // definite-assignment rules on every path, and it gives any code without a case a
            // complete result. For code 0, a negative code, any code from 101 to 999, or anything
            // above 1000, the caller receives exactly this text with no numeric prefix, together
            // with the Unknown level set below.
            longDescription = "Unknown error code";
            // The short text equals the long one only on this fall-through path. Every matched
            // case writes two different strings, so callers cannot rely on the two fields being
            // the same.
            shortDescription = "Unknown error code";
            // Unknown is returned only when no case matches, because every case below overwrites
            // it. A caller can test for this level to tell an unmapped code from a mapped one.
            // Codes 25 and 100 have names that sound undefined, but they carry their own
            // non-Unknown levels and never reach this value.
            level = ServiceMessageLevel.Unknown;

            // There is no default branch, so an unmatched value skips every case and leaves the
            // three defaults untouched. Each case sets level, short text and long text together
            // and ends with break. A new code should follow that three-assignment pattern. Leaving
            // out one assignment would quietly keep the unknown default for that field while the
            // other two change.
            switch (errorCode)
            {
                // Long texts use string interpolation to put the code in front. For errorCode 1
                // the result is "1: Autozero is in process." while the short text "Autozero"
                // carries no number. Since the prefix comes from the parameter, it always matches
                // the case label.
                case 1:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Autozero";
                    longDescription = $"{errorCode}: Autozero is in process.";
                    break;

                // Code 2 is generic. Both texts say only "User message" and contain no wording
                // from the user, because this method receives nothing but the integer and has no
                // other source of text.
                case 2:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "User message";
                    longDescription = $"{errorCode}: User message";
                    break;

                // A weak lamp is reported at Information level. Codes 4 and 5, a lamp that went
                // off or failed, are InstrumentFatal. In this group the level, not the text, is
                // what separates an advisory from the fatal levels.
                case 3:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Lamp Weak";
                    longDescription = $"{errorCode}: The Lamp is weak. Replace the lamp.";
                    break;

                case 4:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Lamp Went Off";
                    longDescription = $"{errorCode}: The Lamp has turned off.";
                    break;

                // Cases 4 through 6 and 8 through 15 return InstrumentFatal and cover lamp,
                // cartridge, interlock, coolant, storage temperature, shutter and laser
                // conditions. Code 7, between them, is the first to use TimeProgramFatal.
                case 5:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Lamp Failure";
                    longDescription = $"{errorCode}: The Lamp has failed. Replace the lamp.";
                    break;

                case 6:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "No Cartridge";
                    longDescription = $"{errorCode}: No cartridge has been detected. Install the cartridge.";
                    break;

                // Code 7 is the first case at TimeProgramFatal. Most codes that use this level
                // further down are timeouts, sample transport moves or method and tray settings.
                // Hardware-state codes such as 8 through 15 stay InstrumentFatal.
                case 7:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Process Time-out";
                    longDescription = $"{errorCode}: The Scheduled Process has timed out.";
                    break;

                // The short text names the bus in parentheses, but the long text does not. A
                // caller that shows only the long description loses that detail.
                case 8:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Internal Communication Failure (QSPI)";
                    longDescription = $"{errorCode}: An Internal Communication Failure has occurred.";
                    break;

                case 9:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Interlock Error";
                    longDescription = $"{errorCode}: An Interlock Error has occurred.";
                    break;

                case 10:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Coolant Low";
                    longDescription = $"{errorCode}: The Coolant is Low. Add more coolant to the reservoir.";
                    break;

                case 11:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Coolant Temperature";
                    longDescription = $"{errorCode}: Coolant Temperature did not reach set point.";
                    break;

                case 12:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Storage Temperature";
                    longDescription = $"{errorCode}: Sample Storage Temperature did not reach set point.";
                    break;

                case 13:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Shutter Failure";
                    longDescription = $"{errorCode}: A Shutter Failure has occurred. Retry the current process. Check the Lamp.";
                    break;

                // Codes 14, 15 and 19 concern the lasers and are all InstrumentFatal. The long
                // texts for 15 and 19 end with a trailing space, so any exact comparison of those
                // strings has to include it.
                case 14:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Interlocks improper for turning on lasers";
                    longDescription = $"{errorCode}: The interlocks are not set for use with the lasers.";
                    break;

                case 15:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Excessive light level at laser detector 1";
                    longDescription = $"{errorCode}: There is an excessive light level reading at Laser Detector 1. ";
                    break;

                // Long texts with advice embed \r\n line breaks and a bullet character. They look
                // like an indented list only where line breaks are kept. In this case the bullets
                // are indented by three spaces, while later cases such as 18 and 21 use four.
                case 16:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Pressure Failure";
                    longDescription = $"{errorCode}: Pressure Delivery has failed.\r\n   • Check for missing or damaged vials and caps.\r\n   • Check for damaged electrode assembly.";
                    break;

                // Code 17 is one of the few cases whose long text only repeats the short text
                // after the prefix, for example "17: Voltage Failure". Codes 2, 25 and 96 follow
                // the same pattern.
                case 17:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Voltage Failure";
                    longDescription = $"{errorCode}: Voltage Failure";
                    break;

                // The long text here has three bullet lines, each after a \r\n. A display that
                // strips control characters would run them together after the first sentence.
                case 18:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Current Leakage";
                    longDescription = $"{errorCode}: The High Voltage system was unable to deliver the required current.\r\n    • Check for missing or damaged vials and caps.\r\n    • Check if the electrode or interface block needs cleaning.\r\n    • Check capillary window.";
                    break;

                case 19:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Excessive light level at laser detector 2";
                    longDescription = $"{errorCode}: There is an excessive light level reading at Laser Detector 2. ";
                    break;

                case 20:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Invalid Filter Wavelength Requested";
                    longDescription = $"{errorCode}: An Invalid Filter Wavelength was requested. Verify that the desired filter has been installed.";
                    break;

                // Codes 21, 92 and 93 give the same four checks (lamp, capillary window, aperture,
                // fiber optics). The texts differ only in whether the UV or the PDA detector is
                // named, and the levels differ too: 21 is TimeProgramFatal, while 92 and 93 are
                // InstrumentFatal.
                case 21:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "UV Autozero failed";
                    longDescription = $"{errorCode}: The UV detector cannot set the reference level to zero.\r\n    • Check the lamp.\r\n    • Check the capillary window.\r\n    • Check the aperture.\r\n    • Check the fiber optics.";
                    break;

                // The long text sends the user to a representative. Codes 28, 29 and 30 end the
                // same way, and all four are InstrumentFatal.
                case 22:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "EEPROM Data Error";
                    longDescription = $"{errorCode}: An EEPROM Data Error has occurred. Contact your TORSANO Representative.";
                    break;

                // Code 23 is the only case that returns Skip. A pressure shortfall during pressure
                // injection is therefore graded differently from code 16, the general pressure
                // delivery failure, which is TimeProgramFatal even though both texts give almost
                // the same advice.
                case 23:
                    level = ServiceMessageLevel.Skip;
                    shortDescription = "Can't Reach Pressure";
                    longDescription = $"{errorCode}: The Pressure Delivery function has failed during pressure injection.\r\n    • Check for missing or damaged vial caps.\r\n    • Check if the electrode assembly is damaged.";
                    break;

                // A failed wavelength calibration is only Information here. Calibration-related
                // codes 68, 69, 84, 85 and the success report 87 share this level.
                case 24:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Calibration Failed";
                    longDescription = $"{errorCode}: The Wavelength Calibration has failed.\r\n    • Check if the fiber optics need cleaning or replacement.";
                    break;

                // Code 25 has its own case with Information level and the text "Undefined", so it
                // never reaches the Unknown default. A caller checking for Unknown will treat 25
                // as a mapped, non-fatal code.
                case 25:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Undefined";
                    longDescription = $"{errorCode}: Undefined";
                    break;

                case 26:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Injection Parameter Mis-match.";
                    longDescription = $"{errorCode}: Illegal Injection Parameters.\r\n    • Check the injection parameters.";
                    break;

                case 27:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Tray Number/Carrier Combination Incorrect";
                    longDescription = $"{errorCode}: The Tray Number/Carrier Combination is incorrect. Confirm the tray setup.";
                    break;

                // Codes 28 to 36 are InstrumentFatal failures of position teaching and homing for
                // the inlet and outlet sides. The codes from 37 on that deal with the transport
                // during a move are TimeProgramFatal.
                case 28:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Inlet XYZ Not Taught";
                    longDescription = $"{errorCode}: The Inlet XYZ is not taught. Contact your TORSANO Representative.";
                    break;

                case 29:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Outlet XYZ Not Taught";
                    longDescription = $"{errorCode}: The Outlet XYZ is not Taught. Contact your TORSANO Representative.";
                    break;

                case 30:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "XYZ Positioning to Non-existing Garage";
                    longDescription = $"{errorCode}: The XYZ has been positioned to a nonexistent location. Contact your TORSANO Representative.";
                    break;

                case 31:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Home Inlet Z Sensor Error";
                    longDescription = $"{errorCode}: The Inlet sample transport failed to lower.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 32:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Home Outlet Z Sensor Error";
                    longDescription = $"{errorCode}: The Outlet sample transport failed to lower.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                // Codes 33 and 35 return the same long text, as do 34 and 36. Only the short text
                // names sensor 1 or sensor 2, so a caller that must tell them apart has to use the
                // code or the short text.
                case 33:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Home Inlet XY Sensor 1 Error";
                    longDescription = $"{errorCode}: The Inlet sample transport failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 34:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Home Outlet XY Sensor 1 Error";
                    longDescription = $"{errorCode}: The Outlet sample transport failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 35:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Home Inlet XY Sensor 2 Error";
                    longDescription = $"{errorCode}: The Inlet sample transport failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 36:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Home Outlet XY Sensor 2 Error";
                    longDescription = $"{errorCode}: The Outlet sample transport failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                // Code 37, XYZ not homed before a move, shares its long text with 31 and 32 in
                // wording style, but it is TimeProgramFatal rather than InstrumentFatal.
                case 37:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Not Homed Before Move";
                    longDescription = $"{errorCode}: The sample transport failed initialization.\r\n    • Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 38:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Attempt to Move Empty Tray to Capillary";
                    longDescription = $"{errorCode}: The Sample Transport moved to an empty tray, without the capillary.";
                    break;

                case 39:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Vial Number Out of Range";
                    longDescription = $"{errorCode}: The vial number does not match the installed tray.\r\nConfirm the vial number and tray type.";
                    break;

                // Codes 40 to 43 give the same two bullets. Inlet versus outlet and X versus Y
                // appear in the short text. The long text for 42 does not name a side, so a long
                // description alone cannot place that stall.
                case 40:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ X Inlet Stall Detected";
                    longDescription = $"{errorCode}: The sample transport inlet failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).\r\n    • Clean the transport surface.";
                    break;

                case 41:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ X Outlet Stall Detected";
                    longDescription = $"{errorCode}: The sample transport outlet failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).\r\n    • Clean the transport surface.";
                    break;

                case 42:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Y Inlet Stall Detected";
                    longDescription = $"{errorCode}: The sample transport failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).\r\n    • Clean the transport surface.";
                    break;

                case 43:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Y Outlet Stall Detected";
                    longDescription = $"{errorCode}: The sample transport outlet failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).\r\n    • Clean the transport surface.";
                    break;

                case 44:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ X Collision Prevented";
                    longDescription = $"{errorCode}: A Sample transport collision was prevented. Reconfigure the trays and restart the method.";
                    break;

                case 45:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Excessive Move Error";
                    longDescription = $"{errorCode}: The Sample transport moved in the wrong direction.";
                    break;

                // The long text for code 46 is word for word the same as the one for code 42. Only
                // the code prefix and the short text tell a general move error apart from a Y
                // inlet stall.
                case 46:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Move Error";
                    longDescription = $"{errorCode}: The sample transport failed to reach the target vial.\r\n    • Check for any object that could interfere with the transport (e.g. vials).\r\n    • Clean the transport surface.";
                    break;

                case 47:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Excessive Inlet X Encoder Offset";
                    longDescription = $"{errorCode}: The Sample transport received an excessive inlet X encoder offset.";
                    break;

                // The long text for code 48 ends with a trailing space and the one for 47 does
                // not. The two strings are otherwise parallel, which matters only when comparing
                // exact text.
                case 48:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "XYZ Excessive Outlet X Encoder Offset";
                    longDescription = $"{errorCode}: The Sample transport received an excessive outlet X encoder offset. ";
                    break;

                // An opened cartridge cover is InstrumentFatal. Code 83, an opened sample cover,
                // is TimeProgramFatal, so the two cover codes are graded differently.
                case 49:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Cartridge Cover Opened";
                    longDescription = $"{errorCode}: The Cartridge cover opened during the method. Close the cartridge cover to continue.";
                    break;

                // Codes 50 through 60 are time-outs that wait on the transport, rinse, injection
                // or shutter. Code 50 gives a single bullet about the END statement. Codes 51
                // through 60 all end with the same two bullets about STOP and END statements and
                // the Separation Event.
                case 50:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait inlet vials";
                    longDescription = $"{errorCode}: The sample transport has failed to position the Inlet vials.\r\n    • Please verify the END statement in the Time Program.";
                    break;

                case 51:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait outlet vials";
                    longDescription = $"{errorCode}: The sample transport has failed to position the Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 52:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait inlet and outlet vials";
                    longDescription = $"{errorCode}: The sample transport has failed to position the Inlet and Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 53:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait raise vials";
                    longDescription = $"{errorCode}: The sample transport has failed to raise the Inlet and Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                // Codes 53 and 54 cover raising and lowering both sides together. Codes 73 to 76
                // split the same actions into inlet and outlet, and 73 and 74 reuse this advice
                // text.
                case 54:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait lower vials";
                    longDescription = $"{errorCode}: The sample transport has failed to lower the Inlet and Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 55:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait rinse start";
                    longDescription = $"{errorCode}: The sample transport has failed to rinse the Inlet and Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 56:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait rinse end";
                    longDescription = $"{errorCode}: Unable to confirm the end of the RINSE function.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 57:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait inject start";
                    longDescription = $"{errorCode}: The sample transport has failed to start injection for the Inlet and Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 58:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait inject end";
                    longDescription = $"{errorCode}: The sample transport has failed to stop injection for Inlet and Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 59:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait filter wheel close";
                    longDescription = $"{errorCode}: The shutter has failed to close.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 60:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait filter wheel open";
                    longDescription = $"{errorCode}: The shutter has failed to open.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                // Codes 61, 62 and 91 return the same long text about the Photo Diode Array
                // failing to initialize. The short text is the only field that shows whether a
                // dark scan, a light scan or a PDA scan timed out.
                case 61:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait DAD Dark scan complete";
                    longDescription = $"{errorCode}: The Photo Diode Array has failed to initialize.\r\n    • Turn off instrument power and verify that the detector has been installed correctly.";
                    break;

                case 62:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait DAD light scan complete";
                    longDescription = $"{errorCode}: The Photo Diode Array has failed to initialize.\r\n    • Turn off instrument power and verify that the detector has been installed correctly.";
                    break;

                case 63:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait UV light scan";
                    longDescription = $"{errorCode}: The UV light scan has failed to initialize.";
                    break;

                case 64:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait Voltage ramp down";
                    longDescription = $"{errorCode}: The Voltage ramp down has failed to initialize. Check the high voltage power supply.";
                    break;

                case 65:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait pressure ramp down";
                    longDescription = $"{errorCode}: The pressure ramp down has failed to initialize.";
                    break;

                case 66:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait separation";
                    longDescription = $"{errorCode}: The wait separation has failed to initialize.";
                    break;

                // Code 67 is the only "Time out" short text at InstrumentFatal. The time-outs
                // around it are TimeProgramFatal, apart from 68 and 69, which are Information.
                case 67:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Time out - Wait reach temperature";
                    longDescription = $"{errorCode}: The Temperature setting has failed to initialize. Check the coolant level.";
                    break;

                // The calibration time-outs 68 and 69 are Information, so missing the start or the
                // end of a PDA calibration is reported at the same level as a successful
                // calibration, code 87.
                case 68:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Time out - Wait DAD start calibrating";
                    longDescription = $"{errorCode}: The calibration has failed to initialize. Check the PDA Detector.";
                    break;

                case 69:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Time out - Wait DAD done calibrating";
                    longDescription = $"{errorCode}: The calibration has failed to complete. Check the PDA Detector.";
                    break;

                // Codes 70 to 72 cover tray moves for inlet, outlet and both. Their long texts
                // keep the obstruction advice on the same line as the sentence, with no \r\n,
                // unlike the bulleted transport texts above.
                case 70:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait inlet trays";
                    longDescription = $"{errorCode}: The Inlet Trays have failed to move as expected. Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 71:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait outlet trays";
                    longDescription = $"{errorCode}: The outlet trays have failed to move as expected. Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 72:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait inlet and outlet trays";
                    longDescription = $"{errorCode}: The inlet and outlet trays failed to move as expected.  Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 73:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait raise inlet vials";
                    longDescription = $"{errorCode}: The sample transport has failed to raise the inlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                case 74:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait raise outlet vials";
                    longDescription = $"{errorCode}: The sample transport has failed to raise the Outlet vials.\r\n    • STOP data and END statements may be needed in the Time Program.\r\n    • The END time must be later than the end of the Separation Event.";
                    break;

                // Codes 75 and 76 give obstruction advice on one line. Codes 73 and 74, the
                // matching raise time-outs, give the time-program bullets instead, so raise and
                // lower time-outs lead the user toward different checks.
                case 75:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait lower inlet vials";
                    longDescription = $"{errorCode}: The inlet vials have failed move as expected.  Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                case 76:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait lower outlet vials";
                    longDescription = $"{errorCode}: The outlet vials have failed to move as expected.  Check for any object that could interfere with the transport (e.g. vials).";
                    break;

                // Codes 77 and 78 return the same long text with a trailing space. Whether the
                // wait was for the transport to stop or to move appears only in the short text.
                case 77:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait XYZ stopped";
                    longDescription = $"{errorCode}: The sample transport has reached an error. Restart the instrument and recheck the transport after initialization is complete. ";
                    break;

                case 78:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait XYZ moving";
                    longDescription = $"{errorCode}: The sample transport has reached an error. Restart the instrument and recheck the transport after initialization is complete. ";
                    break;

                // Codes 79 and 80 also share one long text with a trailing space. The peak start
                // and peak end waits differ only in short text and code.
                case 79:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait peak start";
                    longDescription = $"{errorCode}: A method development error has occurred.  The fraction could not be collected beyond the end of the method. ";
                    break;

                case 80:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait peak end";
                    longDescription = $"{errorCode}: A method development error has occurred.  The fraction could not be collected beyond the end of the method. ";
                    break;

                case 81:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait time program pause";
                    longDescription = $"{errorCode}: A time program pause time error has occurred.";
                    break;

                case 82:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Time out - Wait timed separation";
                    longDescription = $"{errorCode}: A time program separation wait time error has occurred.";
                    break;

                case 83:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Sample cover open";
                    longDescription = $"{errorCode}: The Sample cover opened. Close the sample cover.";
                    break;

                // Codes 84 and 85 return the same long text and both are Information. Only the
                // short text says whether the command or the entered pressure value was invalid.
                case 84:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Invalid pressure calibration command";
                    longDescription = $"{errorCode}: An invalid pressure calibration has been set. Recalibrate the pressure and run the method.";
                    break;

                case 85:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Invalid pressure entered for calibration";
                    longDescription = $"{errorCode}: An invalid pressure calibration has been set. Recalibrate the pressure and run the method.";
                    break;

                // The \r\n in this text starts a plain second sentence, with no bullet or indent,
                // so it differs in layout from the bulleted advice elsewhere.
                case 86:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Filter Wheel Home Failure";
                    longDescription = $"{errorCode}: The filter wheel has reached an error.\r\nRestart the instrument and recheck the filter wheel after initialization is complete. ";
                    break;

                // Code 87 reports a success and not a fault. It still goes through this error
                // lookup, at Information level, so callers should not treat every mapped code as a
                // failure.
                case 87:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "PDA Wavelength calibration successful";
                    longDescription = $"{errorCode}: The PDA Wavelength calibration was successful.";
                    break;

                case 88:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Auto zero unavailable";
                    longDescription = $"{errorCode}: The Auto Zero function has failed. Check the lamp and the filter wheel.";
                    break;

                case 89:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "External Trigger time out";
                    longDescription = $"{errorCode}: The External Trigger function has failed. Check the external device.";
                    break;

                case 90:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "PDA Output over flow";
                    longDescription = $"{errorCode}: The instrument is unable to send data to the PC.\r\n    • Do not run other programs during data collection.";
                    break;

                case 91:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "PDA scan time out";
                    longDescription = $"{errorCode}: The Photo Diode Array has failed to initialize.\r\n    • Turn off instrument power and verify that the detector has been installed correctly.";
                    break;

                case 92:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "PDA light low";
                    longDescription = $"{errorCode}: The PDA detector cannot set the reference level to zero.\r\n    • Check the lamp.\r\n    • Check the capillary window.\r\n    • Check the aperture.\r\n    • Check the fiber optics.";
                    break;

                case 93:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "PDA excessive light";
                    longDescription = $"{errorCode}: The PDA detector cannot set the reference level to zero.\r\n    • Check the lamp.\r\n    • Check the capillary window.\r\n    • Check the aperture.\r\n    • Check the fiber optics.";
                    break;

                // Codes 94 and 95 concern the large buffer tray. They are TimeProgramFatal like
                // code 27, whose long text asks for the same tray-setup confirmation.
                case 94:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Large buffer tray vial selection error";
                    longDescription = $"{errorCode}: The vial number/tray combination is incorrect. Confirm the tray setup.";
                    break;

                case 95:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "Large buffer tray pressure value error";
                    longDescription = $"{errorCode}: The pressure setting is incorrect for the installed tray type. Confirm tray setup.";
                    break;

                case 96:
                    level = ServiceMessageLevel.TimeProgramFatal;
                    shortDescription = "External Detector Error";
                    longDescription = $"{errorCode}: External Detector Error";
                    break;

                // Codes 97 and 98 follow the detector and laser pattern seen earlier: multi-line
                // bulleted advice at InstrumentFatal. The LIF text names filters where the UV and
                // PDA texts name the lamp.
                case 97:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "LIF PMT Background too high";
                    longDescription = $"{errorCode}: The LIF Detector cannot set the reference level to zero.\r\n    • Check the filters.\r\n    • Check the capillary window.\r\n    • Check the aperture.\r\n    • Check the fiber optics.";
                    break;

                case 98:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Integrated Laser Hardware Error";
                    longDescription = $"{errorCode}: The integrated laser has encountered certain hardware error.\r\n    • Re-insert / Check the laser module.";
                    break;

                // Code 99 is InstrumentFatal even though the text says the condition may clear by
                // itself after a wait. The level here does not show whether the condition will go
                // away.
                case 99:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Laser Not Ready";
                    longDescription = $"{errorCode}: The laser is not ready to run. This may take up to five minutes, please wait.";
                    break;

                // Code 100 has the short text "Unknown Error", but it is a mapped InstrumentFatal
                // case about lost communication. It is not the Unknown-level default that
                // unmatched codes receive, and its long text carries the "100: " prefix that the
                // default lacks.
                case 100:
                    level = ServiceMessageLevel.InstrumentFatal;
                    shortDescription = "Unknown Error";
                    longDescription = $"{errorCode}: The instrument and software communication has stopped.\r\n    • Restart the instrument and software.";
                    break;

                // Code 1000 is the only case outside 1 to 100. Codes 101 through 999 and anything
                // above 1000 get no case and return the defaults set before the switch.
                case 1000:
                    level = ServiceMessageLevel.Information;
                    shortDescription = "Filter Changed";
                    longDescription = $"{errorCode}: A Filter Position was changed.";
                    break;
                }
        }
    }
}
