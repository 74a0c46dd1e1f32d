/*
 * Creates an NI4882 Device for a given board, primary and secondary address and timeout, making
 * sure the NI4882 assembly is loaded first. On the first call, GetDeviceInstance asks
 * GetAssemblyLatestVersionNumber to scan the GAC folders for a suitable version and loads it by
 * full name. If no suitable version is found, it loads the DLLs from a folder read from the
 * registry instead. Load and construction errors are logged, and the caller gets null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NationalInstruments.NI4882;
using TORSANO.PA800PlusResources;

namespace TORSANO.PA800Plus.Comm
{
    internal static class NationalInstrumentLoader
    {
        /// <summary>
        /// Set only when the GAC scan succeeds, and later calls then skip loading. After the
        /// registry fallback it stays null, so every call repeats that load.
        /// </summary>
        private static AssemblyName AssemblyName;

        internal static Device GetDeviceInstance(int boardNumber, byte primaryAddress, byte secondaryAddress, TimeoutValue timeOut)
        {
            Device deviceInstance = null;

            try
            {
                object[] obj;

                if (AssemblyName == null)
                {
                    string latestVersion;
                    var result = GetAssemblyLatestVersionNumber("NationalInstruments.NI4882", out latestVersion);
                    if(result == true)
                    {
                        // Assembly.Load must resolve this full name before Device is constructed
                        // below.
                        AssemblyName = new AssemblyName("NationalInstruments.NI4882, Version=" + latestVersion + ", Culture=neutral, PublicKeyToken = " + "4febd62461bf11a4" + ", processor architecture = MSIL");
                        Assembly.Load(AssemblyName);
                    }
                    else
                    {
                        // The registry value is used as a raw prefix and file names are appended
                        // to it directly, so it must end with a path separator.
                        var assemblyPath = Utility.ReadHKLMRegistryEntry(@"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx\National Instruments Measurement Studio VS2008 4882", "");
                        try
                        {
                            Logger.Log(DebugLevel.Metric, "assemblyPath=" + assemblyPath);
                            Assembly.LoadFile(assemblyPath + "NationalInstruments.Common.dll");
                            Assembly.LoadFile(assemblyPath + "NationalInstruments.NI4882.dll");
                        }
                        catch (Exception)
                        {
                            Logger.LogError(DebugLevel.Metric, "Unable to load NI assemblies from assemblyPath=" + assemblyPath);
                            // Stops here without trying to construct Device.
                            return null;
                        }
                    }
                }

                obj = new object[] { boardNumber, primaryAddress, secondaryAddress, timeOut };
                // Activator picks the constructor matching (int, byte, byte, TimeoutValue). If it
                // throws, the error is logged and deviceInstance stays null.
                deviceInstance = (Device)Activator.CreateInstance(typeof(Device), obj);
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Metric, string.Format("{0}",e));
            }

            return deviceInstance;
        }

        private static bool GetAssemblyLatestVersionNumber(string assemblyName, out string latestVersionNumber)
        {
            bool result = false;
            // This is a baseline below any real version, so the first qualifying DLL beats it.
            Version latestVersion = new Version("0.0.0.0");
            List<string> assemblyFolderNames = new List<string>();
            assemblyFolderNames.Add("GAC");
            assemblyFolderNames.Add("GAC_32");
            assemblyFolderNames.Add("GAC_64");
            assemblyFolderNames.Add("GAC_MSIL");

            foreach (var assemblyFolderName in assemblyFolderNames)
            {
                var assemblyBaseFolderPath = Path.Combine(@"c:\windows\Microsoft.NET\assembly", assemblyFolderName);
                if (Directory.Exists(assemblyBaseFolderPath))
                {
                    Logger.Log(DebugLevel.Metric, "folder=" + assemblyFolderName);
                    var assemblyBaseFolderGacNI4882Path = Path.Combine(assemblyBaseFolderPath, assemblyName);
                    if (Directory.Exists(assemblyBaseFolderGacNI4882Path))
                    {
                        var assemblyFolders = Directory.GetDirectories(assemblyBaseFolderGacNI4882Path);
                        foreach (var assemblyFolder in assemblyFolders)
                        {
                            Logger.Log(DebugLevel.Metric, "assemblyFolder=" + assemblyFolder);
                            foreach (var assemblyNamePath in Directory.GetFiles(assemblyFolder, "*.dll"))
                            {
                                Logger.Log(DebugLevel.Metric, "assembly=" + assemblyNamePath);
                                // Each candidate DLL is loaded into the process just to read its
                                // version. If one fails to load, the exception leaves this method
                                // and is caught in GetDeviceInstance.
                                var assemblyVersionString = Assembly.LoadFile(assemblyNamePath).GetName().Version.ToString();
                                Logger.Log(DebugLevel.Metric, "assemblyVersionString=" + assemblyVersionString);
                                Version assemblyVersion = new Version(assemblyVersionString);
                                Logger.Log(DebugLevel.Metric, string.Format("assemblyVersion Major={0}, Minor={1}, Build={2}, Revision={3}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build, assemblyVersion.Revision));
                                if (assemblyVersion > latestVersion && assemblyVersion.Build == 45)
                                {
                                    latestVersion = assemblyVersion;
                                    Logger.Log(DebugLevel.Metric, string.Format("latestVersion={0}", latestVersion));
                                    result = true;
                                }

                            }
                        }
                    }
                }
            }
            latestVersionNumber = latestVersion.ToString();
            return result;
        }
    }
}
