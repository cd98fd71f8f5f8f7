using System.Drawing;
using Torrimex.Navsuite.SharedLocalModules;
using Torrimex.Navsuite.UICanvas;
using Xunit;

// The controllers share the host's static VoyageHandler and SettingsManager.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.Navsuite.PPI.Tests
{
    /// <summary>
    /// Does the host's part for the tests: a 200x200 canvas with the own ship at its centre, so
    /// the vessel sits at the corner between pixels (99, 99) and (100, 100), and spokes that reach
    /// 100 pixels with one sample a pixel.
    /// </summary>
    static class Host
    {
        public const int Side = 200;
        public const int Painted = unchecked((int)0x898000FF); // TestPalette's intensity 9 with the default alpha 8

        public static PPIController Controller(out Canvas canvas)
        {
            canvas = new Canvas(new Size(Side, Side));
            SharedModuleManager.VoyageHandler.Position = canvas.GetContext().Centre;
            PPIController ppi = new PPIController(canvas, false);
            ppi.SetSize(canvas.Size, 1);
            ppi.Resize();
            ppi.SetPalette(PPIController.TestPalette, false);
            return ppi;
        }

        public static PPIController Controller()
        {
            Canvas canvas;
            return Controller(out canvas);
        }

        public static Spoke Echo(int azimuth, int range, byte intensity, int heading = -1)
        {
            byte[] samples = new byte[100];
            samples[range] = intensity;
            return new Spoke(azimuth, heading, 100000, samples);
        }

        public static void Draw(PPIController ppi, params ISpoke[] spokes)
        {
            ppi.ProcessSpokes(spokes);
        }

        public static int[] Image(PPIController ppi)
        {
            return PPIController.ToScanlines(ppi.Snapshot);
        }

        /// <summary>
        /// Index of the pixel at range r straight up (north) from the vessel.
        /// </summary>
        public static int North(int r)
        {
            return (99 - r) * Side + 100;
        }

        public static int East(int r)
        {
            return 100 * Side + 100 + r;
        }
    }
}
