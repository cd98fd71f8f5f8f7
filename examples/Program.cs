/*
 * Builds one synthetic radar sweep and saves it as a PNG. Main checks the targets given on the
 * command line, then sets up a 400x400 canvas with the own ship at its centre and a PPIController
 * bound to that canvas. It feeds 2048 spokes to the controller in packets of 32 through
 * ProcessSpokes and saves the controller's Snapshot. Each target paints an 8-sample return on
 * every spoke within 1.5 degrees of its bearing. The number of canvas redraws the packets caused
 * is printed with the file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Torrimex.Navsuite.PPI;
using Torrimex.Navsuite.SharedLocalModules;
using Torrimex.Navsuite.UICanvas;

namespace Torrimex.Navsuite.PPI.Example
{
    /// <summary>
    /// Does the host program's part: a canvas, the own ship at its centre, one PPIController, and
    /// one sweep of radar spokes with the targets given on the command line.
    /// </summary>
    class Program
    {
        const int SamplesPerSpoke = 512;
        const int SpokesPerPacket = 32;

        static int Main(string[] args)
        {
            List<int[]> targets = new List<int[]>();
            // Parsing stops at the first bad argument. The count check below then turns any stop
            // into the usage message, so one bad target rejects the whole run.
            for (int i = 1; i < args.Length; i++)
            {
                string[] parts = args[i].Split(':');
                int bearing, range, intensity;
                if (parts.Length != 3 || !int.TryParse(parts[0], out bearing) ||
                    !int.TryParse(parts[1], out range) || !int.TryParse(parts[2], out intensity) ||
                    range < 0 || range >= SamplesPerSpoke || intensity < 1 || intensity > 15)
                {
                    break;
                }
                targets.Add(new int[] { bearing, range, intensity });
            }
            if (args.Length < 2 || targets.Count != args.Length - 1)
            {
                Console.Error.WriteLine("usage: Example <out.png> <bearing:range:intensity>... " +
                    "(degrees, samples 0.." + (SamplesPerSpoke - 1) + ", intensity 1..15)");
                return 1;
            }

            Canvas canvas = new Canvas(new Size(400, 400));
            int redraws = 0;
            canvas.Invalidated += delegate { redraws++; };
            // Putting the ship at the context's Centre makes ToDev map it to the canvas centre.
            SharedModuleManager.VoyageHandler.Position = canvas.GetContext().Centre;

            PPIController ppi = new PPIController(canvas, false);
            ppi.SetSize(canvas.Size, 1);
            ppi.Resize();
            ppi.SetPalette(PPIController.TestPalette, false);
            ppi.RedrawPolicy = RedrawPolicy.Packet;
            ppi.RedrawEnabled = true;

            // One sweep of 2048 spokes, each reaching 190 pixels from the ship.
            List<ISpoke> packet = new List<ISpoke>();
            for (int azimuth = 0; azimuth < 4096; azimuth += 2)
            {
                byte[] samples = new byte[SamplesPerSpoke];
                foreach (int[] t in targets)
                {
                    // This is the angle between spoke and bearing, folded into 0..180. For azimuth
                    // 4094 (359.82°) and bearing 1, off is 358.82, and 360 - off gives 1.18, which
                    // is inside the 1.5° wedge. Bearings outside 0..359 fold the same way.
                    double off = Math.Abs(azimuth * 360.0 / 4096 - t[0]) % 360;
                    if (Math.Min(off, 360 - off) <= 1.5)
                    {
                        // Where returns overlap, later targets overwrite earlier ones in
                        // command-line order. Each return is cut short at the last sample.
                        for (int s = t[1]; s < Math.Min(t[1] + 8, SamplesPerSpoke); s++)
                            samples[s] = (byte)t[2];
                    }
                }
                packet.Add(new Spoke(azimuth, -1, 190000, samples));
                // 2048 spokes split exactly into 64 packets of 32, so the loop ends with packet
                // empty. A SpokesPerPacket that does not divide 2048 would leave the last spokes
                // in packet, never processed.
                if (packet.Count == SpokesPerPacket)
                {
                    ppi.ProcessSpokes(packet.ToArray());
                    packet.Clear();
                }
            }

            ppi.Snapshot.Save(args[0], ImageFormat.Png);
            Console.WriteLine("wrote " + args[0] + ", canvas redraws: " + redraws);
            ppi.Dispose();
            return 0;
        }
    }
}
