/*
 * Opens an editor session for each detector and checks what the plug-in registers. The device must
 * be the only ready-for-inject device, and data acquisition must list exactly the
 * Normal-evaluation channels, in order, with no 3D channel. The device model must carry the
 * detector's icon and three wizard pages. The middle page's title names the detector, and the
 * editor view shows the same pages in the same order.
 */
using System.Linq;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using Xunit;

namespace PA800Plus.Tests.Editor
{
    [Collection("Editor")]
    public class InitializeTests
    {
        [Theory]
        [InlineData("PDA", "PDA", DeviceIcon.UvDetector)]
        [InlineData("UV", "UV", DeviceIcon.UvDetector)]
        [InlineData("LIF", "LIF", DeviceIcon.FluorescenceDetector)]
        public void Initialize_RegistersDeviceAndChannels_AndAddsThreePages(string detector, string pageWord, DeviceIcon icon)
        {
            using (var s = new EditorSession(detector))
            {
                Assert.Same(s.PlugIn.Symbol, s.PlugIn.System.InjectorSubsystem.ReadyForInjectDevices.Single());
                var normal = s.PlugIn.Symbol.ChildrenOfType(SymbolType.Channel).Where(c => ((IChannel)c).EvaluationType == ChannelEvaluationType.Normal);
                Assert.Equal(normal.Select(c => c.Name), s.PlugIn.System.DataAcquisition.Channels.Select(c => c.Name));
                Assert.DoesNotContain(s.PlugIn.System.DataAcquisition.Channels, c => ((IChannel)c).Is3DChannel);
                var model = s.PlugIn.DeviceModels.Single();
                Assert.Equal(icon, model.Icon);
                var titles = model.WizardPages.Ordered.Select(p => p.Title).ToList();
                Assert.Equal(3, titles.Count);
                Assert.Contains(pageWord, titles[1]);
                Assert.Equal(titles, model.EditorDeviceViews.Single().Pages.Cast<Page>().Select(p => p.Title));
            }
        }
    }
}
