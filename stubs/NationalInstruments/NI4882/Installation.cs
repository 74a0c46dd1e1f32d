// Stand-in for the NI-488.2 installer's registry entry: the assembly folder of the
// NationalInstruments.*.dll files, which TORSANO.PA800Plus.Comm's NationalInstrumentLoader reads
// (HKLM, default value, path ending with a separator). Under Mono, HKLM lives in the machine
// store (/etc/mono/registry, or $MONO_REGISTRY_PATH). Call Register() once at the start of a
// program or test run.
using System;
using System.IO;
using Microsoft.Win32;

namespace NationalInstruments.NI4882
{
    public static class Installation
    {
        public const string AssemblyFolderKey = @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx\National Instruments Measurement Studio VS2008 4882";

        /// <summary>Writes the folder of these stand-in assemblies as the installed NI folder; returns it.</summary>
        public static string Register()
        {
            var folder = Path.GetDirectoryName(typeof(Device).Assembly.Location) + Path.DirectorySeparatorChar;
            using (var key = Registry.LocalMachine.CreateSubKey(AssemblyFolderKey))
            {
                if (!folder.Equals(key.GetValue("") as string, StringComparison.Ordinal))
                {
                    key.SetValue("", folder);
                }
            }
            return folder;
        }
    }
}
