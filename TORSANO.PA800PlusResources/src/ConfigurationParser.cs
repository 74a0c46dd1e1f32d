/*
 * Reads PA 800 Plus driver settings from an XML configuration string. The string is parsed once in
 * the constructor and kept in a single XmlDocument that every getter queries. Most getters go
 * through DeviceParameter, which finds a named Parameter element under the Device element whose
 * name attribute is "PA 800 Plus". It falls back to a supplied default, and the getters then
 * convert the text to int, bool or an enum. Parameter does the same lookup under any named child
 * of Driver. Badly formed stored text surfaces as an exception from the typed getters rather than
 * as a default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800PlusResources
{
    [Localizable(false)]
    internal class ConfigurationParser
    {
        private readonly XmlDocument m_xmlDoc;

        /// <summary>
        /// Malformed XML makes LoadXml throw here, so a parser instance only exists for a document
        /// that loaded.
        /// </summary>
        internal ConfigurationParser(string configuration)
        {
            m_xmlDoc = new XmlDocument();
            m_xmlDoc.LoadXml(configuration);
        }

        internal int GetAddress()
        {
            // A missing or duplicated Address yields 1, but text that is not an integer throws
            // FormatException instead of falling back.
            return int.Parse(DeviceParameter("Address", "1"), CultureInfo.InvariantCulture);
        }

        internal bool GetConfigured()
        {
            // bool.Parse accepts True or False in any letter case and throws on anything else,
            // including an empty element.
            return bool.Parse(DeviceParameter("Configured", bool.FalseString));
        }


        internal DetectorType GetDetectorType()
        {
            // Enum.Parse also accepts numeric text, so the default "4" becomes the DetectorType
            // whose underlying value is 4.
            return (DetectorType) System.Enum.Parse(typeof (DetectorType), DeviceParameter("DetectorType", "4"));
        }

        internal string GetDeviceName()
        {
            return DeviceParameter("Device Name", "PA 800 Plus");
        }
        internal string GetFirmwareVersion()
        {
            // An absent or duplicated version gives an empty string, not null.
            return DeviceParameter("FirmwareVersion", "");
        }
        internal InstrumentType GetInstrumentType()
        {
            return (InstrumentType)System.Enum.Parse(typeof(InstrumentType), DeviceParameter("InstrumentType", "4"));
        }

        internal PressureUnit GetPressureUnit()
        {
            return (PressureUnit) System.Enum.Parse(typeof (PressureUnit), DeviceParameter("PressureUnit", "0"));
        }

        internal string GetSerialNumber()
        {
            return DeviceParameter("SerialNumber", "");
        }

        internal string GetSignalName(DetectorType detectorType, ChannelType channelType)
        {
            try
            {
                // Only the Channel1 and Channel2 defaults depend on the detector: with LIF,
                // Channel1 falls back to Relative_Fluorescence_1, and with any other detector to
                // Absorbance_1.
                switch (channelType)
                {
                    case ChannelType.Channel1:
                        return DeviceParameter("Channel1Name",
                            detectorType == DetectorType.LIF ? "Relative_Fluorescence_1" : "Absorbance_1");
                    case ChannelType.Channel2:
                        return DeviceParameter("Channel2Name",
                            detectorType == DetectorType.LIF ? "Relative_Fluorescence_2" : "Absorbance_2");
                    case ChannelType.Channel3:
                        return DeviceParameter("Channel3Name", "Absorbance_3");
                    case ChannelType.Peak:
                        return DeviceParameter("ChannelPeakName", "Peak_Channel");
                    case ChannelType.Reference:
                        return DeviceParameter("ChannelReferenceName", "Reference_Channel");
                    case ChannelType.Voltage:
                        return DeviceParameter("ChannelVoltageName", "Voltage_Channel");
                    case ChannelType.Current:
                        return DeviceParameter("ChannelCurrentName", "Current_Channel");
                    case ChannelType.CartridgeTemperature:
                        return DeviceParameter("ChannelCartridgeTemperatureName", "Cartridge_Temp_Channel");
                    case ChannelType.StorageTemperature:
                        return DeviceParameter("ChannelStorageTemperatureName", "Storage_Temp_Channel");
                    case ChannelType.Pressure:
                        return DeviceParameter("ChannelPressureName", "Pressure_Channel");
                    case ChannelType.Spectrum:
                        return DeviceParameter("ChannelSpectrumName", "Spectrum");
                    default:
                        // A channel value not listed above throws here and passes through the
                        // catch below.
                        throw new ArgumentOutOfRangeException("channelType", channelType, null);
                }
            }
            catch (Exception e)
            {
                // The exception is written to the console and rethrown with its stack trace
                // intact, so callers still see the failure.
                Console.WriteLine(e);
                throw;
            }
        }

        internal bool GetSimulationMode()
        {
            return bool.Parse(DeviceParameter("Simulation", bool.FalseString));
        }

        internal List<int> GetUVFilters()
        {
            try
            {
                // The list always has seven entries: index 0 holds FilterPosition2 and index 6
                // holds FilterPosition8. A missing FilterPosition5 leaves 0 at index 3, while
                // non-numeric text throws.
                return new List<int>
                {
                    int.Parse(DeviceParameter("FilterPosition2", "0"), CultureInfo.InvariantCulture),
                    int.Parse(DeviceParameter("FilterPosition3", "0"), CultureInfo.InvariantCulture),
                    int.Parse(DeviceParameter("FilterPosition4", "0"), CultureInfo.InvariantCulture),
                    int.Parse(DeviceParameter("FilterPosition5", "0"), CultureInfo.InvariantCulture),
                    int.Parse(DeviceParameter("FilterPosition6", "0"), CultureInfo.InvariantCulture),
                    int.Parse(DeviceParameter("FilterPosition7", "0"), CultureInfo.InvariantCulture),
                    int.Parse(DeviceParameter("FilterPosition8", "0"), CultureInfo.InvariantCulture)
                };
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Looks up Configuration/Driver/desiredNode/Parameter with the given name attribute,
        /// returning the default unless exactly one element matches.
        /// </summary>
        internal string Parameter(string desiredNode, string desiredParameter, string defaultValue)
        {
            // XML -> Configuration/Driver/DesiredNode/Parameter[@name="DesiredParameter"]
            string selector = "Configuration/Driver/" + desiredNode + "/Parameter[@name=\"" + desiredParameter + "\"]";
            XmlNodeList nodeList = m_xmlDoc.SelectNodes(selector);
            return nodeList.Count != 1 ? defaultValue : nodeList.Item(0)?.InnerText;
        }

        private string DeviceParameter(string desiredParameter, string defaultValue)
        {
            // XML -> Configuration/Driver/Device[@name="PA 800 Plus"]/Parameter[@name="DesiredParameter"]
            string selector = "Configuration/Driver/Device[@name=\"PA 800 Plus\"]/Parameter[@name=\"" +
                              desiredParameter + "\"]";
            XmlNodeList nodeList = m_xmlDoc.SelectNodes(selector);
            // Zero matches and duplicate matches both give the default; with a single match, its
            // InnerText, including text of any nested elements, is returned.
            return nodeList.Count != 1 ? defaultValue : nodeList.Item(0)?.InnerText;
        }
    }
}
