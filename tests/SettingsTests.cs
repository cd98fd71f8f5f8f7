/*
 * Checks that a new PPIController registers itself and its PeakBufferController with the shared
 * SettingsManager and names itself after the first four characters of its canvas ID. It also
 * checks that Dispose removes the controller from the list and sets Disposed.
 */
using System.Drawing;
using Torrimex.Navsuite.UICanvas;
using Torrimex.Toolkit.SettingsPanel;
using Xunit;

namespace Torrimex.Navsuite.PPI.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ControllerRegistersItsSettingsAndDisposeUnregistersIt()
        {
            Canvas canvas = new Canvas(new Size(200, 100));
            PPIController ppi = new PPIController(canvas, false);
            Assert.Equal("PPI(" + canvas.ID.ToString().Substring(0, 4) + ")", ppi.ToString());
            Assert.Contains(ppi, SettingsManager.Instance.Registered);
            Assert.Contains(ppi.PeakBufferController, SettingsManager.Instance.Registered);

            ppi.Dispose();
            Assert.DoesNotContain(ppi, SettingsManager.Instance.Registered);
            Assert.True(ppi.Disposed);
        }
    }
}
