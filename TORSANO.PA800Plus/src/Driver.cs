/*
 * Reads a default XML configuration from an embedded resource at construction, and every
 * assignment to Configuration rebuilds the parser that Init uses to choose simulation mode for the
 * device it creates. Exit, Connect and Disconnect call the device field directly, so they depend
 * on Init having run first. OnSendReceive splits a "query;key=value" string and answers only the
 * GetConfig query, by downloading the configuration from the given address.
 */
using Mivotor.Chromeleon.Symbols.Extensions;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace TORSANO.PA800Plus
{
    [Mivotor.Chromeleon.DDK.DriverID("TORSANO.PA800Plus")]
    public class Driver : Mivotor.Chromeleon.DDK.IDriver, Mivotor.Chromeleon.DDK.IDriverSendReceive
    {
        /// <summary>
        /// Stays null until Configuration is first assigned, which the constructor does only when
        /// the embedded resource is found.
        /// </summary>
        private ConfigurationParser m_configParser = null;
        private string m_configuration;
        private PA800PlusDevice m_pa800PlusDevice = null;


        public Driver()
        {
            Logger.Log(DebugLevel.Debug);

            Stream stream = null;

            try
            {
                // Returns null when no resource has that name, and Configuration is then left
                // unset.
                stream = GetType().Assembly.GetManifestResourceStream("TORSANO.PA800Plus.DefaultConfig.xml");
                if (stream != null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        Configuration = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                // A bare throw keeps the original stack trace after the message has been traced.
                throw;
            }
            finally
            {
                if (stream != null)
                {
                    // Covers a failure before the reader takes over the stream; closing a stream
                    // the reader has already disposed is permitted.
                    stream.Close();
                }
            }
        }

        public void Init(Mivotor.Chromeleon.DDK.IDDK cmDDK)
        {
            Logger.Log(DebugLevel.Debug, $"InstrumentMap={cmDDK.InstrumentMap}", cmDDK.InstrumentMap);

            m_pa800PlusDevice = new PA800PlusDevice(m_configParser.GetSimulationMode(), Configuration);

            // The configuration text is attached as a string attribute only when Create returns an
            // IAttributeDefinition; for any other result it is not stored.
            if (m_pa800PlusDevice.Create(cmDDK) is IAttributeDefinition node)
            {
                node.AddString((short)293, Configuration);
            }
        }

        public void Exit()
        {
            Logger.Log(DebugLevel.Debug);
            m_pa800PlusDevice.Dispose();
        }

        public void Connect()
        {
            Logger.Log(DebugLevel.Debug);
            m_pa800PlusDevice.OnConnect(true);
        }

        public void Disconnect()
        {
            Logger.Log(DebugLevel.Debug);

            m_pa800PlusDevice.OnDisconnect(true);
        }

        public string Configuration
        {
            get
            {
                return m_configuration;
            }
            set
            {
                Logger.Log(DebugLevel.Debug, string.Empty);
                m_configuration = value;
                // Rebuilding the parser on every set makes the next Init read simulation mode from
                // the latest text.
                m_configParser = new ConfigurationParser(m_configuration);
            }
        }

        /// <summary>
        /// Parses the input string parameters provided from the Chromeleon Script Device Command
        /// https://help.thermofisher.com/CmHelp/1101282e-1c20-4e4f-afd0-09a3de1b0b90/driver_advanced_features.html#driver_advanced_features_driver_module_functions
        /// </summary>
        /// <param name="inputString">Unparsed string of input parameters in the form of query;param1=value;param2=value2</param>
        /// <param name="outputString">Return value that will be converted to a string by Chromeleon</param>
        [Localizable(false)]
        public void OnSendReceive(Mivotor.Chromeleon.DDK.IDDK cmDDK, string inputString, out string outputString)
        {
            outputString = string.Empty;

            // For example, "GetConfig;address=3" gives query "GetConfig" and parameters {address:
            // "3"}.
            ParseSendReceiveInput(inputString, out var query, out var parameters);

            // Any other query returns an empty string. A missing "address" key throws
            // KeyNotFoundException, and a non-numeric value makes Convert.ToInt32 throw
            // FormatException.
            if (query == "GetConfig")
            {
                Logger.Log(DebugLevel.Debug, $"address={parameters["address"]}");
                outputString = DownloadConfiguration(Convert.ToInt32(parameters["address"]));
            }

            Logger.Log(DebugLevel.Debug, $"query={query},outputString={outputString}");
        }

        /// <summary>
        /// Attempts to connect to a PA800 Plus and, if connected, queries the instrument to obtain an XML response string.
        /// </summary>
        /// <param name="address">Instrument's address</param>
        /// <returns>Instrument's XML Configuration</returns>
        private string DownloadConfiguration(int address)
        {
            Logger.Log(DebugLevel.Debug);
            try
            {
                if (m_pa800PlusDevice == null || m_pa800PlusDevice.SimulationMode)
                {
                    // Before Init, or in simulation mode, a temporary "real" device connects and reads
                    // the config; it is disposed afterwards and the driver's own device is kept.
                    Logger.Log(DebugLevel.Debug, "myDevice == null or simulated");
                    using (var device = new PA800PlusDevice(false, address))
                    {
                        return device.DownloadConfiguration();
                    }
                }
                else
                {
                    // This changes the live device's address, and the change persists after the
                    // download.
                    m_pa800PlusDevice.Address = address;
                }

                return m_pa800PlusDevice.DownloadConfiguration();
            }
            catch (Exception e)
            {
                // The full exception text is logged before it is rethrown to the caller.
                Logger.LogError(DebugLevel.Debug, $"{e}");
                throw;
            }
        }

        private static void ParseSendReceiveInput(string parameterInput, out string query, out Dictionary<string, string> parameters)
        {
            parameters = new Dictionary<string, string>();

            //"query;param1=value;param2=value"
            //The first input before the ; delimitter is always the query
            string[] splitInput = parameterInput.Split(';');
            // An empty input gives the query "" and no parameters.
            query = splitInput[0];
            for (int i = 1; i < splitInput.Length; i++)
            {
                // "a=b=c" stores key "a" with value "b", and later parts are ignored. A token
                // without '=' (including the empty token after a trailing ';') throws when index 1
                // is read, and a repeated key makes Add throw ArgumentException.
                var keyValuePair = splitInput[i].Split('=').ToList();
                parameters.Add(keyValuePair[0], keyValuePair[1]);
            }
        }
    }
}
