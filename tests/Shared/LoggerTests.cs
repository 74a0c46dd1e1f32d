/*
 * Checks that Util's logging honours the configured level. It writes a unique marker through one
 * call that logs at Info and one that logs at Detailed, then searches the library's log file.
 */
using System;
using System.IO;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;

namespace PA800Plus.Tests.Shared
{
    public class LoggerTests
    {
        [Fact]
        public void MessageAtTheConfiguredLevelIsWrittenAndAMoreDetailedOneIsNot()
        {
            // A fresh marker for each run keeps entries from earlier runs from matching.
            var marker = "Log" + Guid.NewGuid().ToString("N").Substring(0, 12);

            Util.IsValidName(marker);                                                   // logs at Info
            Util.ConvertToNumericTrayAndVial(marker, TrayType.Tray8x6, TrayType.Tray6x6, out _, out _, out _); // logs at Detailed

            // The log is read from logs/TORSANO.PA800PlusResources.log under the application base
            // directory.
            var log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "TORSANO.PA800PlusResources.log"));
            Assert.Contains("TORSANO.PA800PlusResources.Util.IsValidName", log);
            Assert.Contains(" - " + marker, log);
            // The Detailed entry would contain "position=" followed by the marker, so its absence
            // shows that Detailed lies above the configured level.
            Assert.DoesNotContain("position=" + marker, log);
        }
    }
}
