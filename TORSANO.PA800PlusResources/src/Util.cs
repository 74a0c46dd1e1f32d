/*
 * Static helpers that convert vial numbers to and from tray position text such as "SI:B2". They
 * also check vials, injection durations, pressures and inlet/outlet pairs against fixed limits and
 * tables, turn status XML and item values into integers, and compare or edit instrument method
 * steps. Position conversion runs two mirrored paths: ConvertToAlphanumericPosition calls
 * ConvertToAlphanumericVialPosition, and ConvertToNumericTrayAndVial calls
 * ConvertToNumericVialPosition and then ParseVialColumnAndRow. Two item-ID lists are filled once
 * in the static constructor and decide which item changes need a channel or vial-positioning
 * command. Many methods catch, log and rethrow; GetItemValues, EscapeXml, ToXML,
 * GetParameterString and AreMethodsEqual return null, empty or false instead.
 */
namespace TORSANO.PA800PlusResources
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using System.Xml.Serialization;

	using Mivotor.Chromeleon.DDK;
	using Mivotor.Chromeleon.Symbols;

	using TORSANO.PA800PlusResources.Enums;
	using TORSANO.PA800PlusResources.Properties;

	using Resources = TORSANO.PA800PlusResources.Properties.Resources;

	/// <summary>
	/// This class contains a set of utility function, that should be available for all sub modules.
	/// </summary>
	internal static class Util
	{
		/// <summary>
		/// Item IDs whose change needs a channel-parameters command. NeedsSetChannelParamsCommand
		/// only tests membership, so the order of entries has no effect, and an ID added here
		/// applies to every caller.
		/// </summary>
		private static readonly List<long> ChannelParameters;
		/// <summary>
		/// Item IDs whose change needs the vial-positioning command, tested by
		/// NeedsExecuteVialPositioningCommand.
		/// </summary>
		private static readonly List<long> VialPositioningParameters;
		/// <summary>
		/// Millibar per psi: psi × 68.95 gives mbar and mbar ÷ 68.95 gives psi, so 5 psi
		/// corresponds to 344.75 mbar. Both conversion methods use it, and so does the tolerance in
		/// IsValidPressureDurationCombination.
		/// </summary>
		private const double PsiToMbarFactor = 68.95;
		/// <summary>
		/// Expression-bodied, so each access calls Constants.ItemDefinitions() again rather than
		/// keeping one collection. GetIntItemValueOrIndex and GetItemName search it by ID.
		/// </summary>
		private static ItemCollection ItemCollection => Constants.ItemDefinitions().ItemCollection;

		/// <summary>
		/// Runs once before any Util member is first used, so both ID lists are complete before any
		/// lookup reads them.
		/// </summary>
		static Util()
		{
			// SetChannelParameterMapping table
			ChannelParameters = new List<long>();

			VialPositioningParameters = new List<long>();
			
			ChannelParameters.Add(97);  // ChannelSelect
			ChannelParameters.Add(173); // DetectorMode
			ChannelParameters.Add(174); // WaveLength1
			ChannelParameters.Add(175); // WaveLength2
			ChannelParameters.Add(176); // WaveResolution
			ChannelParameters.Add(135); // SampleRate
			ChannelParameters.Add(177); // Compensation
			ChannelParameters.Add(178); // SpectralBandWidth
			ChannelParameters.Add(179); // SpectralSpan
			ChannelParameters.Add(105); // StreamOut1_Options1
			ChannelParameters.Add(107); // StreamOut2_Options1
			ChannelParameters.Add(109); // StreamOut3_Options1
			ChannelParameters.Add(111); // StreamOut4_Options1
			ChannelParameters.Add(113); // StreamOut5_Options1
			ChannelParameters.Add(106); // StreamOut1_Options2
			ChannelParameters.Add(108); // StreamOut2_Options2
			ChannelParameters.Add(110); // StreamOut3_Options2
			ChannelParameters.Add(112); // StreamOut4_Options2
			ChannelParameters.Add(114); // StreamOut5_Options2

			// ExecuteVialPositioning table
			VialPositioningParameters.Add(65);
			VialPositioningParameters.Add(66);
			VialPositioningParameters.Add(67);  // UseInletTray
			VialPositioningParameters.Add(68);  // UseOutletTray
		}

		/// <summary>
		/// Helper function to create position type for parameter type definitions of type IDDK.
		/// </summary>
		/// <param name="ddk">Different Development kit object.</param>
		/// <param name="side">Inlet or outlet side.</param>
		/// <param name="sampleTrayType">TrayType which was configured for instrument.</param>
		/// <returns>Typed position that can be used for defining IDDK type parameters.</returns>
		public static ITypeInt CreatePositionType(IDDK ddk, Side side, TrayType sampleTrayType)
		{
			ITypeInt result;
			try
			{
				int numberOfSubTrays;
				int numberOfVials;
				// Only Tray8x6 (6 × 8 = 48) and Tray96PositionOrNoTray (8 × 12 = 96) get a full
				// sample grid. Every other tray type, Tray6x6 and LargeReservoir included, gets a
				// single sample position.
				switch (sampleTrayType)
				{
					case TrayType.Tray8x6:
						numberOfSubTrays = 6;
						numberOfVials = 8;
						break;
					case TrayType.Tray96PositionOrNoTray:
						numberOfSubTrays = 8;
						numberOfVials = 12;
						break;
					default:
						// set 'no tray'
						numberOfSubTrays = 1;
						numberOfVials = 1;
						break;
				}

				// The range holds the sample positions followed by 36 buffer positions: Tray8x6
				// gives 1..84, Tray96PositionOrNoTray gives 1..132 and the single-position default
				// gives 1..37. The named values added below fill exactly this range, in order.
				result = ddk.CreateInt(1, numberOfVials * numberOfSubTrays + 36);
				// Running value shared by both loops, so the buffer names continue after the last
				// sample name instead of restarting at 1.
				var auditLevel = 0;
				for (var i = 1; i <= numberOfVials * numberOfSubTrays; i++)
				{
					// Sample names use the configured tray layout and the SI or SO prefix for the
					// side, so on Tray8x6 inlet value 9 is named "SI:B1". In the default case the
					// single name is formatted with sampleTrayType itself: Tray6x6 yields "SI:A1"
					// and LargeReservoir yields "SI:1".
					result.AddNamedValue($"{ConvertToAlphanumericPosition(i, sampleTrayType, side, true)}", ++auditLevel);
				}

				for (var i = 1; i <= 36; i++)
				{
					// Buffer positions always use the 6x6 layout with the BI or BO prefix. With a
					// Tray8x6 sample tray, value 49 is "BI:A1" and value 84 is "BI:F6".
					result.AddNamedValue($"{ConvertToAlphanumericPosition(i, TrayType.Tray6x6, side, false)}", ++auditLevel);
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// Zero always passes. Any other duration must lie in [1, 999], or in [2, 999] when
		/// isVacuum is true, so 1.5 fails for vacuum. A null duration fails, because lifted
		/// comparisons with null are false.
		/// </summary>
		internal static bool IsValidInjectionDuration(double? duration, string command, out string message, bool isVacuum = false)
		{
			Logger.Log(DebugLevel.Info, $"duration={duration}");

			message = string.Empty;
			bool result;
			try
			{
				var minDuration = isVacuum ? 2d : 1d;
				const double maxDuration = 999;

				result = duration == 0 || (duration >= minDuration && duration <= maxDuration);

				if (!result)
				{
					// A null command selects the sequence-wide message, which takes only the two
					// limits. Otherwise the command name is passed as the first format argument.
					message = command == null ? string.Format(Resources.AuditMessage_InvalidDurationSequence, minDuration, maxDuration)
												: string.Format(Resources.AuditMessage_InvalidDuration, command, minDuration, maxDuration);
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// Deserializes status XML into ItemValues. Null or empty input throws inside the try; that
		/// exception and any deserialization error are caught and logged, so the caller receives
		/// null rather than an exception and must check for it.
		/// </summary>
		internal static ItemValues GetItemValues(string statusXML)
		{
			Logger.Log(DebugLevel.Info, string.Empty);
			ItemValues itemValues = null;
			try
			{
				if (!string.IsNullOrEmpty(statusXML))
				{
					using (var stringReader = new StringReader(statusXML))
					{
						var serializer = new XmlSerializer(typeof(ItemValues));
						itemValues = (ItemValues)serializer.Deserialize(stringReader);
					}
				}
				else
				{
					Logger.Log(DebugLevel.Info, ": statusXML is NULL");

					throw new Exception("statusXML is NULL");
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
			}

			return itemValues;
		}

		/// <summary>
		/// Each of the four driver levels maps to one Chromeleon level. Any other value falls
		/// through and returns the Chromeleon AuditLevel with numeric value 0 that was set at the
		/// start.
		/// </summary>
		public static Mivotor.Chromeleon.Symbols.AuditLevel ParseAuditLevel(AuditLevel itemAuditLevel)
		{
			var auditLevel = (Mivotor.Chromeleon.Symbols.AuditLevel)0;

			Logger.LogInfo(DebugLevel.Detailed, $"itemAuditLevel={itemAuditLevel}");

			try
			{
				switch (itemAuditLevel)
				{
					case AuditLevel.Normal:
						auditLevel = Mivotor.Chromeleon.Symbols.AuditLevel.User;
						break;
					case AuditLevel.Advanced:
						auditLevel = Mivotor.Chromeleon.Symbols.AuditLevel.Administrator;
						break;
					case AuditLevel.Expert:
						auditLevel = Mivotor.Chromeleon.Symbols.AuditLevel.Security;
						break;
					case AuditLevel.Service:
						auditLevel = Mivotor.Chromeleon.Symbols.AuditLevel.ServiceSetup;
						break;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return auditLevel;
		}

		/// <summary>
		/// Grid trays accept vials from 1 up to GetTrayMaxValue (36, 48 or 96). A tray type not
		/// handled in the switch returns false, and every false result is logged with the vial and
		/// tray type.
		/// </summary>
		internal static bool CheckVialRange(int vial, TrayType trayType)
		{
			var ret = false;
			try
			{
				switch (trayType)
				{
					case TrayType.Tray6x6:
						if (vial >= 1 && vial <= GetTrayMaxValue(trayType))
						{
							ret = true;
						}

						break;
					case TrayType.LargeReservoir:
						// LargeReservoir accepts a fixed sparse set instead of a range: 1–5, 7–11,
						// 26 and 28. Vial 6 or 12 is therefore rejected, and GetTrayMaxValue is
						// not consulted for this type.
						if ((vial >= 1 && vial <= 5) || (vial >= 7 && vial <= 11) || vial == 26 || vial == 28)
						{
							ret = true;
						}

						break;
					case TrayType.Tray8x6:
						if (vial >= 1 && vial <= GetTrayMaxValue(trayType))
						{
							ret = true;
						}

						break;
					case TrayType.Tray96PositionOrNoTray:
						if (vial >= 1 && vial <= GetTrayMaxValue(trayType))
						{
							ret = true;
						}

						break;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			if (!ret)
			{
				Logger.LogError(DebugLevel.Info, $"vial={vial}, trayType={trayType}");
			}

			return ret;
		}

		/// <summary>
		/// The value of the last property step in the method whose symbol has this dotted path
		/// ("&lt;Instrument&gt;.Detector_Type"), in any stage; null when the method has none.
		/// </summary>
		internal static Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.INumericSymbolValue GetNumericNumericSymbolValue(Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.IEditMethod method, string symbolPath)
		{
			Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.INumericSymbolValue value = null;
			// Scans every stage, time step and symbol step without stopping, so when several
			// property steps share the path, the last one found wins. If that last value is not
			// numeric, the as-cast sets null even when an earlier step held a numeric value.
			foreach (var stage in method.Stages)
				foreach (var timeStep in stage.TimeSteps)
					foreach (var step in timeStep.SymbolSteps)
						if (step is Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.IPropertyStep propertyStep && step.Symbol.Path == symbolPath)
							value = propertyStep.SymbolValue as Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.INumericSymbolValue;
			return value;
		}

		/// <summary>
		/// Writes the detector type (its number) into the method's "&lt;Instrument&gt;.Detector_Type" step,
		/// adding the step to the first instrument configuration time step when the method has none.
		/// </summary>
		internal static void UpdateDetectorType(Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.IEditMethod method, Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.IEditorPlugIn plugIn, Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.IEditorComponent component, DetectorType detectorType)
		{
			// The path is the plug-in symbol's name joined to the property name, which is the same
			// string GetNumericNumericSymbolValue compares with Symbol.Path.
			string path = plugIn.Symbol.Name + "." + Constants.PropertyNameDetectorMethod;
			var value = GetNumericNumericSymbolValue(method, path);
			// A step is created only when none exists; an existing step is updated in place
			// wherever it sits.
			if (value == null)
			{
				var symbol = method.SymbolTable.Child(path);
				// Without the symbol in the method's symbol table no step can be created, so the
				// method logs and leaves the method unchanged.
				if (symbol == null)
				{
					Logger.LogError(DebugLevel.Info, $"{path} not found");
					return;
				}
				var step = (Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.IPropertyStep)method.CreateStep(symbol, component);
				var stage = method.Stages.GetStage(Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.SeparationMethodStage.InstrumentConfiguration, true);
				// An empty configuration stage has no time step to hold the new step, so a
				// time-zero step is inserted first. The new step always goes into TimeSteps[0].
				if (stage.TimeSteps.Count == 0)
				{
					stage.TimeSteps.Insert(0, Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.MethodTime.Zero);
				}
				stage.TimeSteps[0].SymbolSteps.Add(step);
				value = (Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.INumericSymbolValue)step.SymbolValue;
			}
			// Stores the enum's underlying integer.
			value.Value = (int)detectorType;
		}

		/// <summary>
		/// Helper method for converting a status string into a Chromeleon conform name string.
		/// </summary>
		/// <param name="inputString">String value describing a pressure, temperature, valve position etc.</param>
		/// <returns>A Chromeleon conform name string.</returns>
		[Localizable(false)]
		internal static string ChromeleonizedString(string inputString)
		{
			// Replacements run left to right, so "Up/Down 1.5 <x>" becomes "Up_or_Down_1_5_ltxgt".
			// GetIntItemValueOrIndex passes both list entries and status text through this method
			// so that they compare in the same form. A null input throws NullReferenceException.
			return inputString.Replace("/", "_or_").Replace(".", "_").Replace(" ", "_").Replace("<", "lt").Replace(">", "gt").Replace("-", "_").Replace('ë', 'e');
		}

		/// <summary>
		/// Only MBAR is converted: 344.75 mbar becomes 5 psi. Any other unit passes through
		/// unchanged. Unlike ConvertPSIToCurrentPressureUnit, this method neither rounds nor
		/// throws.
		/// </summary>
		internal static double ConvertCurrentPressureUnitToPSI(double pressure, PressureUnit pressureUnit)
		{
			if (pressureUnit == PressureUnit.MBAR)
			{
				return pressure / PsiToMbarFactor;
			}

			return pressure;
		}

		// Converts pressure in PSI to the specified pressure unit
		internal static double ConvertPSIToCurrentPressureUnit(double pressure, PressureUnit desiredPressureUnit, int digits = 2)
		{
			switch (desiredPressureUnit)
			{
				case PressureUnit.MBAR:
					// Only the mbar result is rounded to digits places; 100 psi gives 6895 mbar. A
					// psi value is returned exactly as given.
					return Math.Round(pressure * PsiToMbarFactor, digits);
				case PressureUnit.PSI:
					return pressure;
				default:
					throw new ArgumentOutOfRangeException("desiredPressureUnit", desiredPressureUnit, null);
			}
		}

		/// <summary>
		/// Picks the sample or buffer enum for the side and delegates. The boxed InletTray or
		/// OutletTray value chooses the SI, SO, BI or BO prefix in the overload below. An unknown
		/// side throws before any formatting.
		/// </summary>
		internal static string ConvertToAlphanumericPosition(int vial, TrayType trayType, Side side, bool isSampleTray)
		{
			object tray;
			switch (side)
			{
				case Side.Inlet:
					tray = isSampleTray ? InletTray.Sample : InletTray.Buffer;
					break;
				case Side.Outlet:
					tray = isSampleTray ? OutletTray.Sample : OutletTray.Buffer;
					break;
				default:
					throw new ArgumentOutOfRangeException("side", side, null);
			}

			return ConvertToAlphanumericPosition(vial, trayType, tray);
		}

		// Converts the vial and the tray into the ontology/sequence notation:
		//  BI:A1 - Buffer Inlet
		//  BO:A1 - Buffer Outlet
		//  SI:B2 - Sample Inlet
		//  SO:B2 - Sample Outlet
		//
		// where A and B are now [A..F] for the 6x6 tray; [A..F] for the 8x6 tray ; [A..H] for other trays (e.g., 12x8 tray)
		//       2 may be [1..6] for the 6x6 tray; [1..8] for the 8x6 tray ; [1..12] for other trays (e.g., 12x8 tray)
		internal static string ConvertToAlphanumericPosition(int vial, TrayType trayType, object tray)
		{
			string result;
			try
			{
				// A vial of 0 or less yields "--" without looking at the tray. Otherwise the vial
				// text is built first, so an unsupported tray type throws even when the tray is
				// None.
				if (vial > 0)
				{
					result = ConvertToAlphanumericVialPosition(vial, trayType);
					// tray is typed object so that one method serves both enums. None gives "--",
					// and an object that is neither enum, null included, also gives "--".
					if (tray is InletTray)
					{
						switch ((InletTray)tray)
						{
							case InletTray.None:
								result = "--";
								break;
							case InletTray.Buffer:
								result = "BI:" + result;
								break;
							case InletTray.Sample:
								result = "SI:" + result;
								break;
							default:
								throw new ArgumentOutOfRangeException();
						}
					}
					else if (tray is OutletTray)
					{
						switch ((OutletTray)tray)
						{
							case OutletTray.None:
								result = "--";
								break;
							case OutletTray.Buffer:
								result = "BO:" + result;
								break;
							case OutletTray.Sample:
								result = "SO:" + result;
								break;
							default:
								throw new ArgumentOutOfRangeException();
						}
					}
					else
					{
						result = "--";
					}
				}
				else
				{
					result = "--";
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		internal static string ConvertToAlphanumericVialPosition(int vial, TrayType trayType)
		{
			string result;
			try
			{
				// Grid trays divide vial − 1 by the row length: the quotient selects the letter
				// and the remainder plus one gives the number. Vial 7 on Tray6x6 is 6 ÷ 6 = 1 r 0,
				// so "B1"; vial 96 on Tray96PositionOrNoTray is 95 ÷ 12 = 7 r 11, so "H12". No
				// range check is made here (CheckVialRange does that), so vial 37 on Tray6x6 gives
				// "G1".
				if (vial > 0)
				{
					switch (trayType)
					{
						case TrayType.Tray6x6:
							{
								var column = Math.DivRem(vial - 1, 6, out var row);
								var letterOfColumn = (char)('A' + column);
								result = $"{letterOfColumn}{row + 1}";
							}

							break;
						case TrayType.Tray8x6:
							{
								var column = Math.DivRem(vial - 1, 8, out var row);
								var letterOfColumn = (char)('A' + column);
								result = $"{letterOfColumn}{row + 1}";
							}

							break;
						case TrayType.Tray96PositionOrNoTray:
							{
								var column = Math.DivRem(vial - 1, 12, out var row);
								var letterOfColumn = (char)('A' + column);
								result = $"{letterOfColumn}{row + 1}";
							}
							break;
						case TrayType.LargeReservoir:
							// LargeReservoir positions are plain numbers with no letter, such as
							// "26".
							result = vial.ToString();
							break;
						default:
							throw new ArgumentOutOfRangeException("trayType", trayType, null);
					}
				}
				else
				{
					result = "--";
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// Converts the ontology/sequence notation of SeptaPosition from alphanumeric to numeric:
		///  BI:A1 - Buffer Inlet
		///  BO:A1 - Buffer Outlet
		///  SI:B2 - Sample Inlet
		///  SO:B2 - Sample Outlet
		/// A and B are now [A..F] for the 6x6 tray; [A..F] for the 8x6 tray ; [A..H] for other trays (e.g., 12x8 tray)
		/// 2 may be [1..6] for the 6x6 tray; [1..8] for the 8x6 tray ; [1..12] for other trays (e.g., 12x8 tray)
		/// </summary>
		internal static bool ConvertToNumericTrayAndVial(string position, TrayType sampleTrayType, TrayType bufferTrayType, out int vial, out int tray, out TrayType trayType)
		{
			Logger.LogInfo(DebugLevel.Detailed, $"position={position}, sampleTrayType={sampleTrayType}, bufferTrayType={bufferTrayType}");

			vial = 0;
			tray = 0;
			var result = false;
			// These are the results when the position does not match the pattern: false, vial 0,
			// tray 0 and Tray8x6.
			trayType = TrayType.Tray8x6;

			try
			{
				// The pattern is not anchored, so it only needs a prefix, colon, letter and digits
				// somewhere in the string. The text before the first colon must still be exactly
				// SI, BI, SO or BO, or the default case throws. "SI:B2" with a Tray6x6 sample tray
				// gives the inlet Sample tray, Tray6x6 and vial 8.
				var regEx = new Regex("(SI|SO|BI|BO):[A-Za-z][0-9]+");
				if (!string.IsNullOrEmpty(position) && regEx.IsMatch(position))
				{
					var trayString = position.Split(':');
					var trayPosition = trayString[0];
					var septaPosition = trayString[1];

					// Sample prefixes use sampleTrayType and buffer prefixes use bufferTrayType,
					// so the same text decodes differently per tray: "BI:B2" with a Tray8x6 buffer
					// tray gives vial 10.
					switch (trayPosition)
					{
						case "SI":
							tray = (int)InletTray.Sample;
							trayType = sampleTrayType;
							break;
						case "BI":
							tray = (int)InletTray.Buffer;
							trayType = bufferTrayType;
							break;
						case "SO":
							tray = (int)OutletTray.Sample;
							trayType = sampleTrayType;
							break;
						case "BO":
							tray = (int)OutletTray.Buffer;
							trayType = bufferTrayType;
							break;
						default:
							throw new ArgumentException("Unknown tray:" + trayPosition, "trayString");
					}

					vial = ConvertToNumericVialPosition(septaPosition, trayType);

					result = true;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			Logger.LogInfo(DebugLevel.Detailed, $"result={result}, vial={vial}, tray={tray}");
			return result;
		}

		internal static int ConvertToNumericVialPosition(string vial, TrayType trayType)
		{
			int result;
			try
			{
				// Inverse of ConvertToAlphanumericVialPosition, computed as (column − 1) × row
				// length + row. "H12" on Tray96PositionOrNoTray gives 7 × 12 + 12 = 96. Text
				// without a letter followed by digits returns 0.
				if (ParseVialColumnAndRow(vial, out var column, out var row))
				{
					switch (trayType)
					{
						case TrayType.Tray6x6:
							result = ((column - 1) * 6) + row;
							break;
						case TrayType.Tray8x6:
							result = ((column - 1) * 8) + row;
							break;
						case TrayType.Tray96PositionOrNoTray:
							result = ((column - 1) * 12) + row;
							break;
						case TrayType.LargeReservoir:
							// LargeReservoir adds the column offset and the row directly, so "A5"
							// gives 5 and "B5" gives 6. A bare number such as "26", the form
							// ConvertToAlphanumericVialPosition produces for this tray, has no
							// letter and returns 0.
							result = (column - 1) + row;
							break;
						default:
							throw new ArgumentOutOfRangeException("trayType", trayType, null);
					}
				}
				else
				{
					result = 0;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// This method escapes characters in an xml string, such that the resulting string can by used as a HTML-safe xml string for appropriate display in a browser.
		/// </summary>
		/// <param name="xmlString">String val</param>
		/// <returns>HTML-safe xml string containing escaped reserved characters.</returns>
		internal static string EscapeXml(string xmlString)
		{
			var str = string.Empty;
			try
			{
				if (xmlString != string.Empty && !string.IsNullOrEmpty(xmlString))
				{
					// The string is parsed and the document's InnerXml is returned, so the result
					// is the text as re-serialized by System.Xml rather than the input itself.
					// Null, empty or unparseable input returns an empty string, and parse errors
					// are logged, not thrown.
					var doc = new XmlDocument();
					doc.LoadXml(xmlString);
					str = doc.InnerXml;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				str = string.Empty;
			}

			return str;
		}

		/// <summary>
		/// Finds the VialIncrement entry for this composite command and program step, then computes
		/// vial = start + sequenceIndex ÷ increment using integer division. Start 3, increment 2
		/// and sequenceIndex 5 give 3 + 2 = 5. An increment of 0 or less keeps the start vial, a
		/// missing entry throws, and a side other than Inlet or Outlet returns 0.
		/// </summary>
		internal static int GetIncrementedVial(
			List<VialIncrement> vialIncrements,
			int sequenceIndex,
			CompositeCommand compositeCommand,
			Side side,
			int programStepCounter)
		{
			Logger.LogInfo(DebugLevel.Info, string.Format("programStepCounter={0}", programStepCounter));
			int vial = 0;
			try
			{
				var info = vialIncrements.Find(inc => ((inc.CompositeCommand == compositeCommand) && (inc.ProgramStepIndex == programStepCounter)));
				if (info != null)
				{
					var quotient = 0;
					switch (side)
					{
						case Side.Inlet:
							if (info.InletIncrement > 0)
							{
								Logger.LogInfo(DebugLevel.Info, $"startVial={info.InletStartVial}, inletIncrement={info.InletIncrement}, sequenceIndex={sequenceIndex}, compositeCommand={compositeCommand}, side={side}");
								quotient = Math.DivRem(sequenceIndex, info.InletIncrement, out var remainder);
							}

							vial = info.InletStartVial + quotient;
							break;
						case Side.Outlet:
							if (info.OutletIncrement > 0)
							{
								Logger.LogInfo(DebugLevel.Info, $"startVial={info.OutletStartVial}, outletIncrement={info.OutletIncrement}, sequenceIndex={sequenceIndex}, compositeCommand={compositeCommand}, side={side}");
								quotient = Math.DivRem(sequenceIndex, info.OutletIncrement, out var remainder);
							}

							vial = info.OutletStartVial + quotient;
							break;
					}
				}
				else
				{
					throw new Exception(
						string.Format(
							"Unable to find vialIncrement using compositeCommand={0} and programStepCounter={1}",
							compositeCommand,
							programStepCounter));
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			Logger.LogInfo(DebugLevel.Info, string.Format("vial result={0}", vial));
			return vial;
		}

		/// <summary>
		/// For items defined as string-returning lists, the result is the position of the status
		/// text in the definition's list, with both sides normalized by ChromeleonizedString. For
		/// other items the text is parsed as an int. The method returns 0 when nothing applies,
		/// which callers cannot tell apart from index 0.
		/// </summary>
		internal static int GetIntItemValueOrIndex(typeItem statusItem)
		{
			var value = 0;

			try
			{
				var item = ItemCollection.Find(it => it.ID == statusItem.ID);

				if (item != null && ((item.DataType == DataType.LIST) || (item.List.Count > 0)) && item.Return == DataType.STRING)
				{
					var checkListQuery = new List<string>();

					foreach (ListItem temp in item.List)
					{
						checkListQuery.Add(ChromeleonizedString(temp.Value));
					}

					// Overwrites statusItem.Value with its normalized form ("Warm Up" becomes
					// "Warm_Up"). The caller's object keeps the changed text, and the fallback and
					// the error logs below see it too.
					statusItem.Value = ChromeleonizedString(statusItem.Value);

					var index = checkListQuery.IndexOf(statusItem.Value);

					if (index > -1)
					{
						value = index;
					}
					else
					{
						// if there is an exception be providing some ambigous/overlapping states for properties.
						if (ParseExceptionalProperty(item, statusItem, out var newPropertyValue))
						{
							// Used only when the text is not in the list. ParseExceptionalProperty
							// handles a few item IDs whose status text does not equal any list
							// entry.
							value = Convert.ToInt32(newPropertyValue, CultureInfo.CurrentCulture);
						}
						else
						{
							Logger.LogError(DebugLevel.Info, $"1.Could not parse statusItem to int.(ID={statusItem.ID} Value={statusItem.Value})");
							Logger.LogError(DebugLevel.Info, $"1.Item Info: DataType={item.DataType}, Return={item.Return}");
						}
					}
				}
				else if (int.TryParse(statusItem.Value, out var tempVal))
				{
					// Reached when the item is unknown or is not a string-returning list: "42"
					// gives 42, while "4.2" fails and leaves 0.
					value = tempVal;
				}
				else
				{
					Logger.LogError(DebugLevel.Info, $"2.Could not parse statusItem to int.(ID={statusItem.ID} Value={statusItem.Value})");
					Logger.LogError(DebugLevel.Info, $"2.Item Info: DataType={item?.DataType}, Return={item?.Return}");
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return value;
		}

		/// <summary>
		/// Collects each property's CustomData that is a boxed long, keeping first-seen order and
		/// dropping duplicates. Properties with other or null CustomData are skipped, and an empty
		/// input gives an empty list.
		/// </summary>
		internal static List<long> GetItemIdsFromPropertyList(List<IProperty> properties)
		{
			var itemIds = new List<long>();
			try
			{
				foreach (var prop in properties)
				{
					long itemId;
					var customData = prop.CustomData;
					if (customData is long)
					{
						itemId = (long)customData;
						if (!itemIds.Contains(itemId))
						{
							itemIds.Add(itemId);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return itemIds;
		}

		/// <summary>
		/// Returns the Name of the item definition with this ID, or an empty string when there is
		/// none.
		/// </summary>
		internal static string GetItemName(long itemId)
		{
			var itemName = string.Empty;
			try
			{
				var item = ItemCollection.Find(it => it.ID == itemId);
				if (item != null)
				{
					itemName = item.Name;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return itemName;
		}

		/// <summary>
		/// Converts both vials to their letter column for their tray's row length, then looks up
		/// the inlet column in a table chosen by the pair of tray types. The pair is rejected only
		/// when that column's entry lists the outlet column. Inlet columns without an entry, and
		/// tray pairs without a table, always pass. LargeReservoir on either side throws.
		/// </summary>
		internal static bool IsValidInletOutletCombination(int inletVial, TrayType inletTrayType, int outletVial, TrayType outletTrayType)
		{
			var result = true;
			try
			{
				int inletColumn;
				switch (inletTrayType)
				{
					case TrayType.Tray6x6:
						// The column is the letter of the position: (vial - 1) / per-column count + 1.
						// On a 6x6 tray vial 6 (A6) gives column 1 and vial 7 (B1) gives column 2.
						inletColumn = Math.DivRem(inletVial - 1, 6, out var _) + 1;
						break;
					case TrayType.Tray8x6:
						inletColumn = Math.DivRem(inletVial - 1, 8, out var _) + 1;
						break;
					case TrayType.Tray96PositionOrNoTray:
						inletColumn = Math.DivRem(inletVial - 1, 12, out var _) + 1;
						break;
					default:
						throw new ArgumentOutOfRangeException("inletTrayType", inletTrayType, null);
				}
				int outletColumn;
				switch (outletTrayType)
				{
					case TrayType.Tray6x6:
						outletColumn = Math.DivRem(outletVial - 1, 6, out var _) + 1;
						break;

					case TrayType.Tray8x6:
						outletColumn = Math.DivRem(outletVial - 1, 8, out var _) + 1;
						break;

					case TrayType.Tray96PositionOrNoTray:
						outletColumn = Math.DivRem(outletVial - 1, 12, out var _) + 1;
						break;
					default:
						throw new ArgumentOutOfRangeException("outletTrayType", outletTrayType, null);
				}

				Logger.LogInfo(
					DebugLevel.Info,
					$"inletVial={inletVial}, inletTrayType{inletTrayType}, inletColumn={inletColumn} outletVial={outletVial}, outletTrayType{outletTrayType}, outletColumn={outletColumn}");

				// For the 96-tray inlet table: inlet vial 30 on Tray96PositionOrNoTray is 29 ÷ 12
				// + 1 = column 3, and outlet vial 25 on Tray6x6 is 24 ÷ 6 + 1 = column 5. Column 3
				// forbids {5, 6}, so the pair is invalid.
				var validCombinations = new Dictionary<int, List<int>>();
				if ((inletTrayType == TrayType.Tray6x6 && outletTrayType == TrayType.Tray6x6) ||
					(inletTrayType == TrayType.Tray6x6 && outletTrayType == TrayType.Tray8x6) ||
					(inletTrayType == TrayType.Tray8x6 && outletTrayType == TrayType.Tray6x6) ||
					(inletTrayType == TrayType.Tray8x6 && outletTrayType == TrayType.Tray8x6))
				{
					// these combinations are from 6x6-Option "Replace single sample tray with 48 vial sample tray [6 X 8]"
					validCombinations.Add(1, new List<int> { 4, 5, 6 });
					validCombinations.Add(2, new List<int> { 5, 6 });
					validCombinations.Add(3, new List<int> { 6 });
				}
				else if (inletTrayType == TrayType.Tray96PositionOrNoTray && (outletTrayType == TrayType.Tray6x6 || outletTrayType == TrayType.Tray8x6))
				{
					// these combinations are from 6x6-Option "Replace single sample tray with 96 vial sample tray [8 x 12]"
					validCombinations.Add(1, new List<int> { 4, 5, 6 });
					validCombinations.Add(2, new List<int> { 4, 5, 6 });
					validCombinations.Add(3, new List<int> { 5, 6 });
					validCombinations.Add(4, new List<int> { 6 });
					validCombinations.Add(5, new List<int> { 6 });
				}
				else if ((inletTrayType == TrayType.Tray6x6 || inletTrayType == TrayType.Tray8x6) && outletTrayType == TrayType.Tray96PositionOrNoTray)
				{
					// these combinations are from 6x6-Option "Replace dual sample tray with 96 vial tray on 6x6 inlet [8 x 12]"
					validCombinations.Add(1, new List<int> { 4, 5, 6, 7, 8 });
					validCombinations.Add(2, new List<int> { 6, 7, 8 });
					validCombinations.Add(3, new List<int> { 7, 8 });
				}
				else if (inletTrayType == TrayType.Tray96PositionOrNoTray && outletTrayType == TrayType.Tray96PositionOrNoTray)
				{
					// these combinations are from 6x6-Option "Replace dual sample tray with 192 vial sample tray [8 x 24]"
					validCombinations.Add(1, new List<int> { 5, 6, 7, 8 });
					validCombinations.Add(2, new List<int> { 6, 7, 8 });
					validCombinations.Add(3, new List<int> { 7, 8 });
					validCombinations.Add(4, new List<int> { 8 });
				}

				if (validCombinations.ContainsKey(inletColumn))
				{
					// True means allowed. For example, inlet vial 1 on 6x6 (column 1) with outlet
					// vial 20 on 6x6 (19 / 6 + 1 = column 4) is rejected.
					result = !validCombinations[inletColumn].Contains(outletColumn);
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// The limits are 0.1 psi up to 100 psi, or up to 5 psi with isVacuum. They are converted
		/// into pressureUnit so the pressure is compared in its own unit; in mbar the upper limits
		/// become 6895 or 344.75. Zero always passes and null fails.
		/// </summary>
		internal static bool IsValidPressure(
			double? pressure,
			PressureUnit pressureUnit,
			string command,
			out string message,
			bool isVacuum = false)
		{
			Logger.Log(DebugLevel.Info, $"pressure={pressure}");

			message = string.Empty;
			bool result;
			try
			{
				var minPressurePSI = ConvertPSIToCurrentPressureUnit(0.1, pressureUnit, 1);
				var maxPressurePSI = isVacuum ? ConvertPSIToCurrentPressureUnit(5, pressureUnit) : ConvertPSIToCurrentPressureUnit(100, pressureUnit, 1);
				result = pressure == 0 || (pressure >= minPressurePSI && pressure <= maxPressurePSI);

				if (!result)
				{
					// The lower-cased enum name fills the last placeholder, such as "psi" or
					// "mbar".
					message = string.Format(Resources.AuditMessage_InvalidPressure, command, minPressurePSI, maxPressurePSI, pressureUnit.ToString().ToLower());
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// Rejects a pressure that is too high for the injection duration. One table of maximum psi
		/// per minimum duration serves vacuum and another serves pressure. Each table is scanned
		/// from the longest duration down, and the first row whose duration is at or below
		/// injectionDuration is the band that applies.
		/// </summary>
		internal static bool IsValidPressureDurationCombination(
			double pressure,
			bool isVacuum,
			PressureUnit pressureUnit,
			double injectionDuration,
			int? sampleNumber,
			int? injectionNumber,
			out string message)
		{
			var result = true;
			message = null;
			// Lower bound shown in mbar messages: 0.1 psi converted and rounded to one decimal.
			var minPressurePSI = ConvertPSIToCurrentPressureUnit(0.1, pressureUnit, 1);

			var injectionNumberString = !injectionNumber.HasValue ? "" : string.Format(Resources.AuditMessage_Command_Inject_Number_Insert, injectionNumber);
			var sampleNumberString = !sampleNumber.HasValue ? "" : string.Format(Resources.AuditMessage_Command_Sample_Number_Insert, sampleNumber);

			try
			{
				// The tables are in psi, so the input is converted to psi; mbar is divided by
				// 68.95 without rounding.
				var pressurePSI = ConvertCurrentPressureUnitToPSI(pressure, pressureUnit);

				// Table used when isVacuum is true.
				var pressureVolumeCombinations = new List<PressureDurationTuple>
												 {
													 new PressureDurationTuple
													 {
														 Duration = 4,
														 Pressure = 5,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 3.5,
														 Pressure = 0.4,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 3,
														 Pressure = 0.3,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 2.5,
														 Pressure = 0.15,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 2,
														 Pressure = 0.1,
													 }
												 };

				// Table used for pressure injections. A duration of 3.6 falls into the 3.5 row,
				// because 3.6 is below the 3.8 row, so at most 2 psi is allowed.
				var pressureDurationCombinations = new List<PressureDurationTuple>
												   {
													 new PressureDurationTuple
													 {
														 Duration = 6.3,
														 Pressure = 100,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 5.0,
														 Pressure = 9.5,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 3.8,
														 Pressure = 5,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 3.5,
														 Pressure = 2,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 3.4,
														 Pressure = 0.7,
                                                     },
													 new PressureDurationTuple
													 {
														 Duration = 3,
														 Pressure = 0.5,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 2.5,
														 Pressure = 0.4,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 2,
														 Pressure = 0.3,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 1.5,
														 Pressure = 0.2,
													 },
													 new PressureDurationTuple
													 {
														 Duration = 1,
														 Pressure = 0.1,
													 }
                                                   };

				if (isVacuum)
				{
					// previousDuration bounds each band from above: a row matches only when
					// injectionDuration is at least its duration and below the previous row's, so
					// at most one row can match. When that row's limit is kept, the bound moves
					// down and no later row can match, so the result stays true. A vacuum duration
					// below 2, such as 1.5, never matches and passes.
					var previousDuration = double.MaxValue;
					foreach (var combination in pressureVolumeCombinations.OrderByDescending(comb => comb.Duration))
					{
						// The pressure may exceed the row's limit by up to 0.1 mbar expressed in
						// psi (0.1 ÷ 68.95 ≈ 0.00145 psi) and still pass.
						if (injectionDuration >= combination.Duration
							&& injectionDuration < previousDuration
							&& pressurePSI - combination.Pressure > 0.1 / PsiToMbarFactor)
						{
							// In psi the lower end is written as the literal 0.1. In mbar it is
							// minPressurePSI, and the row's limit is converted and rounded to one
							// decimal, so 2 psi shows as 137.9.
							var pressureString = pressureUnit == PressureUnit.PSI
													 ? string.Format("{0:F1} - {1:F1} {2}", 0.1, combination.Pressure, Enum.GetEnumDescription(pressureUnit))
													 : string.Format("{0:F1} - {1:F1} {2}", minPressurePSI, ConvertPSIToCurrentPressureUnit(combination.Pressure, pressureUnit, 1), Enum.GetEnumDescription(pressureUnit));
							message = string.Format(Resources.AuditMessage_Invalid_Duration_Pressure_Combination, sampleNumberString, injectionNumberString, injectionDuration, pressureString);
							result = false;
							break;
						}
						else
						{
							previousDuration = combination.Duration;
						}
					}
				}
				else
				{
					// Same band scan as the vacuum branch, over the pressure table. With 6 psi at
					// duration 3.6, 6 − 2 exceeds the tolerance, so the result is false and the
					// message gives the range 0.1 - 2.0 with the unit's description.
					var previousDuration = double.MaxValue;
					foreach (var combination in pressureDurationCombinations.OrderByDescending(comb => comb.Duration))
					{
						if (injectionDuration >= combination.Duration
							&& injectionDuration < previousDuration
							&& pressurePSI - combination.Pressure > 0.1 / PsiToMbarFactor)
						{
							var pressureString = pressureUnit == PressureUnit.PSI
													 ? string.Format("{0:F1} - {1:F1} {2}", 0.1, combination.Pressure, Enum.GetEnumDescription(pressureUnit))
													 : string.Format("{0:F1} - {1:F1} {2}", minPressurePSI, ConvertPSIToCurrentPressureUnit(combination.Pressure, pressureUnit, 1), Enum.GetEnumDescription(pressureUnit));
							message = string.Format(Resources.AuditMessage_Invalid_Duration_Pressure_Combination, sampleNumberString, injectionNumberString, injectionDuration, pressureString);
							result = false;
							break;
						}
						else
						{
							previousDuration = combination.Duration;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// True when the ID is one of the four vial-positioning IDs listed in the static
		/// constructor. Exceptions are written to the console, not to the Logger.
		/// </summary>
		internal static bool NeedsExecuteVialPositioningCommand(long itemId)
		{
			try
			{
				return VialPositioningParameters.Contains(itemId);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
		}

		/// <summary>
		/// True when the ID is one of the 19 channel-parameter IDs listed in the static
		/// constructor.
		/// </summary>
		internal static bool NeedsSetChannelParamsCommand(long itemId)
		{
			try
			{
				return ChannelParameters.Contains(itemId);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
		}

		/// <summary>
		/// Takes the first letter as a 1-based, case-insensitive column and the first run of digits
		/// as the row, so "b12" gives column 2, row 12. The patterns are unanchored, so "x-C3"
		/// passes with column 24 from the "x" and row 3. Null input throws from Regex, and a digit
		/// run beyond int range throws OverflowException; both are rethrown.
		/// </summary>
		internal static bool ParseVialColumnAndRow(string vial, out int column, out int row)
		{
			column = 0;
			row = 0;
			var result = false;
			try
			{
				var regEx = new Regex("[A-Za-z][0-9]+");
				if (regEx.IsMatch(vial))
				{
					regEx = new Regex("[A-Za-z]");

					var letterOfColumn = regEx.Match(vial).Value.ToUpper()[0];
					column = letterOfColumn - 'A' + 1;

					regEx = new Regex("[0-9]+");
					row = Convert.ToInt32(regEx.Match(vial).Value);
					result = true;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				Console.WriteLine(e);
				throw;
			}

			return result;
		}

		/// <summary>
		/// Swaps one separator for the current culture's: with a "," culture "1.5" becomes "1,5",
		/// and with a "." culture "1,5" becomes "1.5". Only one of the two characters is replaced
		/// per call, the dot being checked first. Null or empty strings come back as given.
		/// </summary>
		internal static string ReplaceDecimalPoint(string strValue)
		{
			var result = strValue;
			var decSep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
			if (!string.IsNullOrEmpty(strValue))
			{
				if (strValue.Contains(".") && decSep != ".")
				{
					result = strValue.Replace(".", decSep);
				}
				else if (strValue.Contains(",") && decSep != ",")
				{
					result = strValue.Replace(",", decSep);
				}
			}

			return result;
		}

		/// <summary>
		/// Serializes with XmlSerializer for the object's runtime type. A null object or any
		/// serialization failure returns an empty string, and the failure is only logged.
		/// </summary>
		internal static string ToXML(object objToSerialize)
		{
			string xmlStr = string.Empty;

			try
			{
				if (objToSerialize != null)
				{
					var stringwriter = new System.IO.StringWriter(new System.Text.StringBuilder())
					{
						NewLine = string.Empty
					};

					var serializer = new XmlSerializer(objToSerialize.GetType());
					serializer.Serialize(stringwriter, objToSerialize);
					xmlStr = stringwriter.ToString();
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
			}

			return xmlStr;
		}

		/// <summary>
		/// Formats a parameter as "Name=Value" when the symbol is an int, double or string
		/// parameter and the step holds a value of the matching kind. Any other case, or an
		/// exception, gives an empty string. AreMethodsEqual compares these strings, so two
		/// parameters that both format to empty count as equal.
		/// </summary>
		private static string GetParameterString(ICommandStep commandStep, ISymbol symbol)
		{
			var result = string.Empty;

			try
			{
				switch (symbol)
				{
					case IIntParameter _ when commandStep.ParameterValue(symbol as IParameter) is IIntParameterValue parameterValue:
						{
							var intParameter = (IIntParameter)symbol;
							result = $"{intParameter.Name}={parameterValue.Value}";
							break;
						}
					case IDoubleParameter _ when commandStep.ParameterValue(symbol as IParameter) is IDoubleParameterValue parameterValue:
						{
							var doubleParameter = (IDoubleParameter)symbol;
							result = $"{doubleParameter.Name}={parameterValue.Value}";
							break;
						}
					case IStringParameter _ when commandStep.ParameterValue(symbol as IParameter) is IStringParameterValue parameterValue:
						{
							var stringParameter = (IStringParameter)symbol;
							result = $"{stringParameter.Name}={parameterValue.Value}";
							break;
						}
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
			}

			return result;
		}

		/// <summary>
		/// Doubles use the given format with the invariant culture: with "0.0#####", 2 becomes
		/// "2.0" and 1.23456789 becomes "1.234568", so values that differ only beyond six decimals
		/// compare equal. A double without a value returns null. Other objects fall back to
		/// ToString, and a null property throws.
		/// </summary>
		internal static string GetPropertyStringValue(string decimalFormat, object property)
		{
			switch (property)
			{
				case IIntPropertyValue intProperty:
					return intProperty.Value.ToString();
				case IDoublePropertyValue doubleProperty:
					return doubleProperty.Value.HasValue ? doubleProperty.Value.Value.ToString(decimalFormat, CultureInfo.InvariantCulture) : null;
				case IStringPropertyValue stringProperty:
					return stringProperty.Value;
				default:
					return property.ToString();
			}
		}

		/// <summary>
		/// Compares two methods at runtime. This method is mainly used in OperatingModeMixedMode.CheckModeConstraints()
		/// Only the commands that we use in the method for the PA System are compared
		/// </summary>
		/// <param name="currentMethodSteps">Actual steps of the method</param>
		/// <param name="newMethodSteps">Steps of the method that should be compared</param>
		/// <returns></returns>
		internal static bool AreMethodsEqual(IProgramSteps currentMethodSteps, IProgramSteps newMethodSteps)
		{
			Logger.LogInfo(DebugLevel.Info, string.Empty);
			// Starts as true, so two empty step lists compare equal. The catch turns any exception
			// into false.
			bool result = true;
			try
			{
				// The first decision to make is, if both methods have the same amount of steps.
				// If not, we immediately know that they are different.
				if (currentMethodSteps.Count == newMethodSteps.Count)
				{
					// Since the amount of steps in both methods is the same, we have to iterate
					// through both methods and compare the steps against each other.
					for (int i = 0; i < currentMethodSteps.Count; i++)
					{
						// First, we check if both steps have the same type
						// We also do not support Aliases
						var currentStepType = currentMethodSteps[i].GetType();
						var newStepType = newMethodSteps[i].GetType();
						if (currentStepType == newStepType)
						{
							// It is guaranteed that in our setup, every step is only a
							// CommandStep
							// OR
							// a PropertAssignmentStep, so we can cast safely

							// After that we check if the command names are the same
							if (currentMethodSteps[i] is ICommandStep currentCommandStep)
							{
								var newCommandStep = (ICommandStep)newMethodSteps[i];

								// we compare the command name
								if (currentCommandStep.Command.Name != newCommandStep.Command.Name)
								{
									Logger.LogInfo(DebugLevel.Detailed, $"Mismatch in Step [{i}]: Name: {currentCommandStep.Command.Name} != {newCommandStep.Command.Name}");
									result = false;
									break;
								}

								// If the command name is the same, we can compare the parameter amount
								if (currentCommandStep.Command.Children.Count() != newCommandStep.Command.Children.Count())
								{
									Logger.LogInfo(DebugLevel.Detailed, $"Mismatch in Step [{i}]: Parameter Count: {currentCommandStep.Command.Children.Count()} != {newCommandStep.Command.Children.Count()}");
									result = false;
									break;
								}

								// And finally, we have to check the parameters of the method if they are the same as well
								foreach (var parameter in currentCommandStep.Command.Children)
								{
									// the function will output the parameter within the format key=value
									string currentParameter = GetParameterString(currentCommandStep, parameter);
									// The new step's parameter is looked up by the current
									// parameter's name, not by position.
									string newParameter = GetParameterString(newCommandStep, newCommandStep.Command.Children[parameter.Name]);

									// we compare the string representation
									if (currentParameter != newParameter)
									{
										Logger.LogInfo(DebugLevel.Detailed, $"Mismatch in Step [{i}]: Parameter Value: {currentParameter} != {newParameter}"); 
										result = false;
										// This break leaves only the parameter loop; the result
										// check after the type branches then stops the step loop.
										break;
									}
								}
							}
							
							// our current method uses a PA800PAProperty
							else if (currentMethodSteps[i] is IPropertyAssignmentStep currentPropertyStep)
							{
								var newPropertyStep = (IPropertyAssignmentStep)newMethodSteps[i];

								// we compare the value name
								if (currentPropertyStep.Property.Name != newPropertyStep.Property.Name)
								{
									Logger.LogInfo(DebugLevel.Detailed, $"Mismatch in Step [{i}]: Name: {currentPropertyStep.Property.Name} != {newPropertyStep.Property.Name}");
									result = false;
									break;
								}

								// we compare the parameter extracted as string to pass on the lowest common denominator
								string currentValue = GetPropertyStringValue("0.0#####", currentPropertyStep.Value);
								string newValue = GetPropertyStringValue("0.0#####", newPropertyStep.Value);

								// we compare the string representation
								if (currentValue != newValue)
								{
									Logger.LogInfo(DebugLevel.Detailed, $"Mismatch in Step [{i}]: Value: {currentValue} != {newValue}");
									result = false;
									break;
								}
							}
						}
						else
						{
							Logger.LogInfo(DebugLevel.Detailed, $"Mismatch in Step [{i}]: Type: {currentMethodSteps[i].GetType()} != {newMethodSteps[i].GetType()}");
							result = false;
							break;
						}

						// The break inside the parameter loop lands here, so this check is what
						// ends the step loop after a parameter mismatch. Steps of equal type that
						// are neither command nor property-assignment steps also reach here
						// untouched and count as equal.
						if (!result)
						{
							break;
						}
					}
				}
				else
				{
					Logger.LogInfo(DebugLevel.Detailed, $"Step count mismatch: newMethod.Count={newMethodSteps.Count}, currentMethod.Count={currentMethodSteps.Count}");
					result = false;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				result = false;
			}

			Logger.LogInfo(DebugLevel.Info, $"result={result}");
			return result;
		}

		/// <summary>
		/// Vial count per tray type. LargeReservoir reports 36, while CheckVialRange lists its
		/// usable positions separately.
		/// </summary>
		private static int GetTrayMaxValue(TrayType trayType)
		{
			int result;
			switch (trayType)
			{
				case TrayType.Tray6x6:
					result = 36;
					break;
				case TrayType.Tray8x6:
					result = 48;
					break;
				case TrayType.Tray96PositionOrNoTray:
					result = 96;
					break;
				case TrayType.LargeReservoir:
					result = 36;
					break;
				default:
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} is not a valid tray type", trayType), "trayType");
			}

			return result;
		}

		/// <summary>
		/// Maps status text that is not found in an item's value list to an integer for a few fixed
		/// item IDs; any other ID returns false with a null value. ID 133 gives 1 for any text
		/// without "off", empty text included, and ID 83 gives 0 only for exactly "0". IDs 257 and
		/// 258 parse the text as a number and rethrow a FormatException for anything else.
		/// </summary>
		private static bool ParseExceptionalProperty(Item item, typeItem statusItem, out int? newPropertyValue)
		{
			var parseSuccessful = false;
			newPropertyValue = null;
			try
			{
				switch (item.ID)
				{
					case 127: // housing temperature => Raw Value
						// The raw text is compared with one fixed string and mapped to 0. Any
						// other text leaves the item unparsed.
						if (statusItem.Value == "&#x0;&#x0;&#x0;&#x0;")
						{
							newPropertyValue = 0;
							parseSuccessful = true;
						}

						break;
					case 128: // block temperature => Raw Value
						if (statusItem.Value == "&#x0;&#x0;&#x0;&#x0;")
						{
							newPropertyValue = 0;
							parseSuccessful = true;
						}

						break;
					case 4: // Item "Lamp State" Command ID 4 => IsWarmUpOn (OFF=On (default))
						if (statusItem.Value.ToLowerInvariant().Contains("warm"))
						{
							newPropertyValue = 1;
							parseSuccessful = true;
						}

						break;

					case 6: // Item "Housing" Command ID 6 => HousingFanSpeed (Up=0, Down=1 (default))
					case 7: // Item "Cartridge Block" Command ID 7 => BlockFanSpeed
						// "up" is tested before "down", so text containing both maps to 0.
						if (statusItem.Value.ToLowerInvariant().Contains("up"))
						{
							newPropertyValue = 0;
							parseSuccessful = true;
						}
						else if (statusItem.Value.ToLowerInvariant().Contains("down"))
						{
							newPropertyValue = 1;
							parseSuccessful = true;
						}

						break;

					case 257: // Item "OutletTrayPosition" Command ID 257 => OutletTrayPosition, set by user, 0=None, 1=Buffer, 2=Sample
					case 258: // Item "InletTrayPosition" Command ID 258 => InletTrayPosition, set by user, 0=None, 1=Buffer, 2=Sample
						newPropertyValue = Convert.ToInt32(statusItem.Value, CultureInfo.CurrentCulture);
						parseSuccessful = true;
						break;

					case 133: // Item "HighVoltageOn" Command ID 133 => HVState (Off=0 (default), On=1)
						parseSuccessful = true;
						newPropertyValue = statusItem.Value.ToLowerInvariant().Contains("off") ? 0 : 1;
						break;

					case 83: //  DetectorLampIsAlwaysOn
						parseSuccessful = true;
						newPropertyValue = statusItem.Value == "0" ? 0 : 1;
						break;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return parseSuccessful;
		}

		/// <summary>
		/// Accepts non-empty names of at most 24 characters that do not start with a digit and
		/// contain only ASCII letters, digits and underscores. "Method_1" and "_a" pass, while
		/// "1abc", "my-name" and any 25-character name fail.
		/// </summary>
		internal static bool IsValidName(string name)
		{
			Logger.Log(DebugLevel.Info, name ?? "");
			try
			{
				if (string.IsNullOrEmpty(name))
				{
					return false;
				}

				if (name.Length > 24)
				{
					return false;
				}

				if (Char.IsDigit(name[0])) // If digit then invalid
				{
					return false;
				}

				Regex regex = new Regex("^[a-zA-Z0-9_]*$");
				if (regex.IsMatch(name))
				{
					return true;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(DebugLevel.Info, $"{e}");
				throw;
			}

			return false;
		}
	}
}
