using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;

namespace PA800Plus.Tests.Resources
{
    public class ConfigurationParserTests
    {
        [Fact]
        public void ReadsDetectorType()
        {
            var parser = new ConfigurationParser("<Configuration><Driver><Device name=\"PA 800 Plus\"><Parameter name=\"DetectorType\">UV</Parameter></Device></Driver></Configuration>");
            Assert.Equal(DetectorType.UV, parser.GetDetectorType());
        }
    }
}
