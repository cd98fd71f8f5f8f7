// Stand-in for the host program's Torrimex.Navsuite.SharedLocalModules module (spokes, the spoke
// processor interface and the own ship's voyage data), and for the radar, whose spokes Spoke
// carries: only the members the PPI library and its example call.
using Torrimex.Navsuite.Geo;

namespace Torrimex.Navsuite.SharedLocalModules
{
    /// <summary>
    /// One radar spoke: Azimuth in 1/4096 turns, Heading in 1/4096 turns or -1 when the radar sends
    /// none, Range, and NumSamples intensities 0..15.
    /// </summary>
    public interface ISpoke
    {
        int Azimuth { get; }
        int Heading { get; }
        int Range { get; }
        int NumSamples { get; }
        int Sample(int index);
    }

    public interface ISpokeProcessor
    {
        /// <summary>
        /// Takes one packet of spokes from the radar.
        /// </summary>
        void ProcessSpokes(ISpoke[] spokes);
    }

    /// <summary>
    /// A radar spoke made from given values.
    /// </summary>
    public class Spoke : ISpoke
    {
        private byte[] _Samples;

        public Spoke(int azimuth, int heading, int range, byte[] samples)
        {
            Azimuth = azimuth;
            Heading = heading;
            Range = range;
            _Samples = samples;
        }

        public int Azimuth { get; private set; }
        public int Heading { get; private set; }
        public int Range { get; private set; }

        public int NumSamples
        {
            get { return _Samples.Length; }
        }

        public int Sample(int index)
        {
            return _Samples[index];
        }
    }

    public class VoyageHandler
    {
        /// <summary>
        /// The own ship's position.
        /// </summary>
        public GlobePoint Position { get; set; }
    }

    public static class SharedModuleManager
    {
        private static VoyageHandler _VoyageHandler = new VoyageHandler();

        public static VoyageHandler VoyageHandler
        {
            get { return _VoyageHandler; }
        }
    }
}
