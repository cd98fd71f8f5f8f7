/*
 * Drives a PPIController through Host's 200x200 setup with single-echo spokes and checks where
 * each echo lands in the Snapshot pixels. A pixel counts as visible when its top nibble, the
 * alpha, is non-zero; Painted is intensity 9 at alpha 8. The tests cover the peak buffer's delayed
 * return, the eraser ring, trails, gap filling, reversed spokes, sweep wrap-around, rotation
 * sources, zoom, target stretch and redraw counting. Each test starts from a fresh controller, and
 * Controller() also resets the shared vessel position that one test moves.
 */
using System.Linq;
using Torrimex.Navsuite.Geo;
using Torrimex.Navsuite.SharedLocalModules;
using Torrimex.Navsuite.UICanvas;
using Xunit;
using static Torrimex.Navsuite.PPI.Tests.Host;

namespace Torrimex.Navsuite.PPI.Tests
{
    public class DrawTests
    {
        [Fact]
        public void SpokeAtAzimuthZeroPaintsStraightUpFromTheVessel()
        {
            PPIController ppi = Controller();
            Draw(ppi, Echo(0, 50, 9));

            int[] image = Image(ppi);
            Assert.Equal(Painted, image[North(50)]);
            // Exactly one pixel is visible: the return at range 50 straight north.
            Assert.Equal(1, image.Count(p => (p >> 28) != 0));

            // Without an eraser ring, the next spoke shows the return it lacks from the peak
            // buffer's saved half, once.
            ppi.EraserWidth = 0;
            Draw(ppi, Echo(0, 0, 0));
            image = Image(ppi);
            Assert.Equal(Painted, image[North(50)]);
            Assert.Equal(1, image.Count(p => (p >> 28) != 0));
            Draw(ppi, Echo(0, 0, 0));
            // The second empty spoke has nothing saved to show, so the image is empty again.
            Assert.DoesNotContain(Image(ppi), p => (p >> 28) != 0);
        }

        [Fact]
        public void EraserRingClearsPixelsPastTheEchoLimit()
        {
            PPIController ppi = Controller();
            ppi.EraserWidth = 0;
            Draw(ppi, Echo(0, 97, 9));
            Assert.Equal(Painted, Image(ppi)[North(97)]);

            ppi.EraserWidth = 5;
            Draw(ppi, Echo(0, 97, 9));
            // With a 5-pixel eraser, range 97 lies within 5 of the spoke's 100-pixel reach, so it
            // is cleared to zero.
            Assert.Equal(0, Image(ppi)[North(97)]);
        }

        [Fact]
        public void TrailsHoldStrongEchoesAtTheUpperThresholdAndDecayWeakerOnes()
        {
            PPIController ppi = Controller();
            ppi.TrailsEnabled = true;
            byte[] samples = new byte[100];
            samples[50] = 12;
            samples[60] = 8;
            // After the second spoke, intensity 12 is expected to be held at 10 and intensity 8 to
            // fade to 7.
            Draw(ppi, new Spoke(0, -1, 100000, samples));
            Draw(ppi, Echo(0, 0, 0));

            int[] image = Image(ppi);
            Assert.Equal(PPIController.TestPalette[10] | (8 << 28), image[North(50)]);
            Assert.Equal(PPIController.TestPalette[7] | (8 << 28), image[North(60)]);
        }

        [Theory]
        [InlineData(2000, BigGapPolicy.Transparent, Painted)]
        [InlineData(50, BigGapPolicy.Transparent, 0)]
        [InlineData(50, BigGapPolicy.Clear, 0x00FFFFFF)]
        [InlineData(50, BigGapPolicy.Intensity1, unchecked((int)0x81FF0000))]
        [InlineData(50, BigGapPolicy.Duplicate, Painted)]
        public void GapsUpToMaxGapSizeAreFilledAndWiderOnesFollowBigGapPolicy(int maxGapSize, BigGapPolicy policy, int diagonal)
        {
            PPIController ppi = Controller();
            ppi.MaxGapSize = maxGapSize;
            ppi.BigGapPolicy = policy;
            // Azimuths 0 and 1024 leave a gap of 1024 units. MaxGapSize 2000 covers that gap, so
            // the filled diagonal is Painted. With 50 the gap goes to BigGapPolicy: Transparent
            // leaves 0, Clear writes 0x00FFFFFF, Intensity1 writes 0xFF0000 at intensity 1, and
            // Duplicate repeats the echo.
            Draw(ppi, Echo(0, 50, 9), Echo(1024, 50, 9));

            // Azimuth 512 lies between them, drawn on the diagonal; (136, 63) is at range 50.
            Assert.Equal(diagonal, Image(ppi)[63 * Side + 136]);
        }

        [Theory]
        [InlineData(ReverseGapPolicy.SkipAlways, false, false)]
        [InlineData(ReverseGapPolicy.SkipForTrails, true, false)]
        [InlineData(ReverseGapPolicy.SkipForTrails, false, true)]
        [InlineData(ReverseGapPolicy.Continue, true, true)]
        public void SpokesThatStepBackFollowReverseGapPolicy(ReverseGapPolicy policy, bool trails, bool drawn)
        {
            PPIController ppi = Controller();
            ppi.ReverseGapPolicy = policy;
            ppi.TrailsEnabled = trails;
            // The second spoke steps back from 1024 to 0. Only SkipAlways, and SkipForTrails with
            // trails on, leave its echo undrawn.
            Draw(ppi, Echo(1024, 50, 9), Echo(0, 50, 9));

            Assert.Equal(drawn, Image(ppi)[North(50)] == Painted);
        }

        [Fact]
        public void SweepPastZeroRaisesFullSweepEventAndCountsDecay()
        {
            PPIController ppi = Controller();
            ppi.SetTrails(5, 1, 4, 10);
            int sweeps = 0;
            ppi.FullSweepEvent += delegate { sweeps++; };

            // 3000 to 4000 moves forward without crossing zero. 4000 to 10 wraps past zero, which
            // is expected to raise one full-sweep event and one decay count.
            Draw(ppi, Echo(3000, 0, 0), Echo(4000, 0, 0));
            Assert.Equal(0, sweeps);
            Draw(ppi, Echo(10, 0, 0));
            Assert.Equal(1, sweeps);
            Assert.Equal(1, ppi.DecayCounter);
        }

        [Fact]
        public void ZeroAzimuthHeadingCanvasAzimuthAndVesselPositionMoveWhereASpokeLands()
        {
            PPIController ppi = Controller();
            ppi.ZeroAzimuth4096 = 1024;
            Draw(ppi, Echo(0, 50, 9));
            // A ZeroAzimuth4096 of 1024, a quarter turn, sends azimuth 0 east.
            Assert.Equal(Painted, Image(ppi)[East(50)]);

            ppi = Controller();
            // A spoke heading of 1024 is read as 90 degrees and turns the echo east the same way.
            Draw(ppi, Echo(0, 50, 9, 1024));
            Assert.True(ppi.HeadingFromSpoke);
            Assert.Equal(90, ppi.Heading.InDeg);
            Assert.Equal(Painted, Image(ppi)[East(50)]);

            ppi.ClearBuffers();
            ppi.IsInHeadUpMode = true;
            ppi.CanvasAzimuth = Angle.Deg(-90);
            // 20 pixels north of the canvas centre at the context's 60 pixels a degree.
            SharedModuleManager.VoyageHandler.Position = new GlobePoint(1 / 3.0, 0);
            Draw(ppi, Echo(0, 50, 9));
            Assert.False(ppi.HeadingFromSpoke);
            // A spoke without a heading leaves HeadingFromSpoke false. The echo still lands east,
            // but 20 rows higher because the vessel moved.
            Assert.Equal(Painted, Image(ppi)[East(50) - 20 * Side]);
        }

        [Fact]
        public void ZoomScalesTheRangeOfASpoke()
        {
            PPIController ppi = Controller();
            ppi.Zoom = 2;
            // At Zoom 2, sample 25 reaches pixel 50.
            Draw(ppi, Echo(0, 25, 9));
            Assert.Equal(Painted, Image(ppi)[North(50)]);
        }

        [Fact]
        public void TargetStretchLengthensAReturn()
        {
            PPIController ppi = Controller();
            ppi.PeakBufferController.TargetStretchEnabled = true;
            ppi.PeakBufferController.MinTargetStretchRange = 10;
            ppi.PeakBufferController.TargetStretchThreshold = 5;
            ppi.PeakBufferController.TargetStretchSize = 3;
            // A stretch size of 3 carries the range-50 echo through range 53 and no further.
            Draw(ppi, Echo(0, 50, 9));

            int[] image = Image(ppi);
            Assert.Equal(Painted, image[North(53)]);
            Assert.NotEqual(Painted, image[North(54)]);
        }

        [Fact]
        public void PacketAndSectorPoliciesRedrawTheCanvasAfterThePacketsTheyCount()
        {
            Canvas canvas;
            PPIController ppi = Controller(out canvas);
            int redraws = 0;
            canvas.Invalidated += delegate { redraws++; };
            ppi.RedrawPolicy = RedrawPolicy.Packet;
            ppi.RedrawParam = 2;
            ppi.RedrawEnabled = true;
            // Azimuths 0 and 2 go in separate packets, and RedrawParam 2 redraws only on the
            // second.
            Draw(ppi, Echo(0, 0, 0));
            Assert.Equal(0, redraws);
            Draw(ppi, Echo(2, 0, 0));
            Assert.Equal(1, redraws);

            ppi.RedrawPolicy = RedrawPolicy.Sector;
            ppi.RedrawParam = 8;
            ppi.RedrawEnabled = true;
            // The expected counts fit sectors of 4096 / 8 = 512 units: azimuth 400 stays short of
            // 512, and 600 passes it.
            Draw(ppi, Echo(400, 0, 0));
            Assert.Equal(1, redraws);
            Draw(ppi, Echo(600, 0, 0));
            Assert.Equal(2, redraws);
        }
    }
}
