/*
 * Checks PPIController's image operations on a single intensity-9 echo drawn by WithEcho. The
 * operations are panning, rotating about the window centre or a point, scaling, resizing with
 * overscan, cropping and loading snapshots, changing alpha and hatching uncovered areas,
 * recolouring, clearing, and the timer redraw policy. Each test reads pixels back through Snapshot
 * and ToScanlines and compares them with where the echo should be after each step. The timer test
 * pumps window messages on the test thread and counts redraws through the canvas's Invalidated
 * event.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Torrimex.Navsuite.Geo;
using Torrimex.Navsuite.SharedLocalModules;
using Torrimex.Navsuite.UICanvas;
using Xunit;
using static Torrimex.Navsuite.PPI.Tests.Host;

namespace Torrimex.Navsuite.PPI.Tests
{
    public class ImageTests
    {
        static PPIController WithEcho(int range)
        {
            PPIController ppi = Controller();
            Draw(ppi, Echo(0, range, 9));
            return ppi;
        }

        [Fact]
        public void PanMovesTheImage()
        {
            PPIController ppi = WithEcho(50);
            ppi.Pan(10, 5);
            // The echo at column 100, row 49 moves 10 columns right and 5 rows down.
            Assert.Equal(Painted, Image(ppi)[(49 + 5) * Side + 110]);
        }

        [Fact]
        public void RotateTurnsAboutTheWindowCentreAndRotateAtAboutThePoint()
        {
            PPIController ppi = WithEcho(50);
            // Turning 90 degrees about (100, 100) is expected to move the echo from (100, 49) to
            // (49, 99), and CanvasAzimuth records the turn.
            ppi.Rotate(new Size(Side, Side), 1, 90);
            Assert.Equal(Painted, Image(ppi)[99 * Side + 49]);
            Assert.Equal(90, ppi.CanvasAzimuth.InDeg);

            ppi = WithEcho(50);
            // About (150, 49), the same turn is expected to put the echo at (150, 98).
            ppi.RotateAt(new Size(Side, Side), 1, 90, new Point(150, 49));
            Assert.Equal(Painted, Image(ppi)[98 * Side + 150]);
            Assert.Equal(90, ppi.CanvasAzimuth.InDeg);
        }

        [Fact]
        public void ScaleZoomsAboutThePointAndClearsWhenTheTableCannotCoverTheImage()
        {
            PPIController ppi = WithEcho(20);
            ppi.Scale(new Size(Side, Side), 1, 2, 100, 100);
            // Doubling about the vessel turns the single echo pixel into a 2x2 block.
            Assert.Equal(4, Image(ppi).Count(p => p == Painted));
            ppi.Scale(new Size(Side, Side), 1, 0.5, 100, 100);
            // Halving brings the block back to one pixel at range 20.
            Assert.Equal(Painted, Image(ppi)[North(20)]);

            // 1200 pixels south of the canvas centre the image's far corners are out of reach.
            SharedModuleManager.VoyageHandler.Position = new GlobePoint(-20, 0);
            ppi.Scale(new Size(Side, Side), 1, 2, 100, 100);
            // With the vessel this far off-centre, scaling is expected to clear the whole image.
            Assert.All(Image(ppi), p => Assert.Equal(0, p));
        }

        [Fact]
        public void SizeFollowsTheWindowAndOverscanAndKeepsTheImageCentred()
        {
            PPIController ppi = WithEcho(50);
            ppi.SetSize(new Size(300, 200), 1);
            ppi.Resize();
            // ImageSize follows the window's larger side, and TopLeft centres the 300 square on
            // the 200-high window: (200 - 300) / 2 = -50.
            Assert.Equal(300, ppi.ImageSize);
            Assert.Equal(new Point(0, -50), ppi.TopLeft);
            Assert.Equal(new Size(300, 200), ppi.WindowSize);
            Assert.Equal(1, ppi.Resolution);
            // The old 200 image now starts at (50, 50), and the window shows from row 50; the
            // redraw keeps alpha and intensity, not every colour bit.
            Assert.Equal(0x89, (Image(ppi)[49 * 300 + 150] >> 24) & 0xFF);

            ppi.OverscanFactor = 1.5;
            Assert.Equal(450, ppi.ImageSize);
            // Overscan 1.5 gives 300 * 1.5 = 450, and TopLeft becomes ((300 - 450) / 2, (200 -
            // 450) / 2).
            Assert.Equal(new Point(-75, -125), ppi.TopLeft);
        }

        [Fact]
        public void SnapshotCropsToTheWindowAndLoadsOnlySquareBitmaps()
        {
            PPIController ppi = WithEcho(40);
            ppi.SetSize(new Size(Side, 100), 1);
            Bitmap shot = ppi.Snapshot;
            Assert.Equal(new Size(Side, 100), shot.Size);
            // The 200 image centred on a 100-high window starts 50 rows above it, so image row 99
            // - 40 = 59 becomes window row 9.
            Assert.Equal(Painted, PPIController.ToScanlines(shot)[9 * Side + 100]);

            Bitmap square = new Bitmap(50, 50);
            square.SetPixel(3, 4, Color.Red);
            ppi.SetSize(new Size(50, 50), 1);
            // Assigning a square bitmap replaces the image and sets ImageSize to its side; a
            // non-square bitmap throws.
            ppi.Snapshot = square;
            Assert.Equal(50, ppi.ImageSize);
            Assert.Equal(Color.Red.ToArgb(), Image(ppi)[4 * 50 + 3]);
            Assert.Throws<Exception>(() => ppi.Snapshot = new Bitmap(50, 40));

            ppi.OverscanFactor = 0.5;
            Assert.Equal(new Size(1, 1), ppi.Snapshot.Size);
        }

        [Fact]
        public void AlphaRealphasEchoesAndTransformsRestoreItOrHatchWhatTheyUncover()
        {
            PPIController ppi = WithEcho(50);
            // Alpha 3 is expected to change the echo's top nibble from 8 to 3, while the empty
            // pixel at range 60 stays invisible.
            ppi.Alpha = 3;
            int[] image = Image(ppi);
            Assert.Equal(0x398000FF, image[North(50)]);
            Assert.Equal(0, image[North(60)] >> 28);

            ppi.ShowUnscannedAreas = true;
            // Panning 50 columns right keeps the echo at alpha 3 and uncovers the first 50
            // columns, which the hatch fills; the rest of row 0 gets no hatch.
            ppi.Pan(50, 0);
            image = Image(ppi);
            Assert.Equal(0x398000FF, image[North(50) + 50]);
            // The hatch shows as TestPalette's intensity 15, only where nothing was moved in.
            Assert.Contains(0x3F808080, image.Take(50));
            Assert.DoesNotContain(0x3F808080, image.Skip(50).Take(150));
        }

        [Fact]
        public void SetPaletteRecoloursByStoredIntensityAndToScanlinesSetsOpacity()
        {
            PPIController ppi = WithEcho(50);
            int[] colors = new int[16];
            colors[9] = 0x123456;
            // With false, the stored pixel keeps its colour. With true, it is recoloured from the
            // new palette by its stored intensity 9.
            ppi.SetPalette(colors, false);
            Assert.Equal(Painted, Image(ppi)[North(50)]);
            ppi.SetPalette(colors, true);
            Assert.Equal(unchecked((int)0x89123456), Image(ppi)[North(50)]);

            Bitmap bmp = new Bitmap(1, 1);
            bmp.SetPixel(0, 0, Color.FromArgb(unchecked((int)0xFF123456)));
            // With 3, ToScanlines replaces the top nibble and keeps bits 24-27, so 0xFF123456
            // reads 0x3F123456.
            Assert.Equal(0x3F123456, PPIController.ToScanlines(bmp, 3)[0]);
        }

        [Fact]
        public void ClearBuffersEmptiesImageAndPeaks()
        {
            PPIController ppi = WithEcho(60);
            // Table spoke 1 has no pixel within range 100, so its echo waits among the peaks.
            Draw(ppi, Echo(2, 50, 9));
            // After the clear, an empty spoke finds no saved peak to show, so no pixel is visible.
            ppi.ClearBuffers();
            Draw(ppi, Echo(0, 0, 0));
            Assert.DoesNotContain(Image(ppi), p => (p >> 28) != 0);
        }

        [Fact]
        public void TimerPolicyRedrawsWhileMessagesRunUntilDisposeAndNoneNeverRedraws()
        {
            Canvas canvas;
            PPIController ppi = Controller(out canvas);
            int redraws = 0;
            canvas.Invalidated += delegate { redraws++; };
            ppi.RedrawEnabled = true;
            Draw(ppi, Echo(0, 0, 0));
            Pump(200);
            // With the redraw policy Host leaves in place, drawing a packet and pumping messages
            // gives no redraw.
            Assert.Equal(0, redraws);

            ppi.RedrawPolicy = RedrawPolicy.Timer;
            ppi.RedrawParam = 20;
            ppi.RedrawEnabled = true;
            Pump(300);
            // A 20 ms timer is expected to invalidate the canvas at least once in 300 ms of pumped
            // messages.
            Assert.NotEqual(0, redraws);

            ppi.Dispose();
            int before = redraws;
            Pump(200);
            // After Dispose, pumping brings no further redraws.
            Assert.Equal(before, redraws);
        }

        /// <summary>
        /// Calls Application.DoEvents about every 5 ms until the time is up, so window messages
        /// queued for this thread are handled during the test.
        /// </summary>
        static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
        }
    }
}
